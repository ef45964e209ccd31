/*
 * Turns a live game snapshot plus reference data into attack, buff, imbue, potion and return
 * settings for the bot. FromSnapshot condenses the snapshot into AutoConfigFacts. Analyze turns
 * those facts into race, weapon, mastery, Force and build suggestions with explanatory notes.
 * AutoConfigOptions.From turns saved choices into options, and PlanCore filters and ranks the
 * learned skills into an AutoConfigPlan. Preview and Apply compare each settings section with the
 * plan through fingerprints, then write the chosen sections into a JSON deep copy and record the
 * fingerprints so later runs can tell automatic writes from hand edits. Two lookup caches keyed by
 * RefData are shared by all calls.
 */
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using System.Runtime.CompilerServices;

namespace Alrorex.GameData;

/// <summary>A snapshot of the game facts the auto-configurator reads. Built by
/// <see cref="FromSnapshot"/> from a <see cref="WorldSnapshot"/>; an empty result is meaningful ("nothing available").</summary>
public sealed record AutoConfigFacts
{
    /// <summary>
    /// Every collection starts empty rather than null, so the early return in FromSnapshot for a
    /// missing character still yields facts that Analyze and PlanCore can enumerate without null
    /// checks.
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
        // With no character in the snapshot nothing else is read: the result has empty lists, zero
        // stats, no weapon and null model fields.
        if (ch is null) return new AutoConfigFacts();
        // A resolved ref model takes precedence for both ModelCountry and ModelCode; only a null
        // model lets the snapshot's Race and ModelCode through.
        RefChar? model = refs.Char(ch.ModelId);
        // Mastery levels keep the first entry per id, so duplicate mastery rows cannot make
        // ToDictionary throw. Each bag item is looked up in the ref data for both kind and name,
        // falling back to the live type codes and live name, and items whose kind resolves to
        // neither are dropped. Example: a bag item missing from refs with T2/T3/T4 = 3/1/2 still
        // counts as an MP potion under its live name.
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
            EquippedWeaponId = world.Equipment.FirstOrDefault(static i => i.Slot == PickupFilterPlan.WeaponSlot)?.ItemId,
            ShieldEquipped = world.Equipment.Any(static i => i.Slot == 7 && i.T3 == 4),   // Type3 4 = shield
            Level = ch.Level,
            DisabledSkillIds = world.Skills.Where(static s => !s.Enabled).Select(static s => s.Id).ToHashSet(),
            // Kind from the ref item first; the live T2/T3/T4 are only a fallback.
            Potions = world.Inventory.Where(static i => i.Slot >= PickupFilterPlan.FirstBagSlot).Select(i => (i, kind: AutoConfigurator.PotionKindOf(refs.Item(i.ItemId))
                ?? AutoConfigurator.PotionKindOf(i.T2, i.T3, i.T4))).Where(static x => x.kind.HasValue)
                .Select(x => new PotionStock(x.kind!.Value, x.i.ItemId, refs.Item(x.i.ItemId)?.Name ?? x.i.Name, x.i.Amount)).ToList()
        };
    }
}

/// <summary>
/// The choices PlanCore and Preview act on; From derives them from saved settings and clears the
/// ones that don't apply to the detected race.
/// </summary>
public sealed record AutoConfigOptions
{
    public SkillRace Race { get; init; } = SkillRace.Unknown;

    /// <summary>
    /// Mastery id whose skills' weapon types WeaponTypesOf adds to the allowed set; 0 adds none.
    /// </summary>
    public uint WeaponMastery { get; init; }

    /// <summary>
    /// A weapon type (a ref item T4) that WeaponTypesOf always allows; 0 adds nothing.
    /// </summary>
    public byte PrimaryWeapon { get; init; }
    /// <summary>
    /// Orders attack skills through BuildRank.
    /// </summary>
    public ChineseBuild Build { get; init; }

    /// <summary>
    /// Gates skills that have a family-4 RequiredItem row in Fits.
    /// </summary>
    public bool ShieldEquipped { get; init; }
    /// <summary>
    /// KeepPotions also governs the return section, because Kept routes every section other than
    /// attack and buffs to it.
    /// </summary>
    public bool KeepPotions { get; init; }
    public bool KeepAttackSkills { get; init; }
    public bool KeepBuffs { get; init; }

    /// <summary>
    /// When not None, ElementRank puts this element's Force skills first and PickImbue prefers an
    /// imbue of this element.
    /// </summary>
    public ForceElement Force { get; init; }
    /// <summary>
    /// A primary of 0 switches MasteryRank off; with both masteries non-zero and race European,
    /// PlanCore drops learned European skills of any other mastery.
    /// </summary>
    public uint PrimaryMastery { get; init; }
    public uint SecondaryMastery { get; init; }

    /// <summary>
    /// European characters lose the weapon mastery, build and force choices. A race equal to the
    /// enum's default value also loses the primary weapon and both mastery choices. Force is copied
    /// only when it is a defined enum value, so an undefined number in saved settings becomes the
    /// default.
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

public static partial class AutoConfigurator {
    /// <summary>
    /// Section keys used in Sections, in the applied-fingerprint dictionary and by every section
    /// switch below; Write and Fingerprint throw for any other key.
    /// </summary>
    public const string SectionAttack = "attack";
    public const string SectionBuffs = "buffs";
    public const string SectionPotions = "potions";
    public const string SectionReturn = "return";

    /// <summary>
    /// Marker values searched for inside RefSkill.Params: ItemRequirements reads the two values
    /// after ParamRequiredItem, and IsSelfBuff checks the other three anywhere in the array through
    /// HasParam.
    /// </summary>
    public const int ParamRequiredItem = 1919250793;
    public const int ParamHide = 1751737445;
    public const int ParamModelChange = 1836278632;
    public const int ParamPulse = 1886743667;

    /// <summary>
    /// ForceElementOf only classifies skills of ForceMastery, and Analyze takes the higher level of
    /// the two ids when guessing the Chinese build.
    /// </summary>
    public const uint ForceMastery = 277u;
    public const uint HealForceMastery = 276u;

    /// <summary>
    /// Fixed values Write puts into the potion and return sections, so the fingerprints of those
    /// sections match the plan only when exactly these numbers are set and enabled.
    /// </summary>
    public const int PotionHpPercent = 50;
    public const int PotionMpPercent = 40;
    public const int ReturnHpPotionsMin = 10;
    public const int ReturnMpPotionsMin = 10;

    /// <summary>
    /// The settings sections the configurator fills, in preview order.
    /// </summary>
    public static readonly IReadOnlyList<string> Sections = [SectionAttack, SectionBuffs, SectionPotions, SectionReturn];

    // --- weapon families ----------------------------------------------------

