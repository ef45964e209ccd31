/*
 * Declares sealed positional records, each deriving from IpcMessage, that carry session snapshots
 * and updates, log batches, agent resource statistics, ping and pong tick values, and pairing
 * requests.
 */
namespace Alrorex.Shared.Ipc;

public sealed record SessionSnapshotMessage(IReadOnlyList<SessionStatus> Sessions) : IpcMessage;

public sealed record SessionStatusMessage(SessionStatus Status) : IpcMessage;

public sealed record LogBatchMessage(IReadOnlyList<LogEntry> Entries) : IpcMessage;

public sealed record AgentStatsMessage(
    DateTime Utc,
    double CpuPercent,
    long WorkingSetBytes,
    int WorkerCount,
    int InGameCount) : IpcMessage;

/// <summary>
/// Records compare by value, so two pings or two pongs with the same Ticks are equal.
/// </summary>
public sealed record PingMessage(long Ticks) : IpcMessage;

public sealed record PongMessage(long Ticks) : IpcMessage;

public sealed record PairRequestMessage(
    string CodeProof,
    string AgentId,
    string MachineName,
    string AgentVersion) : IpcMessage;
