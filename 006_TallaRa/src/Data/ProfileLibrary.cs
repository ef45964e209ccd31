using Alrorex.Shared;

namespace TallaRa.Data;

/// <summary>Outcome of removing a proxy library entry. When Deleted is false,
/// AssignedProfiles lists the profiles still holding it and Message says why.</summary>
public sealed record ProxyDeleteResult(
    bool Deleted,
    IReadOnlyList<string> AssignedProfiles,
    string Message);

/// <summary>Outcome of assigning a proxy to a profile. Profile is null on error.</summary>
public sealed record ProxyAssignResult(
    ProfileRecord? Profile,
    string? Error,
    ProxyLibraryEntry? Entry = null)
{
    /// <summary>Convenience factory for failures.</summary>
    internal static ProxyAssignResult Fail(string error) => new(null, error);
    /// <summary>
    /// A result that carries both a profile and an error still counts as failed.
    /// </summary>
    public bool Ok => Profile is not null && Error is null;
}

/// <summary>Proxy library entry paired with its link classification.</summary>
public sealed record ProxyLink(
    ProxyLinkKind Kind,
    ProxyLibraryEntry Entry);

/// <summary>One row parsed from bulk-import text, paired with the profile the
/// user wants it bound to (null = don't bind to a profile).</summary>
public sealed record ProxyImportItem(ProxySettings Proxy, Guid? ProfileId)
{
    /// <summary>
    /// Rows with no profile show "-".
    /// </summary>
    public override string ToString() => $"{Proxy.Display} → {ProfileId?.ToString() ?? "-"}";
}

/// <summary>Outcome of one row in a bulk-import batch.</summary>
public sealed record ProxyImportOutcome(
    ProxyImportItem Item,
    ProxyLibraryEntry? Entry,
    bool Created,
    ProxyAssignResult? Assignment,
    string? Error)
{
    /// <summary>
    /// A row with no requested profile succeeds on its entry alone. When a profile was requested, a
    /// missing or failed Assignment fails the row.
    /// </summary>
    public bool Ok => Error is null && Entry is not null && (!Item.ProfileId.HasValue || Assignment?.Ok == true);
}