    private static readonly Dictionary<string, string> FamilyTr = new(StringComparer.Ordinal) {
        ["CH_SWORD"]     = "Kılıç",
        ["CH_BLADE"]     = "Pala",
        ["CH_SPEAR"]     = "Mızrak",
        ["CH_TBLADE"]    = "Teber",
        ["CH_BOW"]       = "Yay",
        ["EU_SWORD"]     = "Tek el kılıç",
        ["EU_TSWORD"]    = "İki el kılıç",
        ["EU_AXE"]       = "Balta",
        ["EU_DARKSTAFF"] = "Warlock asası",
        ["EU_TSTAFF"]    = "Büyücü asası",
        ["EU_CROSSBOW"]  = "Arbalet",
        ["EU_DAGGER"]    = "Hançer",
        ["EU_HARP"]      = "Arp",
        ["EU_STAFF"]     = "Cleric asası"
    };

    // Lookup tables (weapon type -> name, mastery -> race) are built once per
    // RefData instance and reused by every call.
    private static readonly ConditionalWeakTable<RefData, WeaponNames> NameCache = new();
    /// <summary>
    /// Keys are held weakly, so a cache entry disappears together with its RefData, and a new
    /// RefData instance gets freshly built lookups.
    /// </summary>
    private static readonly ConditionalWeakTable<RefData, MasteryRaces> MasteryRaceCache = new();

    /// <summary>
    /// ByType maps a weapon type (T4) to the name WeaponTypeName shows; an empty string marks a
    /// type with no usable family.
    /// </summary>
    private sealed class WeaponNames {
        public required IReadOnlyDictionary<byte, string> ByType { get; init; }
    }

    /// <summary>
    /// ById maps a Mastery1 value to the race most of its skills carry; masteries absent from it
    /// resolve to Unknown.
    /// </summary>
    private sealed class MasteryRaces {
        public required IReadOnlyDictionary<int, SkillRace> ById { get; init; }
    }

    // --- catalog facts ------------------------------------------------------

    /// <summary>Whether the skill's primary weapon slot names a weapon type.</summary>
    public static bool RequiresWeapon(RefSkill s) => IsWeaponType(s.Weapon1);

    /// <summary>
    /// Both 0 and 255 mean no weapon, in a skill's weapon slots and in RequiredItem types alike;
    /// every other value counts as a weapon type.
    /// </summary>
    private static bool IsWeaponType(byte t) => t is not (0 or 255);

    /// <summary>Raw RequiredItem rows: (family target, wanted item type).</summary>
    public static IReadOnlyList<(byte Family, byte Type)> ItemRequirements(RefSkill s) {
        // The list stays null until the first match, so skills without RequiredItem rows return an
        // empty collection.
        List<(byte, byte)>? rows = null;
        // The bound i + 2 < Length guarantees both values after the marker exist, so a marker in
        // the last two positions is ignored. Example: Params [ParamRequiredItem, 6, 3, 0] gives
        // the single row (6, 3).
        for (var i = 0; i + 2 < s.Params.Length; i++) {
            if (s.Params[i] == ParamRequiredItem) {
                (rows ??= [])
                    .Add(((byte)s.Params[i + 1], (byte)s.Params[i + 2]));
                // Skipping the two consumed values stops a value that happens to equal the marker
                // from being read as the start of a new row.
                i += 2;
            }
        }
        return rows ?? [];
    }

    /// <summary>
    /// Weapon types a skill needs: Weapon1/Weapon2 plus every RequiredItem row
    /// whose target is the weapon family (6).
    /// </summary>
    public static IEnumerable<byte> WeaponTypesRequired(RefSkill s) {
        // Weapon1, Weapon2 and family-6 rows may name the same type more than once; Analyze calls
        // Distinct, and WeaponTypesOf collects into a set.
        if (IsWeaponType(s.Weapon1)) {
            yield return s.Weapon1;
        }
        if (IsWeaponType(s.Weapon2)) {
            yield return s.Weapon2;
        }
        foreach (var (family, type) in ItemRequirements(s)) {
            if (family == 6 && IsWeaponType(type)) {
                yield return type;
            }
        }
    }

    /// <summary>
    /// A skill counts as a weapon skill as soon as any slot or family-6 requirement names a weapon
    /// type; Any stops at the first one.
    /// </summary>
    public static bool IsWeaponSkill(RefSkill s) => WeaponTypesRequired(s).Any();

    /// <summary>
    /// Matches the code at any position, including positions that hold the values following a
    /// RequiredItem marker.
    /// </summary>
    private static bool HasParam(RefSkill s, int code) => Array.IndexOf(s.Params, code) >= 0;

    // --- potions ------------------------------------------------------------

    /// <summary>The potion/pill behind a reference item, or null.</summary>
    public static PotionKind? PotionKindOf(RefItem? i) => i is null ? null : PotionKindOf(i.T2, i.T3, i.T4);

    /// <summary>Same mapping from the raw type codes.</summary>
    public static PotionKind? PotionKindOf(byte t2, byte t3, byte t4) => (t2, t3, t4) switch {
        (3, 1, 1) => PotionKind.Hp,
        (3, 1, 2) => PotionKind.Mp,
        (3, 1, 3) => PotionKind.Vigor,
        (3, 2, 1) => PotionKind.PurificationPill,
        (3, 2, 6) => PotionKind.UniversalPill,
        _ => null
    };

    /// <summary>
    /// Any kind other than the four named arms falls to the last arm's text.
    /// </summary>
    public static string PotionKindName(PotionKind k) => k switch {
        PotionKind.Hp => "HP iksiri",
        PotionKind.Mp => "MP iksiri",
        PotionKind.Vigor => "Vigor iksiri",
        PotionKind.UniversalPill => "Universal pill",
        _ => "Purification pill"
    };

    // --- turkish names ------------------------------------------------------

    public static string WeaponTypeName(RefData refs, byte type)
        => NameCache.GetValue(refs, static r => new WeaponNames {
            ByType = r.Items.Values.Where(i => i.IsWeapon).GroupBy(i => i.T4)
                .ToDictionary(g => g.Key, g => {
                    // The most common family among the items of the type names it.
                    var family = g.Select(i => string.Join('_', i.Code.Split('_').Skip(1).Take(2)))
                        .Where(f => !f.StartsWith("EVENT", StringComparison.Ordinal))
                        .GroupBy(f => f).OrderByDescending(f => f.Count()).Select(f => f.Key)
                        .FirstOrDefault() ?? string.Empty;
                    // The family is the second and third underscore-separated parts of each item
                    // code, so a code such as X_CH_SWORD_Y gives CH_SWORD. EVENT families are
                    // skipped, and the most frequent family wins, with the first one met winning
                    // ties. A known family shows as its Turkish label with the family in
                    // parentheses and an unknown one shows bare. An empty family, or a type with
                    // no weapon items, falls back to the generic type-number text.
                    return family.Length == 0 ? string.Empty
                        : FamilyTr.TryGetValue(family, out var tr) ? $"{tr} ({family})" : family;
                })
        }).ByType.TryGetValue(type, out var name) && name.Length > 0
        ? name
        : $"silah türü {type}";

