using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Requests restart of one session using the enclosed profile as the single source of truth.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="Profile">Full profile for restart decisions and launch settings.</param>
[method: JsonConstructor]
public sealed record RestartSessionCommand(Guid CommandId, SessionProfile Profile)
    : CommandMessage(CommandId);
