/*
 * Immutable gateway login outcome; queue, server message and attempt fields stay null unless the
 * caller supplies them.
 */
using System.Net.Sockets;
using Alrorex.Protocol;

namespace Alrorex.Engine.Login;

public sealed record GatewayLoginResult(
    bool Success,
    uint Token,
    string AgentHost,
    ushort AgentPort,
    byte ErrorCode,
    ushort? QueueCount = null,
    int? QueueAverageWaitMs = null,
    string? ServerMessage = null,
    uint? FailedAttempts = null,
    uint? AttemptLimit = null);
