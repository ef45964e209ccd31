namespace TallaRa.Data;

/// <summary>A machine the manager stores, this one or a paired remote agent.</summary>
/// <param name="Id">Stable across restarts; statuses route by it.</param>
/// <param name="AgentId">Null for the local machine, which has no agent.</param>
/// <param name="SecretProtected">
/// DPAPI-protected bytes from the pairing code; the protector abstraction allows a
/// test or a future portable deployment to substitute.
/// </param>
public sealed record ComputerRecord
{
    /// <summary>
    /// A record built without an Id gets a fresh one, so a stored machine must keep its saved Id
    /// for routing to stay the same.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Remote unless set, so the local machine must say so explicitly.
    /// </summary>
    public ComputerKind Kind { get; init; } = ComputerKind.Remote;
    public string? AgentId { get; init; }
    public byte[]? SecretProtected { get; init; }
    public DateTime? PairedUtc { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public string? AgentVersion { get; init; }
}
