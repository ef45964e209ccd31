using System.Text.Json;
using System.Text.Json.Serialization;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

/// <summary>
/// Machine-readable account of one supervised session — what happened, when, for how
/// long and how it ended, with every credential redacted. JSON by design: it is what
/// a long-horizon release gate reads instead of scraping logs.
/// </summary>
internal sealed record SessionReport(
    string Tool,
    DateTime StartedUtc,
    DateTime EndedUtc,
    int? RequestedMinutes,
    string ProfileName,
    string ComputerName,
    string? ServerName,
    string? CharacterName,
    /// <summary>Display string only: scheme://host:port + redacted userinfo. Never username/password.</summary>
    string Proxy,
    string Outcome,
    string? FinalError,
    /// <summary>In-world seconds from the engine times: OnTransition(InGame) → next transition or end of session.</summary>
    string InGameDuration,
    double InGameSeconds,
    DateTime? FirstInGameUtc,
    DateTime? LastServerDataUtc,
    /// <summary>
    /// Same instant as <see cref="LastServerDataUtc"/> but in the machine's local
    /// zone. The UTC field stays canonical for machine consumers; the GUI shows
    /// this one so "expected at 13:55 when it fell at 16:01" is not a mental
    /// UTC→local conversion.
    /// </summary>
    string? LastServerDataLocal,
    int SessionCount,
    bool XigncodeChallengeSeen,
    /// <summary>Evidence that promoted the session to InGame; null = never verified in-world.</summary>
    string? Evidence,
    /// <summary>null when neither --minutes nor --ingame-minutes was given.</summary>
    bool? DurationTestPassed,
    string Note,
    IReadOnlyList<StateTransition> Timeline,
    IReadOnlyList<SessionError> Errors,
    int? RequestedInGameMinutes,
    IReadOnlyList<AttemptTiming> Attempts,
    /// <summary>Last serverlist snapshot (empty when the engine never received one).</summary>
    IReadOnlyList<ServerEntry> Servers)
{
    public static SessionReport Build(
        SessionProfile profile,
        StatusTracker tracker,
        SessionOutcome outcome,
        DateTime startedUtc,
        int? minutes,
        int? inGameMinutes = null)
    {
        var timeline = tracker.Timeline;
        // Read once, so EndedUtc and the tail of a session still in-world at the end use the same
        // instant.
        var ended = DateTime.UtcNow;

        double inGame = 0;
        DateTime? firstInGame = null;
        // Adds up every InGame stretch, including re-entries after a reconnect; each stretch runs
        // up to the next entry, so the timeline is read in its stored order.
        for (var i = 0; i < timeline.Count; i++)
        {
            if (timeline[i].State != SessionState.InGame) continue;
            // Keeps the earliest in-world instant; later re-entries do not overwrite it.
            firstInGame ??= timeline[i].Utc;
            // The gap to the next transition — or, for a session that ENDED
            // in-world, the gap to the end of the session. Skipping that
            // tail is what undercounted: a session killed or parked in the
            // world reported only seconds up to the LAST transition, so a
            // --ingame-minutes gate could never pass on what was actually
            // played. A pause in-world now counts the same way a long three
            // minutes ago does — both end when the session does.
            var next = i + 1 < timeline.Count ? timeline[i + 1].Utc : ended;
            inGame += (next - timeline[i].Utc).TotalSeconds;
        }

        var status = tracker.Status;
        // The in-world gate takes precedence; without it the overall requested minutes serve as
        // the threshold.
        var threshold = inGameMinutes ?? minutes;
        // --ingame-minutes demands ONE uninterrupted stay.
        //
        // 2026-07-06 soak: a session can be verified in-world under one
        // socket generation, disconnect (XIGNCODE `[AUTH]` NOT FOUND),
        // reconnect on a fresh socket and end as ServerQuit after seconds
        // — and those seconds inherited the PREVIOUS server data, so a
        // summed total passed `ingame=15` while no single in-world stay
        // reached 15. The summed total stays in the report (the GUI shows
        // what actually accumulated); only the *gate* requires a single
        // record, so the verdict cannot be satisfied by seconds that never
        // belonged to one applied world.
        var uninterrupted = status.SessionNumber <= 1;
        // The gate allows five seconds of slack and also needs a single session, e.g. 15 minutes
        // passes from 895 in-world seconds on; with no threshold the verdict stays null rather
        // than false.
        bool? passed = threshold is null
            ? null
            : inGame >= threshold.Value * 60 - 5 && uninterrupted;

        // What every attempt actually cost, stage by stage. The headline table
        // only explains the FINAL attempt; an operator proving a release gate
        // needs to see an attempt that burned seventy seconds even when it then
        // reached the world.
        var attempts = tracker.AttemptTimings
            .Select(a => new AttemptTiming(a.Session, a.Timings))
            .ToArray();

        // InGameDuration is rounded to whole seconds and InGameSeconds to one decimal, e.g. 904.56
        // s gives "00:15:04" vs "00:15:05" rounding to "00:15:05" and 904.6. Server and character
        // names fall back to the profile when the engine never reported one; proxy and error text
        // go through the same redactor.
        return new SessionReport(
            $"SyreTix {typeof(Cli).Assembly.GetName().Version}", startedUtc, ended,
            minutes, profile.ProfileName, profile.ComputerName,
            status.ServerName ?? profile.ServerName,
            tracker.Character?.Name ?? profile.CharacterName,
            tracker.Redactor.Redact(profile.Proxy.Display),
            outcome.Kind.ToString(), outcome.Error is { } e ? tracker.Redactor.Redact(e.Display) : null,
            TimeSpan.FromSeconds(Math.Round(inGame)).ToString(),
            Math.Round(inGame, 1), firstInGame,
            status.LastServerDataUtc, status.LastServerDataUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            status.SessionNumber, status.XigncodeChallengeSeen,
            tracker.Character?.Evidence,
            passed,
            "Bu rapor gerçek motor olaylarından üretilir; parola içermez. 'Oyunda' yalnız karakter verisi ve 0x3012 sonrası sunucu paketiyle doğrulandığında yazılır. Süreler monotonik saatle ölçülür; sunucu giriş sırası 'Toplam (ağ)' süresine katılmaz.",
            timeline, tracker.Errors,
            inGameMinutes,
            attempts, status.Servers);
    }
}

/// <summary>The stage-by-stage bill of one connect attempt (1-based).</summary>
internal sealed record AttemptTiming(int Session, IReadOnlyList<StageTiming> Timings);