    // --- race ---------------------------------------------------------------

    /// <summary>
    /// The character's race from its model; unknown falls back to the majority
    /// race of its learned skills.
    /// </summary>
    public static SkillRace DetectRace(RefData refs, AutoConfigFacts f) {
        // Model country and code are tried first; only an Unknown result falls through to the vote
        // over learned skills.
        var modelRace = SkillCharacterState.RaceOf(f.ModelCountry, f.ModelCode);
        if (modelRace != SkillRace.Unknown) {
            return modelRace;
        }
        var eu = 0;
        var cn = 0;
        // Learned ids missing from the ref data are dropped by OfType, and Race values other than
        // 0 and 1 count for neither side.
        foreach (var s in f.LearnedSkillIds.Select(refs.Skill).OfType<RefSkill>()) {
            if (s.Race == 0) {
                cn++;
            }
            else if (s.Race == 1) {
                eu++;
            }
        }
        // Ties go to Chinese: 3 European and 3 Chinese skills give Chinese, and no counted skill
        // at all gives Unknown.
        return (eu == 0 && cn == 0) ? SkillRace.Unknown : (eu > cn ? SkillRace.European : SkillRace.Chinese);
    }

    /// <summary>
    /// Only skills of race 0 or 1 can be of the other race, and with race Unknown nothing is
    /// filtered out.
    /// </summary>
    public static bool IsOtherRace(RefSkill s, SkillRace race) => race switch {
        SkillRace.Chinese => s.Race == 1,
        SkillRace.European => s.Race == 0,
        _ => false
    };

    /// <summary>
    /// The cache is built once per RefData over every skill with a mastery and race 0 or 1. A
    /// mastery reads European only when strictly more of its skills are race 1. Example: 4 race-0
    /// and 4 race-1 skills give Chinese.
    /// </summary>
    public static SkillRace MasteryRace(RefData refs, uint masteryId)
        => MasteryRaceCache.GetValue(refs, static r => new MasteryRaces {
            ById = r.Skills.Values.Where(s => s.Mastery1 > 0 && s.Race is 0 or 1)
                .GroupBy(s => s.Mastery1)
                .ToDictionary(g => g.Key, g => g.Count(s => s.Race == 0) < g.Count(s => s.Race == 1)
                    ? SkillRace.European : SkillRace.Chinese)
        }).ById.TryGetValue((int)masteryId, out var race) ? race : SkillRace.Unknown;

    // --- force element ------------------------------------------------------

    /// <summary>
    /// The Force element a skill belongs to: its imbue element when it has one,
    /// otherwise the UI page within the Force mastery.
    /// </summary>
    public static ForceElement ForceElementOf(RefSkill s) {
        // Skills outside ForceMastery never get an element, even when they carry an imbue element.
        if (s.Mastery1 != ForceMastery) {
            return ForceElement.None;
        }
        // The cast keeps the numeric value, so it depends on Cold, Lightning and Fire sharing
        // their values in ImbueElement and ForceElement. Without one of those imbue elements, UI
        // pages 0, 1 and 2 choose the element.
        return s.ImbueElement is ImbueElement.Cold or ImbueElement.Lightning or ImbueElement.Fire
            ? (ForceElement)s.ImbueElement
            : s.UiPage switch {
                0 => ForceElement.Cold,
                1 => ForceElement.Lightning,
                2 => ForceElement.Fire,
                _ => ForceElement.None
            };
    }

    /// <summary>
    /// The default arm covers None and any other value.
    /// </summary>
    public static string ForceElementName(ForceElement e) => e switch {
        ForceElement.Cold => "Buz (Cold)",
        ForceElement.Lightning => "Elektrik (Lightning)",
        ForceElement.Fire => "Ateş (Fire)",
        _ => "Otomatik"
    };

    // --- learned combat skills ----------------------------------------------

    /// <summary>Distinct weapon masteries learned on a character, for a picker.</summary>
    public static IReadOnlyList<(uint Id, string Name)> WeaponMasteries(RefData refs, IEnumerable<uint> learnedSkillIds)
        => learnedSkillIds.Select(refs.Skill).OfType<RefSkill>()
            .Where(s => s.Mastery1 > 0 && IsWeaponSkill(s)).Select(s => (uint)s.Mastery1).Distinct()
            .OrderBy(id => id).Select(id => (id, refs.MasteryName(id))).ToList();

    // --- plan ---------------------------------------------------------------

    /// <summary>
    /// A buff the bot can keep up on itself: active, not an attack or resurrection,
    /// with a duration; not a heal, not cast only on others, and without a hide,
    /// model change or pulse effect. <paramref name="reason"/> says why not.
    /// </summary>
    public static bool IsSelfBuff(RefSkill s, out string reason) {
        // Null means no reason so far. The first matching check sets one and the return tests for
        // it, so the checks run in priority order and only the first reason is reported.
        reason = null!;
        // A zero or negative buff duration fails here, before any of the finer checks.
        if (s.IsPassive || s.IsAttack || s.IsResurrection
            || s.BuffDurationMs is not > 0) {
            reason = "buff değil";
            return false;
        }
        if (s.HealsHp || s.HealsMp) {
            reason = "şifa becerisi (Saldırı › Şifa'da kullanılır)";
        }
        else if (s.TargetRequired && !s.TargetSelf) {
            reason = "yalnız başka bir oyuncuya atılır (Saldırı › Parti buff'ında kullanılır)";
        }
        else if (HasParam(s, ParamHide)) {
            reason = "gizlenme/görünmezlik: saldırınca bozulur, buff listesine konmaz";
        }
        else if (HasParam(s, ParamModelChange)) {
            reason = "biçim değiştirme (ilüzyon/çoğaltma): buff listesine konmaz";
        }
        else if (HasParam(s, ParamPulse)) {
            reason = "darbeli alan etkisi (tuzak/aura): oyuncunun üstünde buff olarak kaldığı doğrulanmadı";
        }
        return reason is null;
    }

