/*
 * Declares immutable positional records, compared by value, that carry login queue, authentication
 * and lobby character data.
 */
using System.Collections.Generic;

namespace Alrorex.Engine.Login;

/// <summary>
/// The positional order puts End before Begin, so any positional construction or deconstruction
/// must supply End first.
/// </summary>
public sealed record QueueUpdate(ushort End, int AverageWaitMs, ushort Begin);

public sealed record AgentAuthResult(bool Success, byte ErrorCode);

public sealed record LobbyCharacter(uint ModelId, string Name, byte Scale, byte Level, bool PendingDeletion);

public sealed record CharacterListResult(byte Action, byte Result, IReadOnlyList<LobbyCharacter> Characters);

public sealed record CharacterDataHeader(uint ServerTime, uint ModelId, byte Scale, byte Level, byte MaxLevel);
