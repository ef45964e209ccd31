namespace Alrorex.Shared.Game;

/// <summary>
/// 펫 이벤트(장착·해제·먹이·굶주림·사망·IFF) — 레이더 옆 패널에 표시.
/// </summary>
public sealed record PetEventView(DateTime Utc, uint UniqueId, string PetName, string PetKind, string Kind, string Text)
{
    /// <summary>
    /// Converts using the host's time zone; an Unspecified Kind counts as UTC.
    /// </summary>
    public string TimeText => Utc.ToLocalTime().ToString("HH:mm:ss");
}