    public static AutoConfigAnalysis Analyze(RefData refs, AutoConfigFacts f) {
        var race = DetectRace(refs, f);
        // Duplicate learned ids are collapsed and ids unknown to the ref data are dropped before
        // anything is counted.
        var skills = f.LearnedSkillIds.Distinct().Select(refs.Skill).OfType<RefSkill>().ToList();
        // Learned active skills minus disabled and other-race rows.
        var active = skills.Where(s => !s.IsPassive && !f.DisabledSkillIds.Contains(s.Id)
                && !IsOtherRace(s, race)).ToList();

        // Only an equipped item the ref data knows as a weapon counts. Its T4 is the type compared
        // with skill requirements, and 0 stands for no weapon.
        var equipped = f.EquippedWeaponId is { } w && refs.Item(w) is { IsWeapon: true } eq ? eq : null;
        var equippedType = equipped?.T4 ?? 0;
        var notes = new List<string>();
        if (equippedType == 0) {
            notes.Add("Silah kuşanılmamış: öneri uzmanlık seviyesinden.");
        }

        // Active weapon skills are grouped by mastery, and a group is flagged equipped when any of
        // its skills needs the equipped type. Sorting puts that mastery first, then higher level,
        // more skills and lower id, and the first entry becomes the suggested weapon mastery.
        var masteryOptions = active
            .Where(s => s.Mastery1 > 0 && IsWeaponSkill(s))
            .GroupBy(s => (uint)s.Mastery1)
            .Select(g => new WeaponMasteryOption(g.Key, refs.MasteryName(g.Key),
                f.MasteryLevels.GetValueOrDefault(g.Key), g.Count(),
                equippedType != 0 && g.Any(s => WeaponTypesRequired(s).Contains(equippedType))))
            .OrderByDescending(m => m.Equipped).ThenByDescending(m => m.Level)
            .ThenByDescending(m => m.Skills).ThenBy(m => m.Id).ToList();
        // Each distinct required type counts the active skills that need it. The equipped type
        // sorts first, then the most-used type, then the lower type number.
        var typeOptions = active.SelectMany(WeaponTypesRequired).Distinct()
            .Select(t => new WeaponTypeOption(t, WeaponTypeName(refs, t),
                active.Count(s => WeaponTypesRequired(s).Contains(t)), t == equippedType))
            .OrderByDescending(t => t.Equipped).ThenByDescending(t => t.Skills).ThenBy(t => t.Type).ToList();

        // Build stays Auto for European characters, and also when neither the stats nor the
        // mastery levels separate the two sides.
        ChineseBuild build = ChineseBuild.Auto;
        if (race != SkillRace.European) {
            var forceMasteryLevel = Math.Max(f.MasteryLevels.GetValueOrDefault(ForceMastery),
                f.MasteryLevels.GetValueOrDefault(HealForceMastery));
            var weaponMastery = masteryOptions.Count == 0 ? 0 : masteryOptions.Max(m => m.Level);
            // Known, unequal stats decide first, e.g. STR 300 against INT 120 gives PureStr.
            // Otherwise the higher Force mastery level is compared with the best weapon mastery
            // level: Force 50 against weapon 40 gives PureMentality, and equal levels keep Auto.
            if (f.StatsKnown && f.Str != f.Int) {
                build = f.Str > f.Int ? ChineseBuild.PureStr : ChineseBuild.PureMentality;
            }
            else if (forceMasteryLevel != weaponMastery) {
                build = forceMasteryLevel > weaponMastery ? ChineseBuild.PureMentality : ChineseBuild.PureStr;
            }
            // This note is added whenever stats are unknown, even when the mastery levels then
            // left the build on Auto.
            if (!f.StatsKnown) {
                notes.Add("STR/INT henüz gelmedi: tür önerisi uzmanlık seviyelerinden.");
            }
        }

        // Shows the two highest masteries for European characters and three otherwise, ordered by
        // level and then id.
        var topMasteries = f.MasteryLevels.Where(m => m.Value > 0)
            .OrderByDescending(m => m.Value).ThenBy(m => m.Key)
            .Select(m => $"{refs.MasteryName(m.Key)} sv{m.Value}")
            .Take(race == SkillRace.European ? 2 : 3).ToList();
        var masterySummary = topMasteries.Count == 0 ? "uzmanlık verisi yok" : string.Join(" + ", topMasteries);
        if (masteryOptions.Count == 0 && typeOptions.Count == 0) {
            notes.Add("Silah türü isteyen bilinen beceri yok: yalnız silahtan bağımsız beceriler seçilir.");
        }

        // Merges every mastery with a reported level with the masteries of active skills. It keeps
        // those with a level above 0 or at least one active skill and takes each one's race from
        // MasteryRace.
        var masteryLevels = f.MasteryLevels.Keys.Concat(
                active.Where(s => s.Mastery1 > 0).Select(s => (uint)s.Mastery1))
            .Distinct()
            .Select(id => new MasteryLevelInfo(id, refs.MasteryName(id), f.MasteryLevels.GetValueOrDefault(id),
                MasteryRace(refs, id), active.Count(s => s.Mastery1 == (int)id)))
            .Where(m => m.Level > 0 || m.LearnedActive > 0)
            .OrderByDescending(m => m.Level).ThenByDescending(m => m.LearnedActive).ThenBy(m => m.Id).ToList();

        var forceElements = new List<ForceElementOption>();
        var suggestedForce = ForceElement.None;
        if (race != SkillRace.European) {
            // Elements without an active skill get no option. For the others, the best imbue is
            // the top level of each imbue group, ranked by mastery level, level and id.
            foreach (var element in new[] { ForceElement.Cold, ForceElement.Lightning, ForceElement.Fire }) {
                var pool = active.Where(s => ForceElementOf(s) == element).ToList();
                if (pool.Count > 0) {
                    var top = Top(pool.Where(s => s.IsImbueBuff)).OrderByDescending(s => s.MasteryLevel1)
                        .ThenByDescending(s => s.Level).ThenBy(s => s.Id).FirstOrDefault();
                    forceElements.Add(new ForceElementOption(element, ForceElementName(element), pool.Count, top));
                }
            }
            // The element with the most active skills wins, with ties broken by its best imbue's
            // mastery level, then that imbue's level, then the element's numeric value. With no
            // options this yields the enum's default value.
            suggestedForce = forceElements.OrderByDescending(o => o.Skills).ThenByDescending(o => o.BestImbue?.MasteryLevel1 ?? 0)
                .ThenByDescending(o => o.BestImbue?.Level ?? 0).ThenBy(o => (int)o.Element).Select(o => o.Element).FirstOrDefault();
        }

        var euMasteries = new List<EuMasteryOption>();
        uint primary = 0, secondary = 0;
        if (race == SkillRace.European) {
            foreach (var m in masteryLevels.Where(m => m.Race == SkillRace.European)) {
                var learned = active.Where(s => s.Mastery1 == (int)m.Id).ToList();
                // A mastery with no active learned skill takes its weapons from that mastery's ref
                // skills shown in the skill window, so a levelled but unlearned mastery still
                // lists weapons.
                var sources = learned.Count > 0 ? learned : refs.SkillsOfMastery(m.Id).Where(s => s.InSkillWindow).ToList();
                // Each skill contributes each type once, and types are ranked by how many skills
                // need them, then by type number.
                var weapons = sources.SelectMany(s => WeaponTypesRequired(s).Distinct()).GroupBy(t => t)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).ToList();
                euMasteries.Add(new EuMasteryOption(m.Id, m.Name, m.Level, learned.Count, weapons,
                    equippedType != 0 && weapons.Contains(equippedType)));
            }
            euMasteries = euMasteries.OrderByDescending(o => o.MatchesEquipped).ThenByDescending(o => o.Level)
                .ThenByDescending(o => o.Skills).ThenBy(o => o.Id).ToList();
            // Primary is the first entry after ordering by equipped match. Secondary is the best
            // remaining entry by level, skills and id, ignoring the equipped match. Either one is
            // 0 when too few European masteries exist.
            primary = euMasteries.FirstOrDefault()?.Id ?? 0;
            secondary = euMasteries.Where(o => o.Id != primary)
                .OrderByDescending(o => o.Level).ThenByDescending(o => o.Skills).ThenBy(o => o.Id).FirstOrDefault()?.Id ?? 0;
            var topMastery = euMasteries.FirstOrDefault();
            if (topMastery is not null) {
                var weaponNames = string.Join("/", topMastery.Weapons.Select(t => WeaponTypeName(refs, t)));
                if (equippedType != 0 && !topMastery.MatchesEquipped) {
                    notes.Add($"Kuşanılmış silah ({WeaponTypeName(refs, equippedType)}) hiçbir Avrupa uzmanlığının öğrenilmiş becerisine uymuyor; " +
                              $"{topMastery.Name} silahları: {weaponNames}.");
                }
                // Without a match, the primary weapon is the top mastery's most-needed type, or 0
                // when it has none, and 0 skips the secondary check.
                var primaryWeapon = topMastery.MatchesEquipped ? equippedType : topMastery.Weapons.FirstOrDefault();
                if (euMasteries.FirstOrDefault(o => o.Id == secondary) is { } sec && primaryWeapon != 0) {
                    var secSkills = active.Where(s => s.Mastery1 == (int)sec.Id).ToList();
                    // Counts the secondary mastery's skills that need a weapon other than the
                    // primary one; skills with no weapon requirement are not counted.
                    var blocked = secSkills.Count(s => IsWeaponSkill(s) && !WeaponTypesRequired(s).Contains(primaryWeapon));
                    if (blocked > 0) {
                        notes.Add($"İkincil uzmanlık {sec.Name}: öğrenilmiş {secSkills.Count} becerinin {blocked} tanesi başka silah ister " +
                                  $"({string.Join("/", sec.Weapons.Select(t => WeaponTypeName(refs, t)))}); motor silah değiştirmediği için " +
                                  $"birincil silahla ({WeaponTypeName(refs, primaryWeapon)}) kullanılamayanlar plana girmez.");
                    }
                }
            }
            // When no type option matches the equipped weapon, the top European mastery's
            // most-needed type moves to the front, so the suggested type follows the suggested
            // primary mastery.
            if (typeOptions.FirstOrDefault(t => t.Equipped) is null) {
                var preferred = euMasteries.FirstOrDefault()?.Weapons is { Count: > 0 } pw ? pw[0] : (byte)0;
                if (preferred != 0) {
                    typeOptions = typeOptions.OrderByDescending(t => t.Type == preferred).ThenByDescending(t => t.Skills).ThenBy(t => t.Type).ToList();
                }
            }
        }

