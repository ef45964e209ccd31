/*
 * Holds the tunable limits for a proxy test: separate timeouts for connecting, the gateway and
 * DNS, a cap on gateway candidates, and a replaceable name resolver.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TallaRa.Services;

public sealed record ProxyTestOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan GatewayTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan DnsTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public int MaxGatewayCandidates { get; init; } = 3;
    /// <summary>
    /// No default is assigned, so this stays null unless an object initializer supplies a resolver.
    /// </summary>
    public Func<string, CancellationToken, Task<IPAddress[]>> Resolve { get; init; }
}
