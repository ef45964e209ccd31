namespace TallaRa.ViewModels;

/// <summary>
/// The complete "is this row worth trusting, and how old is it" presentation of one storage
/// figure, built as one value in one place.
/// </summary>
public sealed record StorageView(string Status, string Detail, string Table, bool StatusWarn, bool TableCurrent, string Tooltip, string RefreshTooltip);
