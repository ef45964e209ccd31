using Alrorex.GameData;

namespace Alrorex.Engine.Game;

/// <summary>An item in an inventory or avatar slot.</summary>
public sealed class ItemData
{
    public byte Slot;
    public uint ItemId;
    public RefItem? Ref;
    public byte OptLevel;
    /// <summary>
    /// Defaults to 1, so an item whose amount is never set counts as a single piece.
    /// </summary>
    public int Amount = 1;
    public ulong Variance;
    public uint? Durability;
    public byte? PetState;
    public uint? PetRefId;
    public string? PetName;
    /// <summary>Rental type of the item.</summary>
    public uint? RentType;
    /// <summary>
    /// Key and value pairs, kept in the order they were added.
    /// </summary>
    public readonly List<(uint Key, uint Value)> MagicOptions = new();

    /// <summary>Per-item sub-blocks: slot, number, key and a reserved value.</summary>
    public readonly List<(byte Slot, byte Number, uint Key, uint Reserved)> Bindings = new();
}

/// <summary>A skill the character knows.</summary>
public sealed class SkillData
{
    public uint Id;
    public bool Enabled;
    public RefSkill? Ref;
    /// <summary>
    /// Tick of the last cast in local milliseconds, defaulting to 0.
    /// </summary>
    public long LastCastTick;
}

/// <summary>
/// Grouped state of the player's own character: basic and detail stats, inventory, avatars, masteries,
/// skills, motion and bionic state.
/// </summary>
public sealed class PlayerData
{
    public uint ServerTimestamp;
    public uint ModelId;
    public RefChar? ModelRef;
    public byte Scale, Level, MaxLevel;
    public ulong Gold;
    public long Exp;
    public uint SkillExp;
    public uint SkillPoints;
    public ushort StatPoints;
    public byte BerserkPoints;
    public uint ExpChunk;
    public int Hp, Mp;
    /// <summary>
    /// Nullable so an unknown maximum stays distinguishable from 0.
    /// </summary>
    public int? MaxHp, MaxMp;
    public uint PhyAtkMin, PhyAtkMax, MagAtkMin, MagAtkMax;
    public ushort PhyDef, MagDef, HitRate, ParryRate;
    public ushort Str, Int;
    /// <summary>Whether the detail part of the character data was read; without it hit/parry/STR/INT are unknown.</summary>
    public bool StatsKnown;
    public byte DailyPk;
    public ushort TotalPk;
    public uint PkPenalty;
    public byte BerserkLevel;
    public byte PvpFlag;
    public byte ServerCap;
    /// <summary>Inventory size.</summary>
    public byte InventoryCapacity;
    public int CompletedQuests, ActiveQuests;

    /// <summary>Runtime unique id of the player's own entity.</summary>
    public uint UniqueId;

    /// <summary>Job class.</summary>
    public byte JobType;
    /// <summary>Job level.</summary>
    public byte JobLevel;
    public byte PvpState;
    /// <summary>Whether the character rides a transport.</summary>
    public bool OnTransport;
    /// <summary>Whether the character is in combat.</summary>
    public bool InCombat;
    /// <summary>Unique id of the ridden transport; 0 = none.</summary>
    public uint TransportUniqueId;
    public uint Jid;
    public bool IsGameMaster;
    public int TrailingBytes;

    /// <summary>Ailment bit mask (see <see cref="BadEffectNames"/>).</summary>
    public uint BadEffects;
    /// <summary>The currently selected target, if any.</summary>
    public uint? SelectedTarget;

    /// <summary>
    /// Keyed by slot, so one slot holds at most one item and enumeration runs in slot order.
    /// </summary>
    public readonly SortedDictionary<byte, ItemData> Inventory = new();
    public readonly SortedDictionary<byte, ItemData> Avatars = new();
    /// <summary>Masteries: skill number and point.</summary>
    public readonly List<(uint Number, byte Point)> Masteries = new();
    public readonly List<SkillData> Skills = new();

    /// <summary>Player's own motion state.</summary>
    public readonly MotionState Motion = new();

    public readonly BionicState State = new();
    public string Name = string.Empty;

    /// <summary>Display name of the job level, e.g. "Alp+9".</summary>
    public string JobName = string.Empty;

    public bool Teleporting;
}

/// <summary>Display names of the ailment bits and known ailment masks.</summary>
public static class BadEffectNames
{
    /// <summary>Zombie ailment bit (bit 5).</summary>
    public const uint Zombie = 1U << 5;
    /// <summary>Ailment bits of the universal pill.</summary>
    public const uint UniversalPill = 0x3Fu;
    /// <summary>Ailment bits of the purification pill.</summary>
    public const uint PurificationPill = 0x013EAFC0u;

    /// <summary>
    /// Indexed by bit position, so Describe needs exactly 32 entries. Removing one breaks bit 31,
    /// and reordering mislabels bits. For example, Zombie = 1 &lt;&lt; 5 matches index 5.
    /// </summary>
    private static readonly string[] Names =
    {
        "Donma", "Soğuk ısırığı", "Elektrik çarpması", "Yanık", "Zehir", "Zombi", "Uyku", "Bağlanma", "Uyuşukluk",
        "Korku", "Kısa görüş", "Kanama", "Taşlaşma", "Karanlık", "Sersemleme", "Hastalık", "Kafa karışıklığı", "Çürüme",
        "Zayıflık", "Güçsüzlük", "Bölünme", "Panik", "Yanma", "Bit23", "Gizli", "Bit25", "Bit26", "Bit27",
        "Bit28", "Bit29", "Bit30", "Bit31",
    };

    public static string Describe(uint bits)
    {
        // Zero gives "yok" instead of an empty string.
        if (bits == 0) return "yok";
        var list = new List<string>();
        // Lists set bits from low to high, so 0x21 gives "Donma, Zombi".
        for (int i = 0; i < 32; i++)
            if ((bits & (1u << i)) != 0)
                list.Add(Names[i]);
        return string.Join(", ", list);
    }
}

/// <summary>Envanter yer düzeni.</summary>
public static class InventoryConstants
{
    /// <summary>Giyilen (donanım) yerlerinin sayısı: 0–16; çanta 17'den başlar.</summary>
    public const byte WearCount = 17;
}
