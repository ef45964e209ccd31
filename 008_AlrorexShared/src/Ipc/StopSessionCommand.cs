using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Requests stop of one running session.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="ProfileId">Profile identifier for session selection.</param>
[method: JsonConstructor]
public sealed record StopSessionCommand(Guid CommandId, Guid ProfileId)
    : CommandMessage(CommandId);
