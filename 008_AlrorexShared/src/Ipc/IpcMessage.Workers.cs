/*
 * Defines sealed records, all deriving from IpcMessage, that carry a session profile, stop
 * reasons, bot or game actions with settings or arguments, a character name tied to a request
 * Guid, and a world snapshot tagged with a profile Guid.
 */
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Licensing;

namespace Alrorex.Shared.Ipc;

public sealed record WorkerStartMessage(
    SessionProfile Profile)
    : IpcMessage
{
    /// <summary>
    /// This is not a positional parameter, so callers set it in an initializer; if they don't, it
    /// keeps its type's default value.
    /// </summary>
    public DeviceAuthorization DeviceAuthorization { get; init; }
}

public sealed record WorkerStopMessage(
    string Reason)
    : IpcMessage
{
    public Guid? CommandId { get; init; }
    public string Origin { get; init; }
}

public sealed record WorkerBotMessage(
    BotAction Action,
    BotSettings Settings)
    : IpcMessage
{
    public Guid? CommandId { get; init; }
    public string Origin { get; init; }
    public DateTime? RequestedUtc { get; init; }
}

public sealed record WorkerCharacterChoiceMessage(
    Guid RequestId,
    string CharacterName)
    : IpcMessage;

public sealed record WorkerGameMessage(
    GameAction Action,
    GameActionArgs Args)
    : IpcMessage;

public sealed record WorldSnapshotMessage(
    Guid ProfileId,
    WorldSnapshot Snapshot)
    : IpcMessage;
