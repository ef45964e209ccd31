using System;
using System.Text.Json.Serialization;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Represents a keyboard character-choice response sent from app to worker.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="ProfileId">Target profile identifier.</param>
/// <param name="RequestId">Correlation identifier for the character choice request.</param>
/// <param name="CharacterName">Exact character button label to activate.</param>
[method: JsonConstructor]
public sealed record CharacterChoiceCommand(Guid CommandId, Guid ProfileId, Guid RequestId, string CharacterName)
    : CommandMessage(CommandId);
