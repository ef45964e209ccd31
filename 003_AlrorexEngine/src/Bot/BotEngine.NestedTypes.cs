/*
 * Nested data holders for BotEngine: lure members, trips and observations, party members, pet
 * pickup status, avoidance episodes and walk jobs. They carry no behavior, only values.
 */
using System;
using System.Collections.Generic;
using Alrorex.Engine.Game;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    /// <summary>
    /// Position is nullable here, unlike in PartyMemberState, so a lure member can be recorded
    /// without a known position.
    /// </summary>
    private readonly record struct LureMember(
        string Name,
        bool IsMe,
        bool Dead,
        bool Visible,
        GamePosition? Position);

    /// <summary>
    /// Attempt and Reach are fixed at creation, while WaitSkillSince is a mutable field that stays
    /// 0 until assigned.
    /// </summary>
    private sealed class LureTrip
    {
        public required LureAttempt Attempt { get; init; }
        public required double Reach { get; init; }
        public long WaitSkillSince;
    }

    /// <summary>
    /// Every member is required and init-only, so each observation is a fixed snapshot of the state
    /// before the request.
    /// </summary>
    private sealed class LureObservation
    {
        public required LureAttempt Attempt { get; init; }
        public required long RequestTick { get; init; }
        public required DateTime RequestUtc { get; init; }
        public required long MotionTickBefore { get; init; }
        public required double CenterDistanceBefore { get; init; }
    }

    internal sealed record PartyMemberState(
        uint MemberId,
        string Name,
        bool IsMe,
        bool IsLeader,
        int? HpPercent,
        int? MpPercent,
        bool Dead,
        bool Visible,
        GamePosition Position,
        double DistanceToMe);

    /// <summary>
    /// Free and Capacity may each be null, while Full is always a definite bool.
    /// </summary>
    internal sealed record PickPetStatus(
        CosData Pet,
        bool InTown,
        bool Full,
        int? Free,
        int? Capacity);

    /// <summary>
    /// The identity fields and StartDistance are fixed at creation; LastDistance, Moves, NoProgress
    /// and LastMoveTick stay settable and start at 0.
    /// </summary>
    private sealed class AvoidEpisode
    {
        public required uint Uid { get; init; }
        public required string Name { get; init; }
        public required string Rule { get; init; }
        public required double StartDistance { get; init; }
        public double LastDistance { get; set; }
        public int Moves { get; set; }
        public int NoProgress { get; set; }
        public long LastMoveTick { get; set; }
    }

    private sealed record PendingWalk(WalkRequest Request, bool StopWhenDone);

    /// <summary>
    /// Only Request and Purpose are required; StopOnFailure, Leg and FinalApproach can still change
    /// after creation.
    /// </summary>
    private sealed class WalkJob
    {
        public required WalkRequest Request { get; init; }
        public required string Purpose { get; init; }
        public bool StopWhenDone { get; init; }
        public bool StopOnFailure { get; set; }
        public Routes.RouteRun? Route { get; init; }
        public Routes.TrainingWalk? Leg { get; set; }
        public float X { get; init; }
        public float Y { get; init; }
        public int Region { get; init; }
        /// <summary>-1 when the job is not a catalog/training area proof.</summary>
        public int AreaIndex { get; init; } = -1;
        public bool FinalApproach { get; set; }
    }
}
