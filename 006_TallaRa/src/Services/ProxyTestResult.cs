/*
 * Carries the outcome of one proxy test. The success flag, error category, message and recorded
 * steps must be set at construction. Timings, targets, handshake details and display text are
 * optional and fall back to zero, null or empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TallaRa.Services;

/// <summary>
/// 프록시 테스트 진단 결과.
/// </summary>
public sealed record ProxyTestResult
{
    public required bool Success { get; init; }
    public required ProxyTestErrorKind ErrorKind { get; init; }
    /// <summary>
    /// Nullable, so a result can be built without naming any failed stage.
    /// </summary>
    public ProxyTestStage? FailedStage { get; init; }
    public required string Message { get; init; }
    public required IReadOnlyList<ProxyTestStep> Steps { get; init; }
    public long ConnectionMs { get; init; }
    public long OverallMs { get; init; }
    public string Target { get; init; }
    public string GatewaySource { get; init; } = string.Empty;
    public IReadOnlyList<string> TriedTargets { get; init; } = Array.Empty<string>();
    public int HandshakePayloadBytes { get; init; }
    public byte? HandshakeFlags { get; init; }
    public DateTime StartedUtc { get; init; }
    public string ProxyDisplay { get; init; } = string.Empty;

    /// <summary>
    /// Computed on every read through ProxyTester.ErrorKindText, so it always matches the current
    /// ErrorKind.
    /// </summary>
    public string ErrorKindText => ProxyTester.ErrorKindText(ErrorKind);
}
