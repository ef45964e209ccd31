/*
 * Exception for a failed proxy step that records the failure stage, an optional reply byte, and
 * whether it timed out.
 */
using System;

namespace Alrorex.Engine.Net;

public sealed class ProxyException : Exception
{
    public ProxyException(ProxyFailureStage stage, string message, byte? replyCode = null,
        Exception? inner = null, bool timedOut = false) : base(message, inner)
    {
        Stage = stage;
        ReplyCode = replyCode;
        TimedOut = timedOut;
    }

    public ProxyFailureStage Stage { get; }
    public byte? ReplyCode { get; }
    public bool TimedOut { get; }
}
