using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// A profile offered as the source of an import, named for the picker text. Pure data: the
/// summary text reads only these properties.
/// </summary>
/// <param name="ProfileId">The source profile.</param>
/// <param name="Nick">Character nickname, empty when nothing in-game has verified one.</param>
/// <param name="Server">Setup server, empty when unspecified.</param>
/// <param name="ProfileName">The profile's own name.</param>
/// <param name="Group">Its group.</param>
/// <param name="Settings">Its settings, or null when they could not be decrypted.</param>
/// <param name="Error">Why <paramref name="Settings"/> is null, shown instead of the fields.</param>
public sealed record SettingsImportSource(
    Guid ProfileId, string Nick, string Server, string ProfileName, string Group,
    BotSettings? Settings, string Error)
{
    /// <summary>
    /// Usable follows Settings alone; Error is not checked, so a source with settings is usable
    /// even when Error is non-empty.
    /// </summary>
    public bool Usable => Settings is not null;
}
