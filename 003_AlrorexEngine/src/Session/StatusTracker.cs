/*
 * Converts session engine callbacks into one SessionStatus snapshot plus a ring buffer of log
 * entries. Each change goes through Update, which builds a new snapshot from the current one under
 * _gate, stamps UpdatedUtc and then raises StatusChanged. Log lines raise LogAdded.
 * OnSessionStarted should come before the logs and timings of an attempt, because both use the
 * session number it stores. Summary-driven activity is rate-limited, so a periodic FlushActivity
 * call is needed to publish the latest activity that was held back.
 */
using System;
using System.Collections.Generic;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace Alrorex.Engine.Session;

/// <summary>
/// Oturum olaylarını dolaşımdaki <see cref="SessionStatus"/> anlık görüntüsüne ve canlı günlük akışına
/// çevirir. Yazılan her satır gönderilmeden önce profilin gizli değerlerine göre maskelenir — şifre veya
/// token dışarı çıkmaz.
/// </summary>
public sealed class StatusTracker : ISessionSink
{
    /// <summary>
    /// Guards _status, _timeline, Errors, AttemptTimings, _pendingActivity, _lastActivityPublishUtc
    /// and _stopRequest.
    /// </summary>
    private readonly object _gate = new();
    private readonly SecretRedactor _redactor;
    private readonly LogRingBuffer _logs;
    private SessionStatus _status;
    private int _sessionNumber;
    private SessionState _state;
    private readonly List<StateTransition> _timeline = [];
    /// <summary>
    /// Starts at MinValue, so the first OnLiveness call always publishes.
    /// </summary>
    private DateTime _lastLivenessPublish = DateTime.MinValue;
    /// <summary>
    /// Defaults to DateTime.MinValue, so the first summary's activity is published immediately
    /// instead of waiting for the interval.
    /// </summary>
    private DateTime _lastActivityPublishUtc;
    /// <summary>
    /// Latest activity text held back by the rate limit, or null when nothing is waiting for
    /// FlushActivity.
    /// </summary>
    private (DateTime When, string Text)? _pendingActivity;
    /// <summary>Son etkinlik anlık görünüm olarak en fazla bu sıklıkta yayımlanır.</summary>
    public static readonly TimeSpan ActivityPublishInterval = TimeSpan.FromSeconds(2);

    public StatusTracker(SessionProfile profile, int logCapacity = 5000)
    {
        // The masking list is built once from the profile's secrets, so a secret added to the
        // profile later is not masked.
        _redactor = new SecretRedactor(profile.SecretValues());
        _logs = new LogRingBuffer(logCapacity);
        Computer = profile.ComputerName;
        Profile = profile.ProfileName;
        // The initial snapshot reports Stopped, with the worker marked running under the current
        // process id.
        _status = new SessionStatus
        {
            ProfileId = profile.ProfileId,
            ProfileName = profile.ProfileName,
            ComputerName = profile.ComputerName,
            ServerName = profile.ServerName,
            CharacterName = profile.CharacterName,
            ProxyDisplay = profile.Proxy.Display,
            State = SessionState.Stopped,
            WorkerRunning = true,
            WorkerPid = Environment.ProcessId,
            ProfileRevision = profile.ProfileRevision,
            IsSimulation = profile.IsSimulation,
        };
    }

    public string Computer { get; }
    public string Profile { get; }

    public event Action<SessionStatus>? StatusChanged;
    public event Action<LogEntry>? LogAdded;

    /// <summary>
    /// Update replaces _status with a new value through `with`, so callers get the snapshot as it
    /// was at that moment.
    /// </summary>
    public SessionStatus Status { get { lock (_gate) return _status; } }
    public LogRingBuffer Logs => _logs;
    /// <summary>
    /// Returns an array copy, so callers can enumerate it while new transitions are being added.
    /// </summary>
    public IReadOnlyList<StateTransition> Timeline { get { lock (_gate) return _timeline.ToArray(); } }
    /// <summary>
    /// OnError adds to this list under _gate, but the list itself is handed out directly.
    /// </summary>
    public List<SessionError> Errors { get; } = [];

