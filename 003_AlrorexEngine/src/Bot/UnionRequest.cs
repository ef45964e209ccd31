using Alrorex.Engine.Game;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>Yollanan tek birlik talebinin kaydı.</summary>
public sealed record UnionRequestRecord(long Id, DateTime Utc, UnionPartyOp Op, string Target, UnionRequestState State, string Message);

/// <summary>Planın yaptığı tek iletim; bekleyen yanıt varsa onun anlattığı da gelir.</summary>
public sealed record UnionStep(bool Sent, string? Closed, string? Waiting, UnionRequestRecord? Record) {
    /// <summary>
    /// Shared instance for a pass where nothing was sent and no reply is pending.
    /// </summary>
    public static readonly UnionStep Idle = new(false, null, null, null);
}

/// <summary>Gelen birlik davetinin kararı.</summary>
public sealed record UnionInviteDecision(UnionInviteAnswer Answer, string? Entry, string Reason);