        var attackN = 0;
        var buffN = 0;
        var imbueN = 0;
        var otherN = 0;
        // Each active skill lands in exactly one bucket. The imbue check comes first, so an imbue
        // buff that is also an attack counts as imbue, and IsSelfBuff separates buffs from the
        // rest.
        foreach (var s in active) {
            if (s.IsImbueBuff) {
                imbueN++;
            }
            else if (s.IsAttack) {
                attackN++;
            }
            else if (IsSelfBuff(s, out _)) {
                buffN++;
            }
            else {
                otherN++;
            }
        }
        // Passive, disabled and other-race counts come from the full learned list rather than from
        // active. A disabled skill of the other race is counted only as disabled.
        var counts = new SkillCounts(attackN, buffN, imbueN,
            skills.Count(s => s.IsPassive), otherN, skills.Count(s => !s.IsPassive && f.DisabledSkillIds.Contains(s.Id)),
            skills.Count(s => !s.IsPassive && !f.DisabledSkillIds.Contains(s.Id) && IsOtherRace(s, race)));
        if (counts.OtherRace > 0) {
            notes.Add($"{counts.OtherRace} bilinen beceri karakterin ırkına ait değil: önerilmez.");
        }
        if (counts.Disabled > 0) {
            notes.Add($"{counts.Disabled} beceri oyunda kapalı (0x3013): önerilmez.");
        }

        // The suggested mastery and type are the first entries of the sorted lists, or 0 when a
        // list is empty.
        return new AutoConfigAnalysis(race, masterySummary, masteryOptions, typeOptions,
            masteryOptions.FirstOrDefault()?.Id ?? 0, typeOptions.FirstOrDefault()?.Type ?? 0,
            build, f.ShieldEquipped, notes) {
            Level = f.Level,
            Str = f.Str,
            Int = f.Int,
            StatsKnown = f.StatsKnown,
            EquippedWeaponType = equippedType,
            EquippedWeaponName = equipped is null ? string.Empty : $"{equipped.Name} ({WeaponTypeName(refs, equippedType)})",
            AllMasteries = masteryLevels,
            ForceElements = forceElements,
            SuggestedForce = suggestedForce,
            EuMasteries = euMasteries,
            SuggestedPrimaryMastery = primary,
            SuggestedSecondaryMastery = secondary,
            Counts = counts,
            Potions = f.Potions
        };
    }

    /// <summary>The selected primary weapon plus every weapon type the chosen weapon mastery's skills use.</summary>
    public static IReadOnlySet<byte> WeaponTypesOf(RefData refs, AutoConfigOptions o) {
        var set = new HashSet<byte>();
        if (o.PrimaryWeapon != 0) {
            set.Add(o.PrimaryWeapon);
        }
        if (o.WeaponMastery != 0) {
            // Every weapon type that any skill of the chosen mastery can use is allowed, whether
            // or not that skill is learned.
            foreach (var s in refs.SkillsOfMastery(o.WeaponMastery)) {
                foreach (var t in WeaponTypesRequired(s)) {
                    set.Add(t);
                }
            }
        }
        return set;
    }

