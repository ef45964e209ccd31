using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>
/// One label/value pair shown in the merged-stat dialog.
/// </summary>
public sealed record StatField(string Label, string Value, string Tip = "");

/// <summary>
/// Lifetime counter row rendered as a dialog table.
/// </summary>
public sealed record StatCounterRow(string Metric, string Session, string Total, string Tip = "");

/// <summary>
/// Everything the stat dialog renders for one character.
/// </summary>
/// <param name="Kind">Source identity for UI badges and diagnostics.</param>
/// <param name="Title">Main window/card title.</param>
/// <param name="Subtitle">Small contextual text shown under the title.</param>
/// <param name="SourceText">Status-bar text describing how trustworthy the data is.</param>
/// <param name="UpdatedPrefix">Prefix for the "Updated" button label.</param>
/// <param name="DataUtc">Timestamp of the data being displayed.</param>
/// <param name="Fields">Numeric fields rendered in the grid.</param>
/// <param name="Counters">Lifetime counter rows rendered beneath the grid.</param>
/// <param name="ExpProgress">Optional experience progress.</param>
/// <param name="Notes">Diagnostic notes rendered below counters.</param>
public sealed record StatView(
    StatSourceKind Kind,
    string Title,
    string Subtitle,
    string SourceText,
    string UpdatedPrefix,
    DateTime? DataUtc,
    IReadOnlyList<StatField> Fields,
    IReadOnlyList<StatCounterRow> Counters,
    double? ExpProgress,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Experience progress, or zero when none is known.
    /// </summary>
    public double ExpProgressValue => ExpProgress ?? 0;
}

/// <summary>
/// Inputs from which a stat view is built.
/// </summary>
public sealed record StatInputs(
    string ProfileName,
    string ProfileCharacter,
    string ProfileServer,
    SessionStatus? Status,
    bool Reachable,
    bool InGameVerified,
    bool Stale,
    Data.CharacterSummaryRecord? Stored,
    string? StoredProblem)
{
    /// <summary>
    /// Disconnect counter taken from the session status when the record is created.
    /// </summary>
    public int? ReportedDisconnects { get; init; } = Status?.Disconnects;
}
