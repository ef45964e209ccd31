/*
 * Immutable result of an action: success flag, message, response time, optional before/after text
 * and trace.
 */
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed record ActionOutcome(bool Success, string Message, int ResponseMs = 0, string? Before = null, string? After = null)
{
    public ActionTraceInfo? Trace { get; init; }
}
