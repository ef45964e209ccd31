using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Requests force-kill of the target client process tree.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="ProfileId">Profile identifier used to identify target session.</param>
[method: JsonConstructor]
public sealed record KillClientCommand(Guid CommandId, Guid ProfileId)
    : CommandMessage(CommandId);