    public static bool Fits(RefSkill s, IReadOnlySet<byte> weapons, bool shieldEquipped, out string reason) {
        // The slot test passes when Weapon1 is allowed, or when Weapon2 is a weapon type and
        // allowed. Example: with {3} allowed, Weapon1 2 and Weapon2 3 pass, while Weapon2 255
        // fails. A skill whose Weapon1 is not a weapon type skips this test.
        if (RequiresWeapon(s) && !weapons.Contains(s.Weapon1)
            && (!IsWeaponType(s.Weapon2) || !weapons.Contains(s.Weapon2))) {
            reason = "seçilen silahla kullanılamaz";
            return false;
        }
        var requirements = ItemRequirements(s);
        var gear = requirements.Where(r => r.Family == 6 && IsWeaponType(r.Type))
            .Select(r => r.Type).ToList();
        // Family-6 rows pass when any one of their types is allowed.
        if (gear.Count > 0 && !gear.Any(weapons.Contains)) {
            reason = "gereken silah türü seçimde yok";
            return false;
        }
        // Any family-4 row needs ShieldEquipped, whatever its type value.
        if (requirements.Any(r => r.Family == 4) && !shieldEquipped) {
            reason = "kalkan ister (kalkan kuşanılmamış)";
            return false;
        }
        // On success the reason is null; callers read it only after a false result.
        reason = null!;
        return true;
    }

    /// <summary>One skill per group: the highest level of each.</summary>
    private static IEnumerable<RefSkill> Top(IEnumerable<RefSkill> skills)
        => skills.GroupBy(s => string.IsNullOrEmpty(s.Group) ? s.Code : s.Group)
            .Select(g => g.OrderByDescending(s => s.Level).First());

    /// <summary>
    /// Lower ranks sort first. PureMentality pushes weapon skills behind the rest, PureStr pushes
    /// non-weapon skills back, and any other build leaves the order to the later keys.
    /// </summary>
    private static int BuildRank(RefSkill s, ChineseBuild build) => build switch {
        ChineseBuild.PureMentality => IsWeaponSkill(s) ? 1 : 0,
        ChineseBuild.PureStr => IsWeaponSkill(s) ? 0 : 1,
        _ => 0
    };

    /// <summary>
    /// Only Force-mastery skills of another element get rank 1; non-Force skills tie with the
    /// chosen element.
    /// </summary>
    private static int ElementRank(RefSkill s, ForceElement force)
        => force == ForceElement.None || s.Mastery1 != ForceMastery
            ? 0
            : ForceElementOf(s) == force ? 0 : 1;

    /// <summary>
    /// With no primary mastery every skill ranks 0. Otherwise the primary mastery ranks 0, the
    /// secondary 1, and everything else, including skills with no mastery, 2.
    /// </summary>
    private static int MasteryRank(RefSkill s, AutoConfigOptions o) => o.PrimaryMastery == 0
        ? 0
        : s.Mastery1 == (int)o.PrimaryMastery ? 0
        : o.SecondaryMastery != 0 && s.Mastery1 == (int)o.SecondaryMastery ? 1 : 2;

    private static string RaceName(SkillRace r) => r switch {
        SkillRace.European => "Avrupa",
        SkillRace.Chinese => "Çin",
        _ => "bilinmeyen ırk"
    };

    /// <summary>
    /// Plans with only a weapon mastery: race Unknown, nothing disabled, and every other option at
    /// its default.
    /// </summary>
    public static AutoConfigPlan Plan(RefData refs, IEnumerable<uint> learnedSkillIds, uint weaponMastery)
        => Plan(refs, learnedSkillIds, new AutoConfigOptions { WeaponMastery = weaponMastery });

    /// <summary>
    /// Passes an empty disabled set, so no skill is dropped for being switched off in game.
    /// </summary>
    public static AutoConfigPlan Plan(RefData refs, IEnumerable<uint> learnedSkillIds, AutoConfigOptions o)
        => PlanCore(refs, learnedSkillIds, new HashSet<uint>(), o);

    public static AutoConfigPlan Plan(RefData refs, AutoConfigFacts facts, AutoConfigOptions o)
        => PlanCore(refs, facts.LearnedSkillIds, facts.DisabledSkillIds, o);

    private static AutoConfigPlan PlanCore(RefData refs, IEnumerable<uint> learnedSkillIds, IReadOnlySet<uint> disabled, AutoConfigOptions o) {
        var notes = new List<string>();
        var learned = new List<RefSkill>();
        // The European mastery filter applies only when both masteries are chosen. With just a
        // primary, other masteries stay in and are merely ranked later by MasteryRank.
        var restrictEuMasteries = o.Race == SkillRace.European && o.PrimaryMastery != 0 && o.SecondaryMastery != 0;
        // Each dropped skill gets exactly one note, checked in the order disabled, other race,
        // outside the chosen masteries. Passives are skipped without a note.
        foreach (var skill in learnedSkillIds.Distinct().Select(refs.Skill).OfType<RefSkill>()) {
            if (skill.IsPassive) {
                continue;
            }
            if (disabled.Contains(skill.Id)) {
                notes.Add($"{skill.Name}: oyunda kapalı (0x3013 etkin değil)");
            }
            else if (IsOtherRace(skill, o.Race)) {
                // IsOtherRace only fires for Chinese or European, so the skill's race is simply
                // the opposite of those two.
                var skillRace = o.Race == SkillRace.Chinese ? SkillRace.European : SkillRace.Chinese;
                notes.Add($"{skill.Name}: {RaceName(skillRace)} becerisi; {RaceName(o.Race)} karakterde kullanılmaz");
            }
            else if (restrictEuMasteries && skill.Mastery1 > 0
                     && skill.Mastery1 != (int)o.PrimaryMastery && skill.Mastery1 != (int)o.SecondaryMastery
                     && MasteryRace(refs, (uint)skill.Mastery1) == SkillRace.European) {
                notes.Add($"{skill.Name}: seçilen birincil/ikincil uzmanlıkta değil");
            }
            else {
                learned.Add(skill);
            }
        }

        var weapons = WeaponTypesOf(refs, o);

        // Wraps Fits so every rejection is recorded as a note with its reason; plain Fits leaves
        // notes alone.
        bool Fit(RefSkill s) {
            if (Fits(s, weapons, o.ShieldEquipped, out var reason)) {
                return true;
            }
            notes.Add($"{s.Name}: {reason}");
            return false;
        }

        // Imbue skills are kept out of attacks. Top keeps the highest level per group before Fit
        // runs, so a lower level never stands in for a rejected top level. Ordering is build rank,
        // element rank, mastery rank, then higher mastery level, higher level, lower id.
        var attack = Top(learned.Where(s => s.IsAttack && !s.IsImbue && !s.IsImbueBuff))
            .Where(Fit)
            .OrderBy(s => BuildRank(s, o.Build))
            .ThenBy(s => ElementRank(s, o.Force))
            .ThenBy(s => MasteryRank(s, o))
            .ThenByDescending(s => s.MasteryLevel1)
            .ThenByDescending(s => s.Level)
            .ThenBy(s => s.Id)
            .ToList();

        var candidates = new List<RefSkill>();
        // Candidates are non-attack, non-resurrection skills with a positive duration, reduced to
        // the top level of each group. IsSelfBuff rejects the rest, and its reason becomes the
        // note.
        foreach (var skill in Top(learned.Where(s => !s.IsAttack && !s.IsResurrection && s.BuffDurationMs > 0))) {
            if (IsSelfBuff(skill, out var reason)) {
                candidates.Add(skill);
            }
            else {
                notes.Add($"{skill.Name}: {reason}");
            }
        }

        var buffs = new List<RefSkill>();
        foreach (var group in candidates.Where(Fit)
                     .GroupBy(s => s.Overlap == 0 ? $"g:{s.Group}:{s.Code}" : $"o:{s.Overlap}")) {
            var best = group.OrderByDescending(s => s.MasteryLevel1).ThenByDescending(s => s.Level).ThenBy(s => s.Id).First();
            buffs.Add(best);
            foreach (var other in group.Where(s => !ReferenceEquals(s, best))) {
                notes.Add($"{other.Name}: {best.Name} ile aynı çakışma grubunda (Overlap {other.Overlap}); güçlüsü seçildi");
            }
        }
        // Ordinal code order makes the buff list independent of the learned order, so equal plans
        // produce equal buff fingerprints.
        buffs.Sort((a, b) => string.CompareOrdinal(a.Code, b.Code));

        // PickImbue shares the notes list and the Fit wrapper with the attack and buff steps.
        var imbue = PickImbue(learned, Fit, o.Force, notes);
        return new AutoConfigPlan(attack, buffs, imbue) { Notes = notes };
    }

