using System;
namespace Alrorex.Shared.Game;

/// <summary>
/// The remaining-time state of an active effect: its kind, the remaining time and
/// the end instant, when known.
/// </summary>
public readonly record struct BuffClock(
    BuffRemainingKind Kind,
    TimeSpan? Remaining,
    DateTime? EndUtc);
