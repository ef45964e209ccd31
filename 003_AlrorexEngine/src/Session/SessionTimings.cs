namespace Alrorex.Engine.Session;

/// <summary>
/// Per-attempt timeout plan.
/// </summary>
public sealed record SessionTimings
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Ordinary gateway/agent response frames.</summary>
    public TimeSpan ResponseTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The login reply. Wider than <see cref="ResponseTimeout"/>.</summary>
    public TimeSpan LoginResponseTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Agent socket timeouts; null means reuse the gateway-derived values.</summary>
    public TimeSpan? AgentConnectTimeout { get; init; }
    public TimeSpan? AgentHandshakeTimeout { get; init; }
    public TimeSpan? AgentResponseTimeout { get; init; }
    public TimeSpan AccountLockWait { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan QueueTimeout { get; init; } = TimeSpan.FromHours(2);
    public TimeSpan QueueRefreshInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan WorldEntryTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan LivenessInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan LogoutTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long to wait for the character list before leaving the wait.</summary>
    public TimeSpan CharacterChoiceTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a finished attempt stays reusable.
    /// </summary>
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromMinutes(2);
}
