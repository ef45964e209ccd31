namespace TallaRa.Services;

using TallaRa.Data;
using Alrorex.Shared.Ipc;

/// <summary>Bir bilgisayarın çalışma anındaki durumu (bağlantı, ajan istatistikleri).</summary>
public sealed class ComputerState
{
    /// <summary>
    /// ComputerId and Kind are fixed at creation, while Name may change afterwards.
    /// </summary>
    public required Guid ComputerId { get; init; }
    public required string Name { get; set; }
    public required ComputerKind Kind { get; init; }

    public bool Connected { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public string Transport { get; set; } = "-";

    public string? AgentVersion { get; set; }
    public string? AgentId { get; set; }

    /// <summary>Bu bilgisayarı kaydeden ajan örneği (<c>AgentId</c>'ye ek olarak).</summary>
    public Guid? AgentInstance { get; set; }
    // Bu ajanın aynı anda açabileceği en fazla oturum sayısı.
    public int MaxConcurrentLogins { get; set; }
    public AgentStatsMessage? Stats { get; set; }

    /// <summary>Geçerli bağlantı; bağlantı yoksa null.</summary>
    internal FramedJsonChannel? Channel { get; set; }
    /// <summary>
    /// Because this is a field, it can be passed by reference, for example to Interlocked methods.
    /// </summary>
    public long LastLogSequence;
}
