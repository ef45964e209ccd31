/*
 * Holds an immutable snapshot of one character's state: identity, progression, stats, vitals,
 * position, movement and status flags. All properties are init-only, so a view is filled through
 * an object initializer and changed only by copying with a `with` expression. String properties
 * start as empty strings rather than null. Being a record, two views are equal when every property
 * value matches.
 */
using System;

namespace Alrorex.Shared.Game;

public sealed record CharacterView
{
    public string Server { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public uint UniqueId { get; init; }

    public uint ModelId { get; init; }

    public string ModelCode { get; init; } = string.Empty;

    public string Race { get; init; } = string.Empty;

    public string Gender { get; init; } = string.Empty;

    public byte Level { get; init; }

    public long Exp { get; init; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from a real zero.
    /// </summary>
    public long? ExpToNext { get; init; }

    public ulong Gold { get; init; }

    public uint SkillPoints { get; init; }

    public ushort StatPoints { get; init; }

    public byte BerserkPoints { get; init; }

    public ushort Str { get; init; }

    public ushort Int { get; init; }

    public byte PvpState { get; init; }

    public int Hp { get; init; }

    /// <summary>
    /// Unlike Hp, the maximum may be absent; a percentage must handle null.
    /// </summary>
    public int? MaxHp { get; init; }

    public int Mp { get; init; }

    public int? MaxMp { get; init; }

    public bool Alive { get; init; }

    public string LifeState { get; init; } = string.Empty;

    public string Motion { get; init; } = string.Empty;

    public string Body { get; init; } = string.Empty;

    public float WalkSpeed { get; init; }

    public float RunSpeed { get; init; }

    public ushort Region { get; init; }

    public string RegionName { get; init; } = string.Empty;

    public bool InDungeon { get; init; }

    public float X { get; init; }

    public float Y { get; init; }

    public float Z { get; init; }

    public bool Moving { get; init; }

    /// <summary>
    /// Each destination coordinate is nullable on its own, so a consumer cannot assume both are set
    /// together.
    /// </summary>
    public float? DestinationX { get; init; }

    public float? DestinationY { get; init; }

    public uint BadEffects { get; init; }

    public string BadEffectsText { get; init; } = string.Empty;

    public bool Teleporting { get; init; }

    public DateTime? WorldLoadedUtc { get; init; }

    public uint? SelectedTargetId { get; init; }

    public bool InCombat { get; init; }

    public string Job { get; init; } = string.Empty;

    public byte PkState { get; init; }
}