    private static RefSkill? PickImbue(IReadOnlyList<RefSkill> learned, Func<RefSkill, bool> fit, ForceElement force, List<string> notes) {
        // Only imbue buffs that pass Fit compete. Strongest prefers higher mastery level and
        // level, then imbues whose mastery and UI page hold more learned skills, then
        // ElementOrder, then the lower id.
        var imbues = Top(learned.Where(s => s.IsImbueBuff)).Where(fit).ToList();

        RefSkill? Strongest(IEnumerable<RefSkill> list) => list
            .OrderByDescending(s => s.MasteryLevel1)
            .ThenByDescending(s => s.Level)
            .ThenByDescending(s => learned.Count(o => o.Mastery1 == s.Mastery1 && o.UiPage == s.UiPage))
            .ThenBy(s => ImbueCatalog.ElementOrder(s.ImbueElement))
            .ThenBy(s => s.Id)
            .FirstOrDefault();

        // With no force choice, the strongest imbue of any element wins and no note is written.
        if (force == ForceElement.None) {
            return Strongest(imbues);
        }
        // This cast also relies on the two enums sharing numeric values.
        var element = (ImbueElement)force;
        var chosen = Strongest(imbues.Where(s => s.ImbueElement == element));
        if (chosen is not null) {
            return chosen;
        }
        // A note is written only when a fallback exists; with no fitting imbue at all the result
        // is null and no note is written.
        var fallback = Strongest(imbues);
        if (fallback is not null) {
            notes.Add($"Seçilen Güç öğesinde ({ForceElementName(force)}) öğrenilmiş el yakma yok: en güçlüsü ({fallback.Name}) seçildi");
        }
        return fallback;
    }

    // --- settings sections --------------------------------------------------

    public static string Fingerprint(BotSettings s, string section) => section switch {
        SectionAttack => $"a={string.Join(",", s.Attack.AttackSkills.Select(k => k.SkillId))};i={s.Attack.Imbue?.SkillId}",
        SectionBuffs => "b=" + string.Join(",", s.Attack.BuffSkills.Select(k => k.SkillId)),
        SectionPotions => $"hp={(s.Potions.AutoHp ? s.Potions.AutoHpPercent : 0)};mp={(s.Potions.AutoMp ? s.Potions.AutoMpPercent : 0)}",
        SectionReturn => $"r=hp:{(s.Return.HpPotionsLow ? s.Return.HpPotionsMin : -1)};mp:{(s.Return.MpPotionsLow ? s.Return.MpPotionsMin : -1)}",
        _ => throw new ArgumentOutOfRangeException(nameof(section), section, "bilinmeyen bölüm")
    };

    /// <summary>
    /// The default arm covers the potions section. Return counts as empty only when both potion-low
    /// triggers are off.
    /// </summary>
    private static bool IsEmpty(BotSettings s, string section) => section switch {
        SectionAttack => s.Attack.AttackSkills.Count == 0 && s.Attack.Imbue is null,
        SectionBuffs => s.Attack.BuffSkills.Count == 0,
        SectionReturn => !s.Return.HpPotionsLow && !s.Return.MpPotionsLow,
        _ => !s.Potions.AutoHp && !s.Potions.AutoMp
    };

    /// <summary>
    /// Becomes true once ApplySections has recorded a fingerprint for the section; a missing
    /// Applied record reads as false.
    /// </summary>
    public static bool WasAutoWritten(BotSettings s, string section)
        => s.AutoConfig.Applied?.Sections.ContainsKey(section) ?? false;

    public static bool IsCustomized(BotSettings s, string section) {
        string? written = null;
        // A section never auto-written counts as customized whenever it holds anything. An
        // auto-written one counts as customized once its current fingerprint differs from the one
        // recorded at write time. Fingerprints encode skill ids, and for the potion sections the
        // threshold or 0/-1 when off, e.g. HP on at 50 with MP off gives hp=50;mp=0.
        if (!(s.AutoConfig.Applied?.Sections.TryGetValue(section, out written) ?? false)) {
            return !IsEmpty(s, section);
        }
        return written != Fingerprint(s, section);
    }

    /// <summary>
    /// Return falls into the default arm, so KeepPotions keeps both potion-related sections.
    /// </summary>
    private static bool Kept(AutoConfigOptions o, string section) => section switch {
        SectionAttack => o.KeepAttackSkills,
        SectionBuffs => o.KeepBuffs,
        _ => o.KeepPotions
    };

    private static string Title(string section) => section switch {
        SectionAttack => "Saldırı becerileri ve imbue",
        SectionBuffs => "Buff becerileri",
        SectionReturn => "Koruma › Dönüş (iksir azalınca)",
        _ => "Oto HP / Oto MP"
    };

