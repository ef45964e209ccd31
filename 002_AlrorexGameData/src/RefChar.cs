/*
 * Holds one immutable character reference entry and classifies it by its type bytes T1 to T3, or
 * by a code prefix for event mobs.
 */
using System;

namespace Alrorex.GameData;

public sealed record RefChar(
    uint Id,
    string Code,
    string Name,
    byte T1,
    byte T2,
    byte T3,
    byte T4,
    byte Country,
    byte Rarity,
    byte Level,
    byte Gender,
    int MaxHp,
    int MaxMp,
    short WalkSpeed,
    short RunSpeed,
    string Icon)
{
    public bool IsPlayer => T1 == 1 && T2 == 1;
    /// <summary>
    /// Monster, NPC, Cos and structure all need T1 1 and T2 2 and differ only in T3; T4 is never
    /// checked.
    /// </summary>
    public bool IsMonster => T1 == 1 && T2 == 2 && T3 == 1;
    public bool IsNpc => T1 == 1 && T2 == 2 && T3 == 2;
    public bool IsCos => T1 == 1 && T2 == 2 && T3 == 3;
    public bool IsStructure => T1 == 1 && T2 == 2 && T3 == 5;
    public bool IsPortal => T1 == 4;
    /// <summary>
    /// The ordinal comparison makes this prefix match case-sensitive.
    /// </summary>
    public bool IsEventMob => Code.StartsWith("MOB_EV", StringComparison.Ordinal);
}
