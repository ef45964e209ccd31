namespace Alrorex.Shared.Game;

/// <summary>
/// Local follows ToLocalTime, so an Unspecified Utc counts as UTC.
/// </summary>
public sealed record NotificationView(
    DateTime Utc,
    string? Kind,
    string? Text,
    string? Character)
{
    /// <summary>The timestamp in the viewer's local time zone.</summary>
    public DateTime Local => Utc.ToLocalTime();
}
