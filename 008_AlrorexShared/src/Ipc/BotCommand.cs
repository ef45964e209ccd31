using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Represents a bot command message sent from app to supervisor.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="ProfileId">Target profile identifier.</param>
/// <param name="Action">Bot operation to execute.</param>
/// <param name="Settings">Canonical bot settings payload.</param>
[method: JsonConstructor]
public sealed record BotCommand(Guid CommandId, Guid ProfileId, BotAction Action, BotSettings Settings)
    : CommandMessage(CommandId);
