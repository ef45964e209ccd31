using TallaRa.Data;
using TallaRa.Services;

namespace TallaRa.ViewModels;

/// <summary>What a per-account editor needs from the app beyond its own profile row: the database, the hub,
/// and the grid refresh. Grouping the account-scoped services keeps editors testable without the whole panel host.</summary>
public sealed record AccountPanelServices(ManagerDatabase Db, ManagerHub Hub)
{
    /// <summary>
    /// This is optional and may be null, so invoke it with a null check.
    /// </summary>
    public Action? ProfilesChanged { get; init; }
}
