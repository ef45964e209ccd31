using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Grouped bionic state: motion, life state, speeds, PvP/battle flags and buffs.</summary>
public sealed class BionicState
{
    public byte Motion;
    public byte Body;
    /// <summary>
    /// Starts at 1, so a new state counts as alive until life state 2 is set.
    /// </summary>
    public byte LifeState = 1;
    public readonly List<BuffData> Buffs = new();
    /// <summary>Movement speeds (walk / run / berserk).</summary>
    public float WalkSpeed, RunSpeed, BerserkSpeed;
    public byte PvpState;
    public byte BattleState;
    public byte ScrollState;

    /// <summary>False in life state 2.</summary>
    public bool Alive => LifeState != 2;

    /// <summary>Life state 2.</summary>
    public bool Dead => !Alive;
}

/// <summary>
/// A unit the client knows about; its <see cref="Kind"/> decides which collection it goes into.
/// </summary>
public sealed class EntityData
{
    public EntityKind Kind;
    /// <summary>
    /// Code and Name start empty rather than null, so callers can use them without null checks.
    /// </summary>
    public string Code = string.Empty;
    public string Name = string.Empty;
    public uint UniqueId, RefId;

    public readonly MotionState Motion = new();
    public readonly BionicState State = new();

    /// <summary>
    /// Nullable so an unreported value stays distinguishable from 0.
    /// </summary>
    public int? Hp, MaxHp;
    public byte? Level;
    public byte Rarity;
    public uint? TargetId;
    /// <summary>When this entity last attacked the player.</summary>
    public DateTime? LastAttackedMeUtc;
    /// <summary>Whether the detail part (equipment, guild, quantity) has been read; without it those stay unknown.</summary>
    public bool EquipmentParsed;

    public readonly List<(uint Id, byte Slot)> Equipment = new();
    public readonly List<(uint Id, byte Slot)> AvatarItems = new();
    public string? OwnerName;
    /// <summary>Owner of a dropped item.</summary>
    public uint? OwnerUniqueId;
    public uint? OwnerJid;
    public uint? DroppedByUid;
    public byte HwanLevel, TitleId;
    public string? GuildNickname, StallTitle, GuildName;
    public byte OptLevel;
    /// <summary>Quantity of a dropped item. 0 = not provided.</summary>
    public uint Amount;
    /// <summary>Whether the unit wears a job suit; not the same as <see cref="JobType"/>.</summary>
    public bool WearsJobSuite;
    public byte JobType;
    /// <summary>
    /// Stamped when the object is constructed, not when the entity was actually seen.
    /// </summary>
    public DateTime SeenUtc = DateTime.UtcNow;
}
