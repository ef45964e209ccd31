using System.Collections.Generic;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// What the Imbue step means for the bot to do next.
/// </summary>
internal sealed record ImbueDecision(
    ImbueStep Step,
    RefSkill? Skill,
    string Reason,
    string Key);

/// <summary>
/// What the bot remembers about Imbue between iterations, to know whether a cast took (watching the
/// server's level table change) and to back off after failures, for one character on one server.
/// </summary>
internal sealed class ImbueState
{
    /// <summary>
    /// Failures and BlockedUntil hold the back-off after failed casts, for one character on one
    /// server as a whole, not per slot.
    /// </summary>
    public int Failures;
    public long BlockedUntil;

    /// <summary>
    /// Until when to hold off because an observation window did not clear up on its own, so the wait
    /// times out instead of resetting on every fresh window while the impact stays unclear.
    /// </summary>
    public long SuspendedUntil;

    /// <summary>
    /// Running totals for this character and server. Like every field here, they are plain fields
    /// with no lock.
    /// </summary>
    public int Attempts;
    public int Successes;

    /// <summary>Last time each slot's level entry was seen to advance, for holding off on slow reporters.</summary>
    public readonly Dictionary<int, long> LastSuccessTick = new();
}

/// <summary>
/// The subset of the avatar's learned skills the Imbue conditions care about: whether each one is
/// attack-type or already applied as a buff.
/// </summary>
internal sealed record ImbueInputs(
    IReadOnlyList<(uint SkillId, bool Active)> Learned,
    IReadOnlyList<uint> BuffSkillIds,
    int Mp,
    int? MaxMp,
    byte? WeaponType);
