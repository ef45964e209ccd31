using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>Bir eylemin sunucu yanıtıyla ilişkisi; metinleri <see cref="ActionTraceText"/> verir.</summary>
public enum ActionCorrelation
{
    /// <summary>İlişkilendirme bu kayda uygulanmaz (ör. başkasının eylemi).</summary>
    None,
    Accepted,
    Rejected,
    NoResponse,
    NotSent,
    Unmatched
}

public enum AttackLogKind
{
    MyAction,
    Received,
    OtherPlayer,
    Death,
    Decision
}

public enum BuffDurationKind
{
    Unknown,
    Exact,
    Reconstructed,
    AtLeast
}

public enum BuffRemainingKind
{
    Unknown,
    Exact,
    AtMost,
    AtLeast,
    Overdue
}

/// <summary>Bir scroll kullanımının bilinen sonucu.</summary>
public enum ScrollUseState
{
    RequestAttempted,
    ResponseObserved,
    Confirmed,
    Rejected,
    Ambiguous,
    Failed
}

/// <summary>Dayanıklılık azamisinin nereden bilindiği; None sunucunun verdiği değerdir.</summary>
public enum DurabilitySource
{
    None,
    Unknown,
    Estimate,
    Session,
    RepairRaised,
    RepairUnchanged
}

public enum EvidenceStatus
{
    Supported,
    SourceOnly,
    ClientData,
    NoEvidence,
    NotImplemented,
    ServerUnsupported
}

public enum GuildMembership
{
    NoGuild,
    Own,
    OwnSnapshotUnavailable
}

public enum PacketFilterMode
{
    Show,
    Hide
}

public enum PartyOutgoingInviteState
{
    Pending,
    Joined,
    AcceptedNoData,
    Refused,
    TimedOut,
    Expired
}

public enum StallEvidenceLevel
{
    None,
    SourceOnly,
    Verified
}

/// <summary>Tezgâh istekleri; Create/Destroy dışındakiler ortak güncelleme isteğidir (bkz. <see cref="StallEvidence"/>).</summary>
public enum StallRequestKind
{
    Create,
    Destroy,
    UpdateItem,
    AddItem,
    RemoveItem,
    SetOpen,
    Rename,
    OpenDescription
}

public enum StallState
{
    Closed,
    Opening,
    Open,
    Closing,
    Failed
}

public enum TradeState
{
    None,
    RequestSent,
    WindowOpen,
    OneLocked,
    BothLocked,
    Completed,
    Cancelled,
    Failed
}

public enum UnionMembershipState
{
    Unknown,
    NoUnion,
    /// <summary>Birlik partisinin lideri bizim partimiz.</summary>
    InUnion,
    /// <summary>Birlik partisindeyiz; lider başka bir parti.</summary>
    UnionMember
}

public enum UnionPartyOp
{
    ReadGroups,
    InviteReceived,
    Accept,
    Refuse,
    Invite,
    InviteResult,
    SetType,
    Disperse,
    Leave
}

/// <summary>Görünen varlığın türü; <see cref="EntityView.Kind"/> bu adı taşır.</summary>
public enum EntityKind
{
    Player,
    Monster,
    Npc,
    Cos,
    Structure,
    Item,
    Portal,
    SpellArea
}

/// <summary>Tezgâh kanıt tablosunun bir satırı.</summary>
public sealed record StallEvidenceRow(
    string Name,
    string Direction,
    string Layout,
    string Source,
    string Samples,
    StallEvidenceLevel Level,
    bool IsRequest,
    bool Verified);

/// <summary>Takas penceresinin sunucu protokolünden bir satır.</summary>
public sealed record TradeProtocolRow(
    string Opcode,
    string Direction,
    string Layout,
    string Source,
    string Alrorex,
    string Use);

/// <summary>Bir takas isteğinin kanıt kaydı; istek düğmesi yalnız <see cref="Sendable"/> iken açılır.</summary>
public sealed record TradeRequestEvidence(
    TradeCommandKind Kind,
    string Operation,
    string Known,
    string OasisBotSource,
    string Candidate,
    bool AlrorexVerified,
    bool ProductionBuilder,
    string Missing)
{
    /// <summary>Hem ALROREX doğrulaması hem üretim kurucusu gerekir.</summary>
    public bool Sendable => AlrorexVerified && ProductionBuilder;

    /// <summary>Kapalıysa engel açıklaması, açıksa null.</summary>
    public string? ClosedReason => Sendable ? null : TradeEvidence.MissingEvidence(Kind);
}

/// <summary>Işınlanma isteklerinin kapısı: her istek türü ayrı açılır.</summary>
public sealed record TeleportGate(bool RecallSendable, bool TeleportSendable)
{
    public bool IsOpen(TeleportCommandKind kind) => kind switch
    {
        TeleportCommandKind.Teleport => TeleportSendable,
        TeleportCommandKind.DesignateRecall => RecallSendable,
        _ => false,
    };
}
