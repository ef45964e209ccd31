namespace TallaRa.ViewModels;

/// <summary>
/// Unchanged is 0, the default result.
/// </summary>
internal enum ListSync { Unchanged, InPlace, Rebuilt }