    public CharacterSnapshot? Character { get; private set; }
    public string? AccountKey { get; private set; }
    public void OnAccountKey(string accountKey) => AccountKey = accountKey;

    public SecretRedactor Redactor => _redactor;

    public void OnState(SessionState state, string? detail)
    {
        // Masked once here, so the snapshot, the timeline and the log line below all carry the
        // same redacted text.
        detail = detail is null ? null : _redactor.Redact(detail);
        _state = state;
        // QueueInfo survives only in WaitingServerQueue and InGameSinceUtc only in InGame. Any
        // other state clears both.
        Update(s => s with
        {
            State = state,
            StateDetail = detail,
            QueueInfo = state == SessionState.WaitingServerQueue ? s.QueueInfo : null,
            InGameSinceUtc = state == SessionState.InGame ? s.InGameSinceUtc : null,
        });
        lock (_gate) _timeline.Add(new StateTransition(DateTime.UtcNow, state, detail));
        // An Error state logs at Error level and everything else at Info. The detail follows a
        // dash only when it is not blank.
        OnLog(state == SessionState.Error ? LogLevel.Error : LogLevel.Info,
            $"Durum: {SessionStateText.ToTurkish(state)}" + (string.IsNullOrWhiteSpace(detail) ? "" : " — " + detail));
    }

    public void OnLog(LogLevel level, string message)
    {
        // A session number of 0 means no attempt has started yet and is stored as null. The state
        // text comes from the last OnState call.
        var entry = _logs.Add(DateTime.UtcNow, level, Computer, Profile, _redactor.Redact(message),
            _sessionNumber == 0 ? null : _sessionNumber, SessionStateText.ToTurkish(_state));
        LogAdded?.Invoke(entry);
    }

    /// <summary>
    /// Özet satırını günlüğe yazar ve son etkinlik olarak kaydeder; anlık görünümdeki son etkinlik
    /// en fazla <see cref="ActivityPublishInterval"/> sıklıkta güncellenir.
    /// </summary>
    public void OnSummary(LogLevel level, string message)
    {
        var safe = _redactor.Redact(message);
        var entry = _logs.Add(DateTime.UtcNow, level, Computer, Profile, safe,
            _sessionNumber == 0 ? null : _sessionNumber, SessionStateText.ToTurkish(_state), summary: true);
        LogAdded?.Invoke(entry);
        // Uses the entry's own timestamp, so the activity time matches the log line exactly.
        NoteActivity(entry.TimestampUtc, safe);
    }

    public void OnCharacterSummary(CharacterSummary summary) => Update(s => s with { Summary = summary });

    private void NoteActivity(DateTime utc, string text)
    {
        // Example: a 200-character message becomes its first 160 characters plus an ellipsis, 161
        // in total.
        var shortText = text.Length > 160 ? text[..160] + "…" : text;
        lock (_gate)
        {
            // The text is always stored as pending first. If the last publish was under 2 s ago,
            // the method returns and leaves it for FlushActivity. Example: published at 10:00:00,
            // a summary at 10:00:01 stays pending, and a flush at 10:00:02.5 publishes it.
            _pendingActivity = (utc, shortText);
            if (utc - _lastActivityPublishUtc < ActivityPublishInterval) return;
            _lastActivityPublishUtc = utc;
            // Publishing now, so nothing stays pending.
            _pendingActivity = null;
        }
        Update(s => s with { LastActivityUtc = utc, LastActivityText = shortText });
    }

    /// <summary>Hız sınırı nedeniyle bekleyen son etkinliği, aralık dolduysa anlık görünüme yayımlar.</summary>
    public void FlushActivity(DateTime nowUtc)
    {
        (DateTime When, string Text) pending;
        lock (_gate)
        {
            // Nothing happens when no activity is pending or when the interval since the last
            // publish has not yet passed.
            if (_pendingActivity is not { } p || nowUtc - _lastActivityPublishUtc < ActivityPublishInterval) return;
            pending = p;
            _pendingActivity = null;
            // The next interval is measured from the flush time, not from the pending entry's
            // time.
            _lastActivityPublishUtc = nowUtc;
        }
        Update(s => s with { LastActivityUtc = pending.When, LastActivityText = pending.Text });
    }

