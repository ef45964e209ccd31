/*
 * Immutable patch-check outcome; server version and download address may be null.
 */
using System.Net.Sockets;
using Alrorex.Protocol;

namespace Alrorex.Engine.Login;

public sealed record PatchResult(
    bool Ok,
    byte ErrorCode,
    int? ServerVersion,
    string? DownloadHost,
    ushort? DownloadPort);
