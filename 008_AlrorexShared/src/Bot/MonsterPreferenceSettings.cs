namespace Alrorex.Shared.Bot;

/// <summary>Display labels for <see cref="MonsterPreference"/>, indexed by its value.</summary>
public static class MonsterPreferenceText
{
    /// <summary>
    /// The order must follow the MonsterPreference values, because Label indexes this list by the
    /// enum's integer value.
    /// </summary>
    public static readonly IReadOnlyList<string> Labels = new[] { "Normal", "Yoksay", "Uzak Dur", "Tercih Et" };

    /// <summary>
    /// Values outside 0–3 fall back to the enum name instead of indexing past the end.
    /// </summary>
    public static string Label(MonsterPreference p) => (int)p is >= 0 and < 4 ? Labels[(int)p] : p.ToString();
}

/// <summary>
/// One checklist row — a rarity bucket (<see cref="MonsterRuleKind.Rarity"/>) or one
/// specific monster id (<see cref="MonsterRuleKind.Monster"/>).
/// </summary>
public sealed record MonsterPreferenceRule
{
    public MonsterRuleKind Kind { get; set; }

    /// <summary>Rarity byte, used when <see cref="Kind"/> is <see cref="MonsterRuleKind.Rarity"/>.</summary>
    public byte Rarity { get; set; }

    /// <summary>Monster id, used when <see cref="Kind"/> is <see cref="MonsterRuleKind.Monster"/>.</summary>
    public uint MonsterId { get; set; }

    /// <summary>Display-only; <see cref="MonsterId"/> stays the value actually compared.</summary>
    public string Name { get; set; } = string.Empty;

    public MonsterPreference Preference { get; set; }

    /// <summary>Whether a target with <paramref name="refId"/>/<paramref name="rarity"/> is covered by this rule.</summary>
    public bool Matches(uint refId, byte rarity)
        => Kind == MonsterRuleKind.Monster ? MonsterId != 0 && MonsterId == refId : Rarity == rarity;
}

/// <summary>
/// Monster Preference strategy: per-monster or per-rarity preferences that steer
/// towards or away from targets.
/// </summary>
public sealed record MonsterPreferenceSettings
{
    public const int MinAvoidDistance = 10, MaxAvoidDistance = 100;

    /// <summary>Checklist rows; see <see cref="Find"/> for the matching order.</summary>
    public List<MonsterPreferenceRule> Rules { get; set; } = new();

    public bool SwitchByPosition { get; set; }

    public int AvoidDistance { get; set; } = 30;

    public bool AttackQuestMonsters { get; set; }

    /// <summary>Whether an object of type <paramref name="t4"/> with <paramref name="code"/> is a monster.</summary>
    public static bool IsQuestMonster(byte t4, string code)
        => t4 == 4 && code != null && code.StartsWith("MOB_", StringComparison.Ordinal);

    /// <summary>
    /// Any row counts, even one whose preference is Normal.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled => Rules.Count > 0;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyAvoid => Rules.Any(r => r.Preference == MonsterPreference.Avoid);

    /// <summary>
    /// First rule <paramref name="refId"/>/<paramref name="rarity"/> is covered by — specific
    /// monsters before rarity buckets — together with its index, or null.
    /// </summary>
    public (MonsterPreferenceRule Rule, int Ordinal)? Find(uint refId, byte rarity)
    {
        // Two passes, so a monster-id rule always beats a rarity rule wherever it sits in the
        // list. Within each kind the earliest row wins. The returned ordinal is the row's index in
        // the whole Rules list.
        for (var i = 0; i < Rules.Count; i++)
            if (Rules[i].Kind == MonsterRuleKind.Monster && Rules[i].Matches(refId, rarity))
                return (Rules[i], i);
        for (var i = 0; i < Rules.Count; i++)
            if (Rules[i].Kind == MonsterRuleKind.Rarity && Rules[i].Matches(refId, rarity))
                return (Rules[i], i);
        return null;
    }

    internal void Validate(List<string> e)
    {
        // A Monster rule with id 0 is reported here, and Matches never lets it match any target.
        foreach (var r in Rules)
            if (r.Kind == MonsterRuleKind.Monster && r.MonsterId == 0)
                e.Add($"Canavar tercihi '{r.Name}': canavar kimliği yok.");
        // The distance is checked only when some rule is Avoid, so other setups may hold any
        // value.
        if (AnyAvoid && AvoidDistance is < MinAvoidDistance or > MaxAvoidDistance)
            e.Add($"Canavar tercihi: uzaklaşma mesafesi {MinAvoidDistance}–{MaxAvoidDistance} birim olmalı.");
    }
}
