using System.Runtime.CompilerServices;
using Alrorex.Shared;

namespace Alrorex.GameData;

/// <summary>Imbue family &lt;-&gt; AGENT_IMBUE buff link and element vocabulary.</summary>
public static class ImbueCatalog
{
    // Family tables are cached per reference-data set, so callers do not regroup all
    // skills each time. The ConditionalWeakTable entry is dropped with the ref data.
    private sealed class FamilyTable
    {
        public required IReadOnlyDictionary<int, ImbueFamilyInfo> ByGroup { get; init; }
    }

    /// <summary>
    /// Keyed by RefData instance identity rather than equality, so each loaded reference set gets
    /// its own table, which goes away with that set.
    /// </summary>
    private static readonly ConditionalWeakTable<RefData, FamilyTable> Tables = new();

    /// <summary>Tab order: cold, lightning, fire, poison. Unknown after them.</summary>
    public static int ElementOrder(ImbueElement e) => e switch
    {
        ImbueElement.Cold => 0, ImbueElement.Lightning => 1, ImbueElement.Fire => 2, ImbueElement.Poison => 3,
        _ => 4,
    };

    /// <summary>AgentImbue status code -> element. Cold: 0x6662, 0x667A; lightning:
    /// 0x6573; fire: 0x6275; poison: 0x7073.</summary>
    public static ImbueElement ElementOfStatus(int code) => code switch
    {
        0x6662 or 0x667A => ImbueElement.Cold,
        0x6573 => ImbueElement.Lightning,
        0x6275 => ImbueElement.Fire,
        0x7073 => ImbueElement.Poison,
        _ => ImbueElement.None,
    };

    /// <summary>Verbose name for menu text: "Buz (Cold)" / "Turkish name (English name)".</summary>
    public static string ElementName(ImbueElement e) => e switch
    {
        ImbueElement.Cold => "Buz (Cold)", ImbueElement.Lightning => "Elektrik (Lightning)", ImbueElement.Fire => "Ateş (Fire)",
        ImbueElement.Poison => "Zehir", _ => "öğe bilinmiyor",
    };

    /// <summary>Short name for notification: "Buz" / "Elektrik" / "Ateş" / "Zehir"</summary>
    public static string ElementShort(ImbueElement e) => e switch
    {
        ImbueElement.Cold => "Buz", ImbueElement.Lightning => "Elektrik", ImbueElement.Fire => "Ateş",
        ImbueElement.Poison => "Zehir", _ => "bilinmeyen",
    };

    /// <summary>All imbue families indexed by group id, cached per reference-data set.</summary>
    public static IReadOnlyDictionary<int, ImbueFamilyInfo> Families(RefData refs) =>
        Tables.GetValue(refs, Build).ByGroup;

    /// <summary>
    /// Runs once per RefData through the weak table. Skills with GroupId &lt;= 0 get no family
    /// here, so FamilyOf returns null for them.
    /// </summary>
    private static FamilyTable Build(RefData refs)
    {
        var groups = refs.Skills.Values
            .Where(s => s.IsImbueBuff && s.GroupId > 0)
            .GroupBy(s => s.GroupId)
            .Select(g =>
            {
                // Lowest level first, so skills[0] supplies the slot, the name and the
                // MasteryLevel1 used for tiers.
                var skills = g.OrderBy(s => s.Level).ThenBy(s => s.Id).ToList();
                // The first known element in level order wins. A group where no skill has an
                // element stays None and ranks with the other None families of its slot.
                var el = skills.Select(s => s.ImbueElement).FirstOrDefault(e => e != ImbueElement.None);
                return (Group: g.Key, Skills: skills, Element: el, Slot: skills[0].Mastery1, Name: skills[0].Group);
            })
            .ToList();

        // Tier = rank of a family's MasteryLevel1 among the families sharing its
        // (slot, element) pair, ties broken by group id.
        var byGroup = new Dictionary<int, ImbueFamilyInfo>();
        // Tiers restart at 1 for each (slot, element) pair.
        foreach (var pair in groups.GroupBy(g => (g.Slot, g.Element)))
        {
            var tier = 0;
            // Example: three cold families in one slot with MasteryLevel1 20, 40, 40 and group ids
            // 7, 5, 3 get tiers 1 (group 7), 2 (group 3) and 3 (group 5).
            foreach (var g in pair.OrderBy(g => g.Skills[0].MasteryLevel1).ThenBy(g => g.Group))
                byGroup[g.Group] = new ImbueFamilyInfo(g.Group, g.Name, g.Element, g.Slot, g.Skills, ++tier);
        }

        return new FamilyTable { ByGroup = byGroup };
    }

