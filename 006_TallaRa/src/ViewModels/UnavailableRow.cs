namespace TallaRa.ViewModels;

/// <summary>
/// A settings row that is shown but not available, together with the reason.
/// </summary>
public sealed record UnavailableRow(string Label, string Reason);
