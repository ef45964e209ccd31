using Alrorex.Shared.Ipc;

namespace TallaRa.Services;

/// <summary>
/// UI projection of a single Computer's launch Session. Wraps the wire <see cref="SessionStatus"/>
/// with a wall-clock receipt time so the Manager can prune entries that have gone silent
/// (agent crash, network partition, agent restart) without inventing a new wire-level field.
/// </summary>
/// <param name="ComputerId">Computer (agent) identifier, equal to <see cref="SessionStatus.ComputerId"/>.</param>
/// <param name="Status">Most recent live snapshot received from the agent.</param>
/// <param name="ReceivedUtc">Wall-clock time the Manager received this snapshot. Used for eviction.</param>
public sealed record SessionView(Guid ComputerId, SessionStatus Status, DateTime ReceivedUtc);
