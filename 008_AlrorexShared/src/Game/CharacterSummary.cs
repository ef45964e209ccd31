/*
 * Holds an immutable snapshot of a character's state, with an experience percentage clamped to
 * 0–100 and a Turkish-culture progress string built from it.
 */
using System;
using System.Globalization;

namespace Alrorex.Shared.Game;

/// <summary>
/// In-game character summary sent from the client to the panel.
///   Session = current connection session; Total = persisted (server) totals.
/// </summary>
public sealed record CharacterSummary
{
    public DateTime Utc { get; init; }
    public string Name { get; init; } = "";
    public string Server { get; init; } = "";
    public string Race { get; init; } = "";
    public string Guild { get; init; } = "";
    /// <summary>Character level (0–255); byte range.</summary>
    public byte Level { get; init; }
    public long Exp { get; init; }
    /// <summary>
    /// When this is null or not positive, ExpPercent is null, so no division happens and ExpText
    /// falls back to a dash.
    /// </summary>
    public long? ExpToNext { get; init; }
    public uint SkillPoints { get; init; }
    public ulong Gold { get; init; }
    public int Hp { get; init; }
    public int? MaxHp { get; init; }
    public int Mp { get; init; }
    public int? MaxMp { get; init; }
    public bool? AttributesKnown { get; init; }
    public ushort Str { get; init; }
    public ushort Int { get; init; }
    public ushort StatPoints { get; init; }
    public bool Alive { get; init; }
    /// <summary>
    /// Defaults to a new instance rather than null when the sender omits it.
    /// </summary>
    public StatsCounters Session { get; init; } = new();
    public StatsCounters Total { get; init; } = new();
    public DateTime? SessionStartUtc { get; init; }

    /// <summary>EXP progress percentage (0-100).</summary>
    public double? ExpPercent => ExpToNext is long to && to > 0
        ? Math.Clamp(100.0 * Exp / to, 0.0, 100.0)
        : null;

    /// <summary>
    /// Truncates to two decimals instead of rounding; Exp 2 and ExpToNext 3 give 66.666…, shown as
    /// "%66,66 (2 / 3)". The 1e-7 keeps a value like 66.66 from flooring to 66.65.
    /// </summary>
    public string ExpText() =>
        ExpPercent is double p && ExpToNext is long to
            ? string.Format(CultureInfo.GetCultureInfo("tr-TR"), "%{0:0.00} ({1:N0} / {2:N0})", Math.Floor(p * 100.0 + 1e-7) / 100.0, Exp, to)
            : "—";
}