    /// <summary>Family of skill if it's an imbue buff skill, otherwise null.</summary>
    public static ImbueFamilyInfo? FamilyOf(RefData refs, RefSkill s) =>
        s is { IsImbueBuff: true, GroupId: > 0 } && Families(refs).TryGetValue(s.GroupId, out var f) ? f : null;

    /// <summary>Same imbue family? Imbue buff skills sharing a GroupId form one family; without a group
    /// (GroupId &lt;= 0) only the skill's own Id matches.</summary>
    public static bool SameFamily(RefSkill a, RefSkill b) =>
        a is { IsImbueBuff: true } && b is { IsImbueBuff: true }
        && (a.GroupId > 0 ? a.GroupId == b.GroupId : a.Id == b.Id);

    /// <summary>Imbue buffs the character knows. A family appears once under its highest known level —
    /// an imbue is worn level by level, so the highest known one is the one that goes on. Ordered by element,
    /// tier, mastery level.</summary>
    public static IReadOnlyList<LearnedImbue> Learned(RefData refs, IEnumerable<(uint SkillId, bool Active)> learned)
    {
        var byFamily = new Dictionary<long, (RefSkill Skill, bool Active)>();
        foreach (var (skillId, active) in learned)
        {
            var s = refs.Skill(skillId);
            if (s is not { IsImbueBuff: true }) continue;
            // In an unchecked context this equals -1 - Id, for example Id 5 gives -6. Ungrouped
            // skills therefore never collide with positive group ids.
            var key = s.GroupId > 0 ? s.GroupId : (long)(ulong.MaxValue - s.Id);
            // The Active flag comes from the kept level and is not merged across levels. An exact
            // duplicate never replaces the first one, because Id must be strictly greater.
            if (!byFamily.TryGetValue(key, out var held) || s.Level > held.Skill.Level
                || s.Level == held.Skill.Level && s.Id > held.Skill.Id)
                byFamily[key] = (s, active);
        }
        // Skills without a family sort after the tiered ones of their element.
        return byFamily.Values
            .Select(b => new LearnedImbue(b.Skill, FamilyOf(refs, b.Skill), b.Active))
            .OrderBy(l => ElementOrder(l.Element))
            .ThenBy(l => l.Family?.Tier ?? int.MaxValue)
            .ThenBy(l => l.Skill.MasteryLevel1)
            .ThenBy(l => l.Skill.Id)
            .ToList();
    }

    /// <summary>Selected imbue skill -> the highest learned level of its family and whether that one is active.</summary>
    public static ImbueResolution Resolve(RefData refs, uint? selectedId, IEnumerable<(uint SkillId, bool Active)> learned)
    {
        // Checks run in order. Each result carries as much as could be resolved.
        if (selectedId is not { } id) return new(ImbueResolutionKind.NotSelected, null, null);
        var s = refs.Skill(id);
        if (s is null) return new(ImbueResolutionKind.UnknownSkill, null, null);
        if (!s.IsImbueBuff) return new(ImbueResolutionKind.NotImbue, s, null);
        RefSkill? held = null;
        var active = false;
        foreach (var (skillId, isActive) in learned)
        {
            var k = refs.Skill(skillId);
            if (k is null || !SameFamily(s, k)) continue;
            // Same level and Id tie-break as Learned, so both pick the same learned entry.
            if (held is null || k.Level > held.Level || k.Level == held.Level && k.Id > held.Id)
            {
                held = k;
                active = isActive;
            }
        }
        // The selected skill is returned even when nothing in its family is learned.
        return held is null
            ? new(ImbueResolutionKind.NotLearned, s, null)
            : new(active ? ImbueResolutionKind.Ready : ImbueResolutionKind.Disabled, s, held);
    }

    /// <summary>Equipped weapon can use this imbue. With no weapon or an unrestricted skill, stays quiet (true).</summary>
    public static bool WeaponFits(RefSkill s, byte? equippedWeaponType, out IReadOnlyList<byte> required)
    {
        // Duplicates are removed. An empty list means the skill has no weapon restriction.
        required = AutoConfigurator.WeaponTypesRequired(s).Distinct().ToList();
        // With no weapon equipped the result is true, but required is still filled.
        return required.Count == 0 || equippedWeaponType is not { } w || required.Contains(w);
    }
}
