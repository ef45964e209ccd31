using Alrorex.Protocol;

namespace Alrorex.Engine.Game;

/// <summary>Bir yanıtın isteğe göre anlamı: kabul, ret ya da yalnız alındı onayı.</summary>
internal enum ReplyKind
{
    Accept,
    Reject,
    Ack,
}

/// <summary>Bekleyen bir eylemin nasıl sonuçlandığı.</summary>
internal enum ResolutionKind
{
    /// <summary>Oyun oturumu kapalıydı; istek gönderilmedi.</summary>
    NotSent,
    /// <summary>Yanıt gelmeden oyun oturumu kapandı.</summary>
    Closed,
    TimedOut,
    /// <summary>Bir yanıt bu isteği karşıladı (<see cref="Resolution.Reply"/>).</summary>
    Reply,
}

/// <summary>The verdict one <see cref="ReplyRule"/> gives a candidate packet. <see cref="Specificity"/>: the selective key beats a generic
/// accept when several rules hit one packet. <see cref="Certain"/> is false for a match read out of a different packet than the sent
/// action's own. <see cref="ServerActionId"/> optionally carries the id the server assigned to the accepted action.</summary>
internal readonly record struct ReplyMatch(ReplyKind Kind, int Specificity, bool Certain = true, int? ErrorCode = null, string? Why = null, uint? ServerActionId = null)
{
    public static ReplyMatch Accepted(int specificity, bool certain = true, string? why = null, uint? serverActionId = null) => new(ReplyKind.Accept, specificity, certain, Why: why, ServerActionId: serverActionId);

    /// <summary>
    /// A rejection is always recorded as certain and carries no server action id. Only acceptances
    /// can be marked uncertain.
    /// </summary>
    public static ReplyMatch Rejected(int specificity, int? code = null) => new(ReplyKind.Reject, specificity, ErrorCode: code);

    /// <summary>
    /// An acknowledgement has a fixed specificity of 1 and carries no error code or reason.
    /// </summary>
    public static ReplyMatch Acked() => new(ReplyKind.Ack, 1);
}

/// <summary>How one action's reply is recognised. <see cref="Match"/> inspects a server packet and says whether it is this action's
/// answer; <see cref="AckSlot"/> lets a generic acknowledgement count as an acceptance for an action with no decodable body reply of
/// its own.</summary>
internal sealed class ReplyRule
{
    /// <summary>
    /// AckSlot defaults to false, so a generic acknowledgement does not count for this rule unless
    /// it is enabled.
    /// </summary>
    public ReplyRule(ushort opcode, Func<Packet, ReplyMatch?> match, bool ackSlot = false)
    {
        Opcode = opcode;
        Match = match;
        AckSlot = ackSlot;
    }

    public ushort Opcode { get; }

    public Func<Packet, ReplyMatch?> Match { get; }

    public bool AckSlot { get; }
}

/// <summary>
/// The final verdict for one in-flight action, stamped with the measured time and, for reply verdicts, <em>which</em> reply matched:
/// the packet, its opcode and the acknowledgement that was seen. <paramref name="Ambiguity"/>, when set, means this verdict could have
/// answered more than one open request.
/// </summary>
internal sealed record Resolution(
    ResolutionKind Kind,
    long LedgerId,
    int Ms,
    ReplyMatch? Reply = null,
    Packet? Packet = null,
    ushort? ResponseOpcode = null,
    ReplyMatch? Ack = null,
    ushort? AckOpcode = null,
    string? Ambiguity = null,
    bool AmbiguousFinal = false)
{
    /// <summary>
    /// Both checks are needed: a resolution of another kind, or one whose Reply is null or an
    /// acknowledgement, counts as neither accepted nor rejected.
    /// </summary>
    public bool Accepted => Kind == ResolutionKind.Reply && Reply?.Kind == ReplyKind.Accept;

    public bool Rejected => Kind == ResolutionKind.Reply && Reply?.Kind == ReplyKind.Reject;
}
