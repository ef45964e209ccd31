/*
 * Declares immutable records for an auto-configuration plan and for the choices listed alongside
 * it: weapon masteries, weapon types, mastery levels, force elements and mastery options.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;


/// <summary>
/// One recommendation — the skills / imbue the bot should run on a character,
/// with the reasoning.
/// </summary>
public sealed record AutoConfigPlan(
    IReadOnlyList<RefSkill> Attack,
    IReadOnlyList<RefSkill> Buffs,
    RefSkill Imbue)
{
    /// <summary>
    /// Defaults to an empty array, so a plan built without notes can still be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record WeaponMasteryOption(uint Id, string Name, byte Level,
    int Skills, bool Equipped);

public sealed record WeaponTypeOption(byte Type, string Name, int Skills, bool Equipped);

public sealed record MasteryLevelInfo(uint Id, string Name, byte Level,
    SkillRace Race, int LearnedActive);

/// <summary>
/// BestImbue is nullable, so an element can be offered with no imbue at all.
/// </summary>
public sealed record ForceElementOption(ForceElement Element, string Name, int Skills, RefSkill? BestImbue);

/// <summary>
/// MatchesEquipped is stored as given rather than derived from Weapons here.
/// </summary>
public sealed record EuMasteryOption(uint Id, string Name, byte Level, int Skills,
    IReadOnlyList<byte> Weapons, bool MatchesEquipped);