    /// <summary>
    /// Builds only the before and after texts shown in the preview; state decisions use
    /// Fingerprint.
    /// </summary>
    private static string Text(BotSettings s, string section) => section switch {
        SectionAttack => (s.Attack.AttackSkills.Count == 0 ? "boş" : string.Join(", ", s.Attack.AttackSkills.Select(k => k.Name)))
            + " · imbue: " + (s.Attack.Imbue?.Name ?? "yok"),
        SectionBuffs => s.Attack.BuffSkills.Count == 0 ? "boş" : string.Join(", ", s.Attack.BuffSkills.Select(k => k.Name)),
        SectionReturn => "HP iksiri " + (s.Return.HpPotionsLow ? $"≤ {s.Return.HpPotionsMin} → dön" : "kapalı")
            + " · MP iksiri " + (s.Return.MpPotionsLow ? $"≤ {s.Return.MpPotionsMin} → dön" : "kapalı"),
        _ => "HP " + (s.Potions.AutoHp ? $"%{s.Potions.AutoHpPercent}" : "kapalı")
            + " · MP " + (s.Potions.AutoMp ? $"%{s.Potions.AutoMpPercent}" : "kapalı")
    };

    /// <summary>
    /// Overwrites only the given section of next, using fixed constants for the potion and return
    /// thresholds; an unknown key throws.
    /// </summary>
    private static void Write(BotSettings next, AutoConfigPlan plan, string section) {
        switch (section) {
            case SectionAttack:
                next.Attack.AttackSkills = plan.Attack.Select(s => new SkillRef(s.Id, s.Name)).ToList();
                // A plan without an imbue clears any existing imbue.
                next.Attack.Imbue = plan.Imbue is { } imbue ? new SkillRef(imbue.Id, imbue.Name) : null;
                break;
            case SectionBuffs:
                next.Attack.BuffSkills = plan.Buffs.Select(s => new SkillRef(s.Id, s.Name)).ToList();
                break;
            case SectionPotions:
                next.Potions.AutoHp = true;
                next.Potions.AutoHpPercent = PotionHpPercent;
                next.Potions.AutoMp = true;
                next.Potions.AutoMpPercent = PotionMpPercent;
                break;
            case SectionReturn:
                next.Return.HpPotionsLow = true;
                next.Return.HpPotionsMin = ReturnHpPotionsMin;
                next.Return.MpPotionsLow = true;
                next.Return.MpPotionsMin = ReturnMpPotionsMin;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(section), section, "bilinmeyen bölüm");
        }
    }

    public static IReadOnlyList<AutoConfigChange> Preview(BotSettings current, AutoConfigPlan plan, AutoConfigOptions o) {
        var changes = new List<AutoConfigChange>();
        foreach (var section in Sections) {
            // A fresh JSON round-trip copy for each section keeps every section's after-text and
            // fingerprint free of the other sections' writes and leaves current untouched.
            var next = BotSettings.FromJson(current.ToJson());
            Write(next, plan, section);
            var before = Text(current, section);
            var after = Text(next, section);
            // Mirrors ApplySections; the addition appears only when the module is currently off
            // and the plan has attack skills.
            if (section == SectionAttack && !current.Attack.Enabled && plan.Attack.Count > 0) {
                after += " · Saldırı modülü açılır";
            }
            var autoWritten = WasAutoWritten(current, section);
            AutoConfigChangeState state;
            string reason;
            // Precedence: a keep box wins over everything, then an identical fingerprint, then the
            // customized test. Example: a buffs section written automatically and never edited is
            // Apply, while one edited afterwards is Customized.
            if (Kept(o, section)) {
                state = AutoConfigChangeState.Kept;
                reason = "Koru kutusu seçili: uygulanmaz";
            }
            else if (Fingerprint(current, section) == Fingerprint(next, section)) {
                state = AutoConfigChangeState.Unchanged;
                reason = "değişiklik yok";
            }
            else if (!IsCustomized(current, section)) {
                state = AutoConfigChangeState.Apply;
                reason = autoWritten ? "otomatik yazılmıştı, elle değişmedi: yenilenecek" : "boş/varsayılan: doldurulacak";
            }
            else {
                state = AutoConfigChangeState.Customized;
                reason = autoWritten
                    ? "otomatik yazıldıktan sonra elle değiştirilmiş: işaretlemezseniz korunur"
                    : "elle kurulmuş: işaretlemezseniz korunur";
            }
            // Return is optional in every state. Apply skips optional sections, so return is
            // written only when ApplySections is given it explicitly.
            var optional = section == SectionReturn;
            if (optional && state == AutoConfigChangeState.Apply) {
                reason = "isteğe bağlı: dönüş parşömeni kullanır; uygulamak için işaretleyin";
            }
            changes.Add(new AutoConfigChange(section, Title(section), before, after, state, reason) { Optional = optional });
        }
        return changes;
    }

    /// <summary>
    /// Keeps sections that would be applied and were written automatically before, meaning
    /// refreshes of earlier automatic writes rather than first fills.
    /// </summary>
    public static IReadOnlyList<string> UnattendedSections(BotSettings current, IReadOnlyList<AutoConfigChange> preview)
        => preview.Where(c => c.State == AutoConfigChangeState.Apply && WasAutoWritten(current, c.Section))
            .Select(c => c.Section).ToList();

    /// <summary>
    /// Writes the chosen sections into a deep copy of the settings and records, for each, the
    /// fingerprint it was written with and when; the attack module is switched on when attack
    /// skills are written, as the preview announces.
    /// </summary>
    public static BotSettings ApplySections(BotSettings current, AutoConfigPlan plan, IEnumerable<string> sections, DateTime utc) {
        // One deep copy holds all sections, unlike Preview's copy per section, and current is
        // never modified.
        var next = BotSettings.FromJson(current.ToJson());
        foreach (var section in sections) {
            Write(next, plan, section);
            if (section == SectionAttack && plan.Attack.Count > 0) {
                next.Attack.Enabled = true;
            }
            next.AutoConfig.Applied ??= new();
            // The fingerprint is taken after the write, so IsCustomized sees the section as
            // untouched until someone edits it. Every listed section gets the same timestamp.
            next.AutoConfig.Applied.Sections[section] = Fingerprint(next, section);
            next.AutoConfig.Applied.Utc = utc;
        }
        return next;
    }

    public static (BotSettings, IReadOnlyList<string>) Apply(BotSettings current, AutoConfigPlan plan, AutoConfigOptions options) {
        // Only sections whose preview entry reports CanApply and that are not optional get
        // written, so the return section is never written here.
        var applied = Preview(current, plan, options).Where(c => c.CanApply && !c.Optional).ToList();
        var next = ApplySections(current, plan, applied.Select(c => c.Section), DateTime.UtcNow);
        // An empty selection still returns a deep copy, together with a single no-change line.
        IReadOnlyList<string> summary = applied.Count != 0
            ? applied.Select(c => $"{c.Title}: [{c.Before}] → [{c.After}]").ToList()
            : ["Değişiklik yok (ayarlar zaten bu yapılandırmada)."];
        return (next, summary);
    }
}
