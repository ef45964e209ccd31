using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Requests stop-all operation across all supervised sessions.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
[method: JsonConstructor]
public sealed record StopAllCommand(Guid CommandId)
    : CommandMessage(CommandId);
