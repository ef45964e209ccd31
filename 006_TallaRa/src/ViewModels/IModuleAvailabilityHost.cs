namespace TallaRa.ViewModels;

/// <summary>What the settings window shows of the selected profile, for the account panel's command strip:
/// which tabs are available for that profile.</summary>
public interface IModuleAvailabilityHost
{
    /// <summary>Whether <paramref name="tab"/> of <paramref name="section"/> is available for the selected
    /// profile; null when this host has no selection to judge by.</summary>
    System.Nullable<bool> IsTabVisible(string section, string tab);

    /// <summary>Raised when the availability answer above changes.</summary>
    event System.EventHandler AvailabilityChanged;
}
