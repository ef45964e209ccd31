namespace TallaRa.Services;

/// <summary>The manager side of the worker's settings window probe.</summary>
public interface IBotWindowSettingsProbe
{
    /// <summary>The state of the profile's settings window, compared against the saved settings JSON.</summary>
    BotWindowSettingsState StateOf(Guid profileId, string savedJson);

    /// <summary>Clicks the window's reload button; false when that did not succeed.</summary>
    bool Reload(Guid profileId);

    /// <summary>Brings the profile's settings window into view; false when that did not succeed.</summary>
    bool Show(Guid profileId);
}
