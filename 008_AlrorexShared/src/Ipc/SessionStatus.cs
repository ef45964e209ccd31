using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Bir oturumun anlık durumu: Worker doldurur, Agent süreç ve kopma bilgisini ekleyip Manager'a iletir.
/// </summary>
public sealed record SessionStatus
{
    // --- kimlik ---
    public Guid ProfileId { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public string ComputerName { get; init; } = string.Empty;
    public string? ServerName { get; init; }
    public string? CharacterName { get; init; }
    public string? ProxyDisplay { get; init; }
    public string? ProfileRevision { get; init; }
    public bool IsSimulation { get; init; }

    // --- durum ---
    public SessionState State { get; init; }
    public string? StateDetail { get; init; }
    public DateTime UpdatedUtc { get; init; }
    public DateTime? AttemptStartedUtc { get; init; }
    public int SessionNumber { get; init; }
    public int RetryCount { get; init; }
    public string? QueueInfo { get; init; }

    // --- Worker süreci ---
    public bool WorkerRunning { get; init; }
    public int? WorkerPid { get; init; }

    // --- hatalar ---
    public string? LastError { get; init; }
    /// <summary>
    /// Holds the enum's zero value when no error code has been set.
    /// </summary>
    public ErrorCode LastErrorCode { get; init; }
    public ConnectionCloseInfo? LastClose { get; init; }
    public IReadOnlyList<StageTiming>? Timings { get; init; }

    // --- oyun ---
    public DateTime? LastServerDataUtc { get; init; }
    public DateTime? InGameSinceUtc { get; init; }
    public DateTime? LastLoginUtc { get; init; }
    public DateTime? LastActivityUtc { get; init; }
    public string? LastActivityText { get; init; }
    public bool XigncodeChallengeSeen { get; init; }
    public string? Evidence { get; init; }
    public byte? CharacterLevel { get; init; }
    /// <summary>
    /// Null is distinct from false here, so readers must handle three states.
    /// </summary>
    public bool? Alive { get; init; }
    public CharacterSummary? Summary { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, unlike Timings and CharacterChoices, which may
    /// be null.
    /// </summary>
    public IReadOnlyList<ServerEntry> Servers { get; init; } = [];
    public DateTime? ServersUtc { get; init; }

    // --- bot ---
    public bool BotRunning { get; init; }
    public DateTime? BotStartedUtc { get; init; }
    public string? BotState { get; init; }
    public EngineCapability EngineCapabilities { get; init; }
    public string? ActiveConfigProfile { get; init; }

    // --- karakter seçimi (Manager'dan beklenir) ---
    public Guid? CharacterChoiceId { get; init; }
    public string? WantedCharacter { get; init; }
    public IReadOnlyList<CharacterInfo>? CharacterChoices { get; init; }

    // --- Agent'ın damgaladığı ---
    public int Disconnects { get; init; }
    public DateTime? LastDisconnectUtc { get; init; }
}
