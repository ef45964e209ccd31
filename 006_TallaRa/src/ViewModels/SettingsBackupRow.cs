/*
 * Describes a saved settings backup, labelled by its local save time.
 */
namespace TallaRa.ViewModels;

public sealed record SettingsBackupRow(long Id, DateTime SavedUtc)
{
    public string Text => $"{SavedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss} tarihli ayar";
}
