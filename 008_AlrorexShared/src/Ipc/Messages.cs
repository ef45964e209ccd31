using System;

namespace Alrorex.Shared.Ipc;

/// <summary>Result of a <see cref="PairRequestMessage"/> on the agent management pipe.</summary>
public sealed record PairResultMessage(
    bool Ok,
    string Message,
    string AgentSecret,
    string ManagerId,
    string ManagerProof) : IpcMessage;

/// <summary>
/// Auth handshake, agent side: identifies itself and asks for a challenge. First message on the connection.
/// </summary>
public sealed record AuthHelloMessage(
    string AgentId,
    string MachineName,
    string AgentVersion) : IpcMessage;

/// <summary>Auth handshake, manager side: a fresh random challenge the agent must prove it holds the secret for.</summary>
public sealed record AuthChallengeMessage(string Nonce) : IpcMessage;

/// <summary>Auth handshake, agent side: HMAC(secret, nonce) as lowercase hex.</summary>
public sealed record AuthResponseMessage(string Proof) : IpcMessage;

/// <summary>Auth handshake outcome.</summary>
public sealed record AuthResultMessage(bool Ok, string Message) : IpcMessage;

/// <summary>
/// Agent re-attaching after a disconnect: presents its token and the sequence number of the last
/// log entry it holds, so the manager knows the log position the agent reached. A manager also names
/// the agent instance that sequence came from.
/// </summary>
public sealed record AgentAttachMessage(string Token, long LastLogSequence, Guid? AgentInstance = null) : IpcMessage;

/// <summary>First message on a worker's pipe; the worker blocks on the reply before attaching to a console.</summary>
public sealed record WorkerHelloMessage(
    Guid SessionId,
    int Pid,
    DateTime ProcessStartUtc,
    bool LoginStarted,
    Guid? ProfileId) : IpcMessage;
