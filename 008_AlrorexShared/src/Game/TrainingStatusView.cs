using System.Collections.Generic;

namespace Alrorex.Shared.Game;

/// <summary>A durable route's resume point after process exit.</summary>
public sealed record RouteResumeView(
    string Route, int NextIndex, int Count, string Reason, System.DateTime Utc);

/// <summary>A truthful observation of the training environment and
/// checkpointed route state, deliberately kept out of the live input model.</summary>
public sealed record TrainingStatusView
{
    /// <summary>
    /// Defaults to the construction time, so every new record carries a timestamp unless one is
    /// given.
    /// </summary>
    public System.DateTime Utc { get; init; } = System.DateTime.UtcNow;
    /// <summary>
    /// Holds -1 when no index is set.
    /// </summary>
    public int ActiveIndex { get; init; } = -1;
    public string ActiveArea { get; init; } = string.Empty;
    public string ActiveReason { get; init; } = string.Empty;
    /// <summary>
    /// Null means not yet observed, which is distinct from false.
    /// </summary>
    public bool? Inside { get; init; }
    public double OutsideDistance { get; init; }
    public int OutsideSeconds { get; init; }
    public string Walk { get; init; } = string.Empty;
    public string LastWalk { get; init; } = string.Empty;
    public IReadOnlyList<RouteResumeView>
        Resumable { get; init; } = System.Array.Empty<RouteResumeView>();
    public string Note { get; init; } = string.Empty;
}