    public void OnCharacterChoices(Guid? requestId, string wanted, IReadOnlyList<CharacterInfo> choices)
        => Update(s => s with { CharacterChoiceId = requestId, WantedCharacter = wanted, CharacterChoices = choices });

    public void OnError(SessionError error)
    {
        var display = _redactor.Redact(error.Display);
        // The stored copy keeps the original fields except Message, which is masked.
        lock (_gate) Errors.Add(error with { Message = _redactor.Redact(error.Message) });
        Update(s => s with { LastError = display, LastErrorCode = error.Code });
        // Errors that call for user action are logged as warnings, all others as errors.
        OnLog(error.UserAction ? LogLevel.Warning : LogLevel.Error, display);
    }

    public void OnCharacter(CharacterSnapshot character)
    {
        Character = character;
        // A verified character clears the last error and sets login, in-game and server-data times
        // to the verification time.
        Update(s => s with
        {
            CharacterName = character.Name,
            CharacterLevel = character.Level,
            ServerName = character.Server,
            LastLoginUtc = character.VerifiedUtc,
            InGameSinceUtc = character.VerifiedUtc,
            LastServerDataUtc = character.VerifiedUtc,
            Evidence = character.Evidence,
            LastError = null,
            LastErrorCode = ErrorCode.None,
        });
    }

    public void OnLiveness(DateTime lastServerDataUtc, DateTime? inGameSinceUtc)
    {
        var now = DateTime.UtcNow;
        // Calls inside the 4-second window are dropped, not deferred, so the snapshot can lag the
        // true last data time by up to 4 s.
        if (now - _lastLivenessPublish < TimeSpan.FromSeconds(4)) return; // hız sınırı
        _lastLivenessPublish = now;
        Update(s => s with { LastServerDataUtc = lastServerDataUtc });
    }

    public void OnSessionStarted(int sessionNumber, int retryCount)
    {
        // Later log entries and OnTimings are keyed by this number. The previous attempt's Timings
        // are cleared.
        _sessionNumber = sessionNumber;
        Update(s => s with
        {
            SessionNumber = sessionNumber,
            RetryCount = retryCount,
            Timings = null,
            AttemptStartedUtc = DateTime.UtcNow,
        });
    }

    public void OnXigncodeChallenge() => Update(s => s with { XigncodeChallengeSeen = true });

    /// <summary>
    /// Anlık görünüm yalnızca son denemenin zamanlamalarını taşır; tüm denemelerin zamanlamaları
    /// oturum numarasıyla eşleştirilebilsin diye burada tutulur.
    /// </summary>
    public List<(int Session, IReadOnlyList<StageTiming> Timings)> AttemptTimings { get; } = [];

    public void OnTimings(IReadOnlyList<StageTiming> timings)
    {
        lock (_gate)
        {
            // Keeps one entry per session number: a repeat call for the same attempt replaces its
            // timings instead of appending.
            var index = AttemptTimings.FindIndex(a => a.Session == _sessionNumber);
            if (index >= 0) AttemptTimings[index] = (_sessionNumber, timings);
            else AttemptTimings.Add((_sessionNumber, timings));
        }
        Update(s => s with { Timings = timings });
    }

    public void OnServers(IReadOnlyList<ServerEntry> servers)
        => Update(s => s with { Servers = servers, ServersUtc = DateTime.UtcNow });

    public void OnQueue(string queueInfo) => Update(s => s with { QueueInfo = queueInfo });

