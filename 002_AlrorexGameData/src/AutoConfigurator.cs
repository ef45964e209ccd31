using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>A snapshot of the game facts the auto-configurator reads. Built by
/// <see cref="FromSnapshot"/> from a <see cref="WorldSnapshot"/>; an empty result is meaningful ("nothing available").</summary>
public sealed record AutoConfigFacts
{
    /// <summary>
    /// Collections start empty rather than null, so facts for a missing character can still be
    /// enumerated and looked up. Initializers may replace them.
    /// </summary>
    public AutoConfigFacts()
    {
        LearnedSkillIds = [];
        MasteryLevels = new Dictionary<uint, byte>();
        DisabledSkillIds = new HashSet<uint>();
        Potions = [];
    }

    /// <summary>The ref model's country when the model resolved against the ref data, otherwise the snapshot's Race
    /// as a stand-in: "Çin" ⇒ <c>0</c>, "Avrupa" ⇒ <c>1</c>. <c>null</c> when both are unknown.</summary>
    public byte? ModelCountry { get; init; }

    /// <summary>The ref model's code when resolved, otherwise the snapshot's <c>ModelCode</c> (<c>null</c> when empty).</summary>
    public string? ModelCode { get; init; }

    /// <summary>Learned skill ids, copied verbatim (<see cref="SkillView.Id"/>).</summary>
    public IReadOnlyList<uint> LearnedSkillIds { get; init; }

    /// <summary>Mastery ids → level (first entry per id).</summary>
    public IReadOnlyDictionary<uint, byte> MasteryLevels { get; init; }

    /// <summary>STR / INT (0 when unknown).</summary>
    public ushort Str { get; init; }

    public ushort Int { get; init; }

    /// <summary>True when STR or INT is non-zero.</summary>
    public bool StatsKnown { get; init; }

    /// <summary>Server item id of the equipped primary weapon (slot 6), or <c>null</c> — weapon skills need a weapon in hand.</summary>
    public uint? EquippedWeaponId { get; init; }

    /// <summary>A shield (slot 7, Type3 4) is currently equipped.</summary>
    public bool ShieldEquipped { get; init; }

    /// <summary>Character level (0 when unknown).</summary>
    public byte Level { get; init; }

    /// <summary>Ids of skills currently OFF (<c>Enabled == false</c>).</summary>
    public IReadOnlySet<uint> DisabledSkillIds { get; init; }

    /// <summary>Carried potions (slot ≥ 17). Order = slot order; duplicates (several
    /// slots of one item) are kept.</summary>
    public IReadOnlyList<PotionStock> Potions { get; init; }

    /// <summary>Builds the facts from a live snapshot + ref data.</summary>
    public static AutoConfigFacts FromSnapshot(RefData refs, WorldSnapshot world)
    {
        CharacterView? ch = world.Character;
        // With no character, every field keeps its default: empty collections, zero stats and
        // level, StatsKnown false, and ModelCountry and ModelCode null.
        if (ch is null) return new AutoConfigFacts();
        // This is null when ModelId is not in the ref data. ModelCountry and ModelCode then fall
        // back to the snapshot's Race and ModelCode.
        RefChar? model = refs.Char(ch.ModelId);
        // Masteries are grouped before ToDictionary because a repeated id would otherwise make
        // ToDictionary throw. Potions whose kind resolves neither from the ref item nor from
        // T2/T3/T4 are dropped.
        return new AutoConfigFacts
        {
            ModelCountry = model?.Country
                ?? ch.Race switch { "Çin" => (byte)0, "Avrupa" => (byte)1, _ => (byte?)null },
            ModelCode = model?.Code ?? (ch.ModelCode.Length > 0 ? ch.ModelCode : null),
            LearnedSkillIds = world.Skills.Select(static s => s.Id).ToList(),
            MasteryLevels = world.Masteries.GroupBy(static m => m.Id).ToDictionary(static g => g.Key, static g => g.First().Level),
            Str = ch.Str,
            Int = ch.Int,
            StatsKnown = ch.Str > 0 || ch.Int > 0,
            EquippedWeaponId = world.Equipment.FirstOrDefault(static i => i.Slot == 6)?.ItemId,
            ShieldEquipped = world.Equipment.Any(static i => i.Slot == 7 && i.T3 == 4),   // Type3 4 = shield
            Level = ch.Level,
            DisabledSkillIds = world.Skills.Where(static s => !s.Enabled).Select(static s => s.Id).ToHashSet(),
            // Kind from the ref item first; the live T2/T3/T4 are only a fallback.
            Potions = world.Inventory.Where(static i => i.Slot >= 17).Select(i => (i, kind: AutoConfigurator.PotionKindOf(refs.Item(i.ItemId))
                ?? AutoConfigurator.PotionKindOf(i.T2, i.T3, i.T4))).Where(static x => x.kind.HasValue)
                .Select(x => new PotionStock(x.kind!.Value, x.i.ItemId, refs.Item(x.i.ItemId)?.Name ?? x.i.Name, x.i.Amount)).ToList()
        };
    }
}

public sealed record AutoConfigOptions
{
    public SkillRace Race { get; init; } = SkillRace.Unknown;

    public uint WeaponMastery { get; init; }

    public byte PrimaryWeapon { get; init; }
    public ChineseBuild Build { get; init; }

    public bool ShieldEquipped { get; init; }
    public bool KeepPotions { get; init; }
    public bool KeepAttackSkills { get; init; }
    public bool KeepBuffs { get; init; }

    public ForceElement Force { get; init; }
    public uint PrimaryMastery { get; init; }
    public uint SecondaryMastery { get; init; }

    /// <summary>
    /// European characters always get WeaponMastery 0 and the default Build and Force. When race is
    /// the enum's zero value, PrimaryWeapon and both masteries become 0. A Force value outside the
    /// defined enum members also falls back to default for every race.
    /// </summary>
    public static AutoConfigOptions From(AutoConfigSettings s, SkillRace race, bool shieldEquipped) => new()
    {
        Race = race,
        WeaponMastery = race == SkillRace.European ? 0 : s.WeaponMastery,
        PrimaryWeapon = race == default ? (byte)0 : s.PrimaryWeapon,
        Build = race == SkillRace.European ? default : s.Build,
        ShieldEquipped = shieldEquipped,
        KeepPotions = s.KeepPotions,
        KeepAttackSkills = s.KeepAttackSkills,
        KeepBuffs = s.KeepBuffs,
        Force = race != SkillRace.European && Enum.IsDefined(s.Force) ? s.Force : default,
        PrimaryMastery = race == default ? 0 : s.EuPrimaryMastery,
        SecondaryMastery = race == default ? 0 : s.EuSecondaryMastery
    };
}
