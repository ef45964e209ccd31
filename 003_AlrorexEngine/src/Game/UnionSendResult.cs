namespace Alrorex.Engine.Game;

/// <summary>
/// Bir birlik isteği gönderiminin durumlu sonucu.
/// </summary>
public sealed record UnionSendResult(UnionRequestState State, string Message, int? Code = null)
{
    /// <summary>
    /// Always NotSent, and Code stays null.
    /// </summary>
    public static UnionSendResult Closed(string why) => new(UnionRequestState.NotSent, why);
}
