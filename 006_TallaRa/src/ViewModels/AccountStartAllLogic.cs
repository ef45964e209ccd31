namespace TallaRa.ViewModels;

/// <summary>Pure "Tümünü başlat" rules: only eligible rows act — active rows are left alone, excluded
/// profiles are skipped. Extracted so they are testable without the WPF dispatcher.</summary>
public static class AccountStartAllLogic
{
    /// <summary>
    /// ToList fixes the selection, so rows changing state afterwards do not alter it. Every
    /// inactive row is counted either here or in Excluded.
    /// </summary>
    public static IReadOnlyList<AccountRowViewModel> Eligible(IEnumerable<AccountRowViewModel> rows) =>
        rows.Where(r => !r.IsActive && !r.Profile.ExcludeFromStartAll).ToList();

    /// <summary>How many inactive profiles are skipped because they are excluded.</summary>
    public static int Excluded(IEnumerable<AccountRowViewModel> rows) =>
        rows.Count(r => !r.IsActive && r.Profile.ExcludeFromStartAll);
}
