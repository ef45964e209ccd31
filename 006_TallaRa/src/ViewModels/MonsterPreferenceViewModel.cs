using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>A pickable monster model: id, code, name, level and rarity.</summary>
public sealed record MonsterChoice(uint Id, string Code, string Name, byte Level, byte Rarity)
{
    /// <summary>
    /// Shown in pick lists; the id is included because the same name can belong to different
    /// models.
    /// </summary>
    public string Display => $"{Name} [{Id}] Lv{Level}";
}

/// <summary>One monster target — a model id pick or a whole rarity type.</summary>
public sealed class MonsterPreferenceRow(int index, MonsterPreferenceRule rule) : ObservableObject
{
    /// <summary>0-based position: 0 is tried first.</summary>
    public int Index {
        // Fixed when the row is built. After any add, remove or reorder in the list it may point
        // at a different rule, which is why the commands check it first.
        get;
    } = index;
    /// <summary>1-based label for the “#” column.</summary>
    public int Order => Index + 1;

    /// <summary>The live rule — edited in place, reordered in the parent list.</summary>
    public MonsterPreferenceRule Rule {
        get;
    } = rule;

    public string Kind => Rule.Kind == MonsterRuleKind.Monster ? "Canavar" : "Tür";
    public string Id => Rule.Kind == MonsterRuleKind.Monster ? Rule.MonsterId.ToString() : "—";
    public string Name => Rule.Name;

    /// <summary>Raw value for the row’s ComboBox binding.</summary>
    public MonsterPreference Value => Rule.Preference;

    /// <summary>Display text of the preference.</summary>
    public string Preference => MonsterPreferenceText.Label(Rule.Preference);

    public string Tip => Rule.Kind == MonsterRuleKind.Monster
        ? $"Sıra #{Index + 1} · canavar kuralı (model kimliği {Rule.MonsterId}); yalnız bu kimliğe uyar, adı aynı başka canavara uymaz."
        : $"Sıra #{Index + 1} · tür kuralı (nadirlik {Rule.Rarity}). Aynı canavarın kimlik kuralı varsa o önce gelir.";

    internal void NotifyPreferenceChanged()
    {
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(Preference));
    }
}

/// <summary>
/// Pure monster-preference commands. Each takes the list and a TARGETED row, applies the
/// change, and returns status text — no WPF, no messages, no SelectedItem.
/// </summary>
public static class MonsterPreferenceLogic
{
    /// <summary>Strongest-first, matching the order ranked defaults ship in.</summary>
    public static readonly IReadOnlyList<MonsterPreference> MenuOrder =
        [MonsterPreference.Prefer, MonsterPreference.Normal, MonsterPreference.Ignore];

    public static (MonsterPreferenceRule? Rule, string Status) AddType(
        IList<MonsterPreferenceRule> rules, RarityChoice type, MonsterPreference preference)
    {
        // Duplicates are checked only within the same kind. A type rule and a monster rule for a
        // monster of that rarity can both be present.
        if (rules.Any(x => x.Kind == MonsterRuleKind.Rarity && x.Rarity == type.Rarity))
            return (null, $"'{type.Name}' zaten listede.");

        var rule = new MonsterPreferenceRule
        {
            Kind = MonsterRuleKind.Rarity,
            Rarity = type.Rarity,
            Name = type.Name,
            Preference = preference,
        };
        // New rules go to the end, so they are tried last. Only the list changes here; nothing is
        // saved.
        rules.Add(rule);
        return (rule, $"'{type.Name}' eklendi ({MonsterPreferenceText.Label(preference)}). Kaydetmeyi unutmayın.");
    }

    public static (MonsterPreferenceRule? Rule, string Status) AddMonster(
        IList<MonsterPreferenceRule> rules, uint id, string name, MonsterPreference preference)
    {
        // Id 0 is rejected before the duplicate check, so it never reaches the list.
        if (id == 0)
            return (null, "Canavar kimliği yok.");
        if (rules.Any(x => x.Kind == MonsterRuleKind.Monster && x.MonsterId == id))
            return (null, $"'{name}' [{id}] zaten listede.");

        var rule = new MonsterPreferenceRule
        {
            Kind = MonsterRuleKind.Monster,
            MonsterId = id,
            Name = name,
            Preference = preference,
        };
        rules.Add(rule);
        return (rule, $"'{name}' [{id}] eklendi ({MonsterPreferenceText.Label(preference)}). Kaydetmeyi unutmayın.");
    }

    /// <summary>Removes exactly the targeted row, if it is still in the list.</summary>
    public static string Remove(IList<MonsterPreferenceRule> rules, MonsterPreferenceRow? row)
    {
        if (row == null)
            return "Önce listeden bir satır seçin.";
        // A stale row would make RemoveAt drop a different rule. The reference check also keeps
        // two rules with identical contents apart.
        if (!IsCurrent(rules, row))
            return "Satır güncel değil; liste yenilendi, yeniden seçin.";
        // Every row after this one now has an index one too high and fails the check until the
        // rows are rebuilt.
        rules.RemoveAt(row.Index);
        return $"'{row.Name}' kaldırıldı. Kaydetmeyi unutmayın.";
    }

    /// <summary>Changes exactly the targeted row’s preference.</summary>
    public static string Apply(IList<MonsterPreferenceRule> rules, MonsterPreferenceRow? row, MonsterPreference preference)
    {
        if (row == null)
            return "Önce listeden bir satır seçin.";
        if (!IsCurrent(rules, row))
            return "Satır güncel değil; liste yenilendi, yeniden seçin.";
        // Returning here skips the change notification when the value is already set.
        if (row.Rule.Preference == preference)
            return $"'{row.Name}' zaten {MonsterPreferenceText.Label(preference)}.";

        row.Rule.Preference = preference;
        // The rule is changed in place and raises nothing itself, so the row notifies for both
        // bound properties. Positions don't change, so other rows stay current.
        row.NotifyPreferenceChanged();
        return $"'{row.Name}' → {MonsterPreferenceText.Label(preference)}. Kaydetmeyi unutmayın.";
    }

    /// <summary>True only while the row still describes the list at its index (optimistic check).</summary>
    private static bool IsCurrent(IList<MonsterPreferenceRule> rules, MonsterPreferenceRow row) =>
        row.Index >= 0 && row.Index < rules.Count && ReferenceEquals(rules[row.Index], row.Rule);
}
