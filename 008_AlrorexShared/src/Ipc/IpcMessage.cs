using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Borular ve uzak bağlantı üzerinden giden her mesajın tabanı. Alıcı <see cref="IpcMessage"/> okur ve somut
/// türe göre ayırır; bunun için her mesaj türü burada "$type" ayırıcısıyla kayıtlıdır. Yeni bir mesaj türü
/// buraya eklenmezse gönderilemez.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(HelloAckMessage), nameof(HelloAckMessage))]
[JsonDerivedType(typeof(CommandResultMessage), nameof(CommandResultMessage))]
[JsonDerivedType(typeof(StartSessionCommand), nameof(StartSessionCommand))]
[JsonDerivedType(typeof(StopSessionCommand), nameof(StopSessionCommand))]
[JsonDerivedType(typeof(RestartSessionCommand), nameof(RestartSessionCommand))]
[JsonDerivedType(typeof(StopAllCommand), nameof(StopAllCommand))]
[JsonDerivedType(typeof(KillClientCommand), nameof(KillClientCommand))]
[JsonDerivedType(typeof(BotCommand), nameof(BotCommand))]
[JsonDerivedType(typeof(GameCommand), nameof(GameCommand))]
[JsonDerivedType(typeof(CharacterChoiceCommand), nameof(CharacterChoiceCommand))]
[JsonDerivedType(typeof(SessionSnapshotMessage), nameof(SessionSnapshotMessage))]
[JsonDerivedType(typeof(SessionStatusMessage), nameof(SessionStatusMessage))]
[JsonDerivedType(typeof(LogBatchMessage), nameof(LogBatchMessage))]
[JsonDerivedType(typeof(AgentStatsMessage), nameof(AgentStatsMessage))]
[JsonDerivedType(typeof(PingMessage), nameof(PingMessage))]
[JsonDerivedType(typeof(PongMessage), nameof(PongMessage))]
[JsonDerivedType(typeof(PairRequestMessage), nameof(PairRequestMessage))]
[JsonDerivedType(typeof(PairResultMessage), nameof(PairResultMessage))]
[JsonDerivedType(typeof(AuthHelloMessage), nameof(AuthHelloMessage))]
[JsonDerivedType(typeof(AuthChallengeMessage), nameof(AuthChallengeMessage))]
[JsonDerivedType(typeof(AuthResponseMessage), nameof(AuthResponseMessage))]
[JsonDerivedType(typeof(AuthResultMessage), nameof(AuthResultMessage))]
[JsonDerivedType(typeof(AgentAttachMessage), nameof(AgentAttachMessage))]
[JsonDerivedType(typeof(WorkerHelloMessage), nameof(WorkerHelloMessage))]
[JsonDerivedType(typeof(WorkerStartMessage), nameof(WorkerStartMessage))]
[JsonDerivedType(typeof(WorkerStopMessage), nameof(WorkerStopMessage))]
[JsonDerivedType(typeof(WorkerBotMessage), nameof(WorkerBotMessage))]
[JsonDerivedType(typeof(WorkerCharacterChoiceMessage), nameof(WorkerCharacterChoiceMessage))]
[JsonDerivedType(typeof(WorkerGameMessage), nameof(WorkerGameMessage))]
[JsonDerivedType(typeof(WorldSnapshotMessage), nameof(WorldSnapshotMessage))]
[JsonDerivedType(typeof(PacketBatchMessage), nameof(PacketBatchMessage))]
public abstract record IpcMessage;

/// <summary>
/// Manager'dan Agent'a giden komutların tabanı. Aynı <see cref="CommandId"/> ile tekrarlanan komut bir kez
/// yürütülür; yanıtı <see cref="CommandResultMessage"/> olur.
/// </summary>
public abstract record CommandMessage(Guid CommandId) : IpcMessage
{
    /// <summary>Komutun nereden geldiği (ör. "Manager › Başlat").</summary>
    public string? Origin { get; init; }
    public DateTime? RequestedUtc { get; init; }
}

/// <summary>
/// Bir komutun kabul sonucu. Kabul yalnız iletildi demektir; asıl sonuç Worker'ın eylem kaydında ve durumda gelir.
/// </summary>
public sealed record CommandResultMessage(Guid CommandId, bool Accepted, string Message, bool Duplicate = false) : IpcMessage;

/// <summary>Agent'ın bağlanan Manager'a kendini tanıttığı yanıt.</summary>
public sealed record HelloAckMessage(
    int ProtocolVersion,
    string AgentId,
    string DisplayName,
    string AgentVersion,
    int MaxConcurrentLogins,
    Guid AgentInstance) : IpcMessage;

public sealed record StartSessionCommand(Guid CommandId, SessionProfile Profile) : CommandMessage(CommandId);

/// <summary>Oyundaki bir oturuma elle eylem; Agent <see cref="WorkerGameMessage"/> olarak iletir.</summary>
public sealed record GameCommand(Guid CommandId, Guid ProfileId, GameAction Action, GameActionArgs Args) : CommandMessage(CommandId);

/// <summary>Worker'ın yürüttüğü elle oyun eylemleri.</summary>
public enum GameAction
{
    Walk,
    UseItem,
    Select,
    Attack,
    Cast,
    Pickup,
    ToggleSit,
    RespondInvite,
    CancelAction,
    InviteParty,
    LeaveParty,
    KickParty,
    StorageDeposit,
    StorageWithdraw,
    Chat,
    LevelMastery,
    LearnSkill,
    IncreaseStat,
    SummonPet,
    UnsummonPet,
    ResetStats,
    ClearNotifications,
    ClearAttackLog,
    RefreshInventory,
    Capture,
    InjectPacket,
    PartyMatching,
    TaxiWrite,
    Trade,
    Stall,
    Teleport
}

/// <summary>Bir <see cref="GameAction"/>'ın bağımsız değişkenleri; her eylem yalnız kendi alanlarını okur.</summary>
public sealed record GameActionArgs
{
    public Guid? CommandId { get; init; }
    public string? Origin { get; init; }
    public float? X { get; init; }
    public float? Y { get; init; }
    public byte? Slot { get; init; }
    public uint? TargetId { get; init; }
    public uint? SkillId { get; init; }
    public bool? Accept { get; init; }
    public int? Amount { get; init; }
    public byte? PartyType { get; init; }
    public byte? ChatType { get; init; }
    public string? Receiver { get; init; }
    public string? Text { get; init; }
    public byte? ExpectedLevel { get; init; }
    /// <summary>Yuvada beklenen eşya; yuva değişmişse eylem gönderilmez.</summary>
    public uint? ExpectedItemId { get; init; }
    public ushort? Opcode { get; init; }
    public string? Data { get; init; }
    public bool? Encrypted { get; init; }
    public TaxiEditCommand? Taxi { get; init; }
    public PartyMatchingCommand? Matching { get; init; }
    public TradeCommand? Trade { get; init; }
    public StallCommand? Stall { get; init; }
    public TeleportCommand? Teleport { get; init; }
}
