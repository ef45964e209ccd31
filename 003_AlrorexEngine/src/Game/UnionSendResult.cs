using Alrorex.Shared.Game;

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

/// <summary>Bir birlik-partisi isteğinin gönderim durumu.</summary>
public enum UnionRequestState
{
    NotSent,
    Pending,
    ServerAccepted,
    TransportFailure,
    ConnectionLost,
}

/// <summary>Birlik partisi istekleri için aktarıcı; kapalı sürümü hiçbir paket göndermez.</summary>
public interface IUnionPartyTransport
{
    /// <summary>İşlemin neden gönderilmediği.</summary>
    string ClosedReason(UnionPartyOp op);

    Task<UnionSendResult> SendAsync(UnionPartyOp op, string target, CancellationToken ct);
}
