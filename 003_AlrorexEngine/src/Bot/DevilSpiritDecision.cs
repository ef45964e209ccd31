using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>Avatar skills that are on cooldown or already running, remembered between attempts.</summary>
internal sealed class DevilSpiritMemory
{
    /// <summary>
    /// One memory per session object, held weakly so it is dropped once the session is collected;
    /// sessions are told apart by reference, not by value.
    /// </summary>
    private static readonly ConditionalWeakTable<GameSession, DevilSpiritMemory> PerSession = new();

    private readonly object _gate = new object();
    /// <summary>
    /// _gate guards only this dictionary; the SkillState a caller gets back is changed outside the
    /// lock.
    /// </summary>
    private readonly Dictionary<uint, SkillState> _skills = new Dictionary<uint, SkillState>();

    /// <summary>Casts this session has tried since it logged in.</summary>
    public int Attempts;

    /// <summary>Casts the server confirmed since it logged in.</summary>
    public int Confirmed;

    public static DevilSpiritMemory For(GameSession session)
    {
        // Every caller for the same session gets the same instance, so counters and skill states
        // are shared across ticks.
        return PerSession.GetValue(session, _ => new DevilSpiritMemory());
    }

    public SkillState Get(uint skillId)
    {
        lock (_gate)
        {
            // A skill seen for the first time gets a blank state: no confirmed cast and a retry
            // tick of 0, so it is ready at once and Get never returns null.
            if (!_skills.TryGetValue(skillId, out var state))
            {
                _skills[skillId] = state = new SkillState();
            }

            return state;
        }
    }

    internal sealed class SkillState
    {
        /// <summary>The tick at which the skill was last confirmed cast; null while none is running.</summary>
        public long? ConfirmedTick;

        /// <summary>Earliest tick to try this skill again after a failed or unclear attempt.</summary>
        public long RetryAfterTick;

        /// <summary>Consecutive attempts that came to nothing; grows the retry delay.</summary>
        public int Failures;

        /// <summary>Why the last attempt did not take, for the status text.</summary>
        public string LastResult = string.Empty;
    }

    /// <summary>
    /// How long to wait before retrying a skill that did not cast. A skill that just ended its cooldown is still
    /// disabled for the server for a moment, so trying again right away repeats the reply.
    /// </summary>
    public static long BackoffMs(int failures)
    {
        // Zero and one failure both wait one minute; the third waits five, and from the fourth on
        // the wait stays at ten minutes.
        return failures switch
        {
            <= 1 => 60_000,
            2 => 120_000,
            3 => 300_000,
            _ => 600_000,
        };
    }
}

/// <summary>What the Devil's Spirit step means for the bot to do next.</summary>
internal sealed record DevilSpiritDecision(DevilSpiritStep Step, RefSkill? Skill, string Reason, string Key);

/// <summary>What the Devil's Spirit decision looks at in one tick.</summary>
internal sealed record DevilSpiritInputs(
    DevilSpiritAvailability Availability,
    IReadOnlyList<(uint SkillId, uint Token, RefSkill? Skill)> Buffs,
    int Mp,
    int Attackers,
    byte TargetRarity,
    bool TargetIsEvent,
    string TargetName);
