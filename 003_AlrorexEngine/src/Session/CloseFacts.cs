/*
 * Two immutable records: the observed circumstances of a closed connection, and a classification
 * of that close into kind, initiator and descriptive text.
 */
using Alrorex.Protocol;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

public sealed record CloseFacts(
    Exception? Error,
    bool StopRequested,
    bool ViaProxy,
    StopRequest? Stop,
    bool InGame,
    bool KeepAliveFailed,
    ReceiveEnd TransportEnd);

/// <summary>
/// SocketError may be null, unlike Summary and Detail.
/// </summary>
public sealed record CloseClassification(
    ConnectionCloseKind Kind,
    ConnectionCloseInitiator Initiator,
    string? SocketError,
    string Summary,
    string Detail);