    /// <summary>
    /// While running, BotStartedUtc takes the given time or keeps the previous one when none is
    /// given. It is cleared when the bot is not running.
    /// </summary>
    public void OnBot(bool running, string state, EngineCapability capabilities, DateTime? startedUtc = null) => Update(s => s with
    {
        BotRunning = running,
        BotStartedUtc = running ? (startedUtc ?? s.BotStartedUtc) : null,
        BotState = state,
        EngineCapabilities = capabilities,
    });

    /// <summary>
    /// Also marks the bot stopped, since it cannot outlive the worker.
    /// </summary>
    public void MarkWorkerExiting() => Update(s => s with { WorkerRunning = false, BotRunning = false, BotStartedUtc = null });

    /// <summary>
    /// Çalışan bağlantıya iletilen son güvenli durdurma isteği; kimin ve neden istediği maskelenmiş olarak tutulur.
    /// </summary>
    public StopRequest? LastStopRequest { get { lock (_gate) return _stopRequest; } }

    private StopRequest? _stopRequest;

    public void NoteStopRequest(CommandSource source, string reason)
    {
        // The origin is masked only when present. The other source fields are copied unchanged.
        var safeSource = source with { Origin = source.Origin is null ? null : _redactor.Redact(source.Origin) };
        var request = new StopRequest(safeSource, _redactor.Redact(reason), DateTime.UtcNow);
        lock (_gate) _stopRequest = request;
        // The request time is appended in local time only when the source carries one.
        var clock = source.RequestedUtc is { } requested
            ? $", istek {requested.ToLocalTime():HH:mm:ss.fff}"
            : string.Empty;
        OnLog(LogLevel.Info, $"Durdurma isteği alındı ({request.Reason}); {request.Source.Display}{clock}.");
    }

    public void OnConnectionClosed(ConnectionCloseInfo info)
    {
        // Every text field is masked. Kind and the non-text fields are copied as they are.
        var safe = info with
        {
            Summary = _redactor.Redact(info.Summary),
            SocketError = maskNullable(info.SocketError),
            ServerMessage = maskNullable(info.ServerMessage),
            StopOrigin = maskNullable(info.StopOrigin),
            StopReason = maskNullable(info.StopReason),
            Detail = maskNullable(info.Detail),
            Endpoint = maskNullable(info.Endpoint),
            DiagnosticPath = maskNullable(info.DiagnosticPath),
        };
        Update(s => s with { LastClose = safe });
        // A close by the remote side logs as info, every other kind as a warning.
        OnLog(safe.Kind == ConnectionCloseKind.RemoteClosed ? LogLevel.Info : LogLevel.Warning,
            "Bağlantı kapanış kaydı: " + string.Join("; ", safe.DescribeLines()));
        string? maskNullable(string? text) => text is null ? null : _redactor.Redact(text);
    }

    /// <summary>Oturumu çalıştıran yapılandırma profilini anlık görünüme geçirir.</summary>
    public void OnActiveConfigProfile(string name) => Update(s => s with { ActiveConfigProfile = name });

    /// <summary>
    /// Krokinin "oturum canlı mı" kararı. Yalnızca değer değiştiğinde anlık görünüm yayımlanır — aksi halde
    /// her oyun paketi krokide gereksiz yenilenme yaratırdı.
    /// </summary>
    public void OnAlive(bool? alive)
    {
        // Skips Update when the value is unchanged, so no StatusChanged event fires.
        if (Status.Alive != alive) Update(s => s with { Alive = alive });
    }

    public void OnCapabilities(EngineCapability capabilities)
    {
        // Publishes only on a real change in the capability flags.
        if (Status.EngineCapabilities != capabilities) Update(s => s with { EngineCapabilities = capabilities });
    }

    private void Update(Func<SessionStatus, SessionStatus> change)
    {
        SessionStatus current;
        lock (_gate)
        {
            // Every change, including one that alters nothing, gets a fresh UpdatedUtc.
            _status = change(_status) with { UpdatedUtc = DateTime.UtcNow };
            current = _status;
        }
        // Handlers run after _gate is released and receive the reference captured inside it, so
        // they never execute while holding the lock.
        StatusChanged?.Invoke(current);
    }
}
