using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>
/// The session's only path to the outside world.
/// </summary>
public interface ISessionSink
{
    void OnState(SessionState state, string detail);
    void OnLog(LogLevel level, string message);
    void OnError(SessionError error);

    /// <summary>The full snapshot.</summary>
    void OnCharacter(CharacterSnapshot character);

    void OnLiveness(DateTime lastServerDataUtc, DateTime? inGameSinceUtc);
    void OnSessionStarted(int sessionNumber, int retryCount);
    void OnXigncodeChallenge();

    /// <summary>Stage durations for the current attempt.</summary>
    void OnTimings(IReadOnlyList<StageTiming> timings);

    /// <summary>The server list.</summary>
    void OnServers(IReadOnlyList<ServerEntry> servers);

    /// <summary>Queue position text or <c>null</c> when out of the queue.</summary>
    void OnQueue(string? queueInfo);

    /// <summary>The close summary of an attempt.</summary>
    void OnSummary(LogLevel level, string message);

    /// <summary>
    /// The character list, with the request it answers and the wanted character name, if any.
    /// </summary>
    void OnCharacterChoices(Guid? requestId, string? wanted, IReadOnlyList<CharacterInfo> choices);

    /// <summary>
    /// The account code from the gateway's login result, or <c>null</c> when none was carried.
    /// Defaults to a no-op.
    /// </summary>
    void OnAccountKey(string? accountKey)
    {
    }

    /// <summary>
    /// The most recent stop request, or <c>null</c> when none has arrived. Defaults to <c>null</c>.
    /// </summary>
    StopRequest? LastStopRequest => null;

    /// <summary>
    /// Details of a closed connection. Defaults to a no-op.
    /// </summary>
    void OnConnectionClosed(ConnectionCloseInfo info)
    {
    }
}

/// <summary>
/// Why the most recent stop was asked for.
/// </summary>
public sealed record StopRequest(CommandSource Source, string Reason, DateTime Utc);

/// <summary>
/// Why a session ended.
/// </summary>
public sealed record SessionOutcome(OutcomeKind Kind, SessionError Error, DateTime? InGameSinceUtc, DateTime EndedUtc)
{
    /// <summary>In-game duration, or zero when the session never reached the game.</summary>
    public TimeSpan InGameDuration => InGameSinceUtc is { } since ? EndedUtc - since : TimeSpan.Zero;
}
