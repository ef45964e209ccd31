namespace TallaRa.ViewModels;

/// <summary>
/// The presentation of the avatar storage status: its text, whether it is stale, and its tooltips.
/// </summary>
public sealed record AvatarView(string Status, bool Stale, string Tooltip, string RefreshTooltip);
