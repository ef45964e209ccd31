/*
 * Runs one game profile from start to finish. It first checks the profile, reads the game client
 * data and takes a per-account lock, waiting a bounded time for another process to release it.
 * Then it loops over fresh LoginSession instances for as long as the lock is held. After each
 * session ends, the loop either returns (on success, stop, required user action, a permanent
 * error, relogin being disabled, or the retry limit) or waits a backoff delay and starts again.
 * Every state change and log line goes through the ISessionSink.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>
/// Each instance is bound to one profile and sink; RunAsync does all of its work, so each call runs
/// its own validation, lock and relogin loop.
/// </summary>
public sealed class SessionSupervisor
{
    private readonly SessionProfile _profile;
    private readonly ISessionSink _sink;
    private readonly SessionTimings _timings;
    /// <summary>
    /// Always returns a GameDataCache.Result, so RunAsync handles the cached and injected readers
    /// the same way.
    /// </summary>
    private readonly Func<string, GameDataCache.Result> _readClientInfo;
    /// <summary>
    /// When set, it replaces ComputeDelay and receives the current retry count.
    /// </summary>
    private readonly Func<int, TimeSpan>? _delayOverride;
    private readonly ICharacterChooser? _chooser;
    private readonly Game.IGameHost? _gameHost;
    /// <summary>
    /// Falls back to the machine-wide file lock provider when none is given.
    /// </summary>
    private readonly IAccountLockProvider _accountLocks;

    public SessionSupervisor(
        SessionProfile profile,
        ISessionSink sink,
        SessionTimings? timings = null,
        Func<string, GameClientInfo>? readClientInfo = null,
        Func<int, TimeSpan>? delayOverride = null,
        string? gameDataCacheDirectory = null,
        ICharacterChooser? chooser = null,
        Game.IGameHost? gameHost = null,
        IAccountLockProvider? accountLocks = null)
    {
        _profile = profile;
        _sink = sink;
        _chooser = chooser;
        _gameHost = gameHost;
        _accountLocks = accountLocks ?? FileAccountLockProvider.Machine;
        _timings = timings ?? new SessionTimings();
        // An injected reader skips the cache entirely; its result is wrapped with a false flag and
        // a fixed note so the data stage still has a note to report.
        _readClientInfo = readClientInfo is null
            ? dir => GameDataCache.Read(dir, gameDataCacheDirectory ?? AppPaths.Cache)
            : dir => new GameDataCache.Result(readClientInfo(dir), false, "doğrudan okuma");
        _delayOverride = delayOverride;
    }

    public async Task<SessionOutcome> RunAsync(CancellationToken stop)
    {
        _sink.OnState(SessionState.Starting, _profile.ProfileName);
        var problems = _profile.Validate();
        // Any validation problem ends the run before any file or network access, and no retry is
        // attempted.
        if (problems.Count > 0)
            return Terminal(new SessionError(ErrorCode.InvalidCredentials,
                "Profil geçersiz: " + string.Join(" ", problems),
                Permanent: true, Certain: true));

        var dataTiming = System.Diagnostics.Stopwatch.StartNew();
        GameClientInfo clientInfo;
        StageTiming dataStage;
        try
        {
            var cached = _readClientInfo(_profile.SilkroadDirectory);
            clientInfo = cached.Info;
            // Only the first session reports this real read time; later sessions reuse the data
            // already in memory.
            dataStage = new StageTiming(LoginStage.GameData, 0, dataTiming.ElapsedMilliseconds, cached.Note);
        }
        catch (Exception exception)
        {
            _sink.OnSummary(LogLevel.Error, "Oyun verisi okunamadı: " + exception.Message);
            return Terminal(new SessionError(ErrorCode.GameDataError,
                "Oyun verisi okunamadı: " + exception.Message, Permanent: true, Certain: true));
        }

        _sink.OnSummary(LogLevel.Info, $"Veri yüklendi: ALROREX sürüm {clientInfo.Version}, locale {clientInfo.Locale} ({dataStage.DurationMs} ms)");
        var gatewayList = string.Join(", ", clientInfo.Divisions.SelectMany(d => d.Hosts));
        _sink.OnLog(LogLevel.Info,
            $"Oyun verisi hazır ({dataStage.DurationMs} ms, {dataStage.Note}): locale {clientInfo.Locale}, sürüm {clientInfo.Version}, " +
            $"gateway {gatewayList}:{clientInfo.GatePort} (Media.pk2 {clientInfo.MediaPk2LastWriteUtc.ToLocalTime():yyyy-MM-dd HH:mm}).");
        var (macBytes, macSource) = MachineIdentity.GetPrimaryMac();
        _sink.OnLog(LogLevel.Debug, $"İstemci MAC değeri {macSource} kaynağından alındı.");
        // An out-of-range DivisionIndex falls back to the first division; with no divisions both
        // this value and playHost are null.
        var division = clientInfo.Divisions.ElementAtOrDefault(_profile.DivisionIndex)
            ?? clientInfo.Divisions.FirstOrDefault();
        var playHost = division?.Hosts.FirstOrDefault();
        // The or-patterns apply to playHost only, so a simulation profile counts as a simulation
        // session only when its first host is a loopback address.
        var simulationSession =
            _profile.IsSimulation && playHost is "127.0.0.1" or "localhost" or "::1";

        // Hesap kilidi yeniden girişler boyunca tutulur; aynı hesabı bu bilgisayarda kullanan başka bir
        // süreçle (proxy kontrol API'si ya da başka bir Worker) eşzamanlı ikinci oturum açılmaz.
        // Simülasyonda anahtar kullanıcı ve karakter adından, aksi hâlde kimlik doğrulama alanından türetilir.
        var accountKey = simulationSession
            ? AccountLock.KeyFor(_profile.Username + "/" + _profile.CharacterName, "simulation")
            : AccountLock.KeyFor(_profile.Username, AccountLock.AuthDomain(clientInfo.Locale, division?.Name));
        var workerTag = "Worker " + _profile.ProfileName;
        // A null result means another holder owns the key.
        IDisposable? heldLock = _accountLocks.TryAcquire(accountKey, workerTag);
        if (heldLock is null)
        {
            var waitLimit = _timings.AccountLockWait;
            _sink.OnSummary(LogLevel.Warning, $"Hesap bu bilgisayarda başka bir süreçte kullanılıyor (ör. proxy kontrol API'si ya da başka bir Worker); giriş yapılmadan en çok {waitLimit.TotalSeconds:0} sn bekleniyor.");
            var deadline = DateTime.UtcNow + waitLimit;
            try
            {
                while (heldLock is null && DateTime.UtcNow < deadline)
                {
                    // The poll interval is a quarter of the wait limit, clamped to between 0.05
                    // and 1 second; for example, a 30 s limit polls every 1 s, and a 0.1 s limit
                    // polls every 0.05 s.
                    await Task.Delay(TimeSpan.FromSeconds(
                        Math.Min(1, Math.Max(0.05, waitLimit.TotalSeconds / 4.0))), stop).ConfigureAwait(false);
                    heldLock = _accountLocks.TryAcquire(accountKey, workerTag);
                }
            }
            catch (OperationCanceledException)
            {
                // The lock was never acquired, so there is nothing to release and no earlier
                // outcome to carry.
                return Stopped(null);
            }

            if (heldLock is null)
                return Terminal(new SessionError(ErrorCode.LoginFailed,
                    "Bu hesap bu bilgisayarda başka bir süreçte (proxy kontrol API'si ya da başka bir Worker) kullanılıyor; eşzamanlı ikinci oturum açılmadı, giriş bilgisi gönderilmedi.",
                    Permanent: true, Certain: true));
        }

        _sink.OnLog(LogLevel.Debug, $"Hesap kilidi alındı ({(simulationSession ? "simülasyon ad alanı" : "kimlik alanı " + AccountLock.AuthDomain(clientInfo.Locale, division?.Name))}; {_accountLocks.Description}).");
        _sink.OnAccountKey(accountKey);
        // Disposing happens when RunAsync exits by any path, so the lock is held across every
        // relogin attempt below.
        using var accountLock = heldLock;

        var attempt = 0;
        var watchdogRecoveries = 0;
        SessionOutcome? lastOutcome = null;
        while (true)
        {
            if (stop.IsCancellationRequested) return Stopped(lastOutcome);

            attempt++;
            _sink.OnSessionStarted(attempt, watchdogRecoveries);
            if (attempt > 1)
                _sink.OnLog(LogLevel.Info, $"Yeni oturum #{attempt} başlatılıyor (önceki TCP oturumu sona erdi).");

            // Later attempts get a zero-duration GameData stage marked as served from memory.
            var stage = attempt == 1 ? dataStage : new StageTiming(LoginStage.GameData, 0, 0, "bellekte");
            var outcome = await new LoginSession(_profile, clientInfo, macBytes, _sink, _timings,
                [stage], _chooser, _gameHost).RunAsync(stop).ConfigureAwait(false);
            lastOutcome = outcome;

            // Success and a stop request both end the run as Stopped, so the caller sees
            // OutcomeKind.Stopped rather than Succeeded.
            if (outcome.Kind is OutcomeKind.Succeeded || stop.IsCancellationRequested)
                return Stopped(outcome);

            // A missing error becomes a non-permanent one, so the session is retried instead of
            // being treated as final.
            var error = outcome.Error ?? new SessionError(ErrorCode.InvalidCredentials, "Oturum bilinmeyen nedenle sona erdi.", false, false);
            if (outcome.Kind == OutcomeKind.ActionRequired)
            {
                _sink.OnState(SessionState.WaitingUserAction, error.Display);
                return outcome;
            }

            if (error.Permanent)
            {
                _sink.OnState(SessionState.Error, error.Display);
                _sink.OnLog(LogLevel.Error, "Kalıcı hata; otomatik yeniden giriş yapılmayacak: " + error.Display);
                return outcome;
            }

            if (!_profile.Relogin.Enabled)
            {
                _sink.OnState(SessionState.Error, error.Display);
                _sink.OnLog(LogLevel.Warning, "Kopunca yeniden giriş bu profilde kapalı.");
                return outcome;
            }

            // Beş dakika ya da daha uzun oynanmış bir oturumdan sonra deneme sayacı sıfırlanır.
            if (outcome.InGameDuration >= TimeSpan.FromMinutes(5)) watchdogRecoveries = 0;
            // The count is incremented after the possible reset, so the first retry after a long
            // session is numbered 1.
            watchdogRecoveries++;
            // A MaxAttempts value of 0 or less means unlimited retries. With MaxAttempts 3, the
            // fourth consecutive short failure stops the loop here.
            if (_profile.Relogin.MaxAttempts > 0 && watchdogRecoveries > _profile.Relogin.MaxAttempts)
            {
                _sink.OnState(SessionState.Error,
                    $"Yeniden deneme sınırına ulaşıldı ({_profile.Relogin.MaxAttempts}). Son hata: {error.Display}");
                _sink.OnLog(LogLevel.Error, $"Yeniden deneme sınırına ulaşıldı ({_profile.Relogin.MaxAttempts}).");
                return outcome;
            }

            // watchdogRecoveries is at least 1 here, so ComputeDelay's exponent never goes
            // negative.
            var delay = _delayOverride?.Invoke(watchdogRecoveries) ?? ComputeDelay(watchdogRecoveries, error);
            var counter = _profile.Relogin.MaxAttempts > 0 ? $"{watchdogRecoveries}/{_profile.Relogin.MaxAttempts}" : watchdogRecoveries.ToString();
            _sink.OnState(SessionState.Reconnecting, $"{delay.TotalSeconds:0} sn sonra deneme {counter}");
            _sink.OnSummary(LogLevel.Warning, $"Yeniden bağlanılacak: {delay.TotalSeconds:0} sn sonra (deneme {counter})");
            _sink.OnLog(LogLevel.Warning, outcome.Kind == OutcomeKind.Disconnected
                ? $"Bağlantı kesildi; yeniden giriş bekleniyor ({delay.TotalSeconds:0} sn, deneme {counter})."
                : $"Giriş başarısız; {delay.TotalSeconds:0} sn sonra yeniden denenecek (deneme {counter}).");
            try
            {
                // Cancelling during the backoff returns the failed outcome's in-game start through
                // Stopped.
                await Task.Delay(delay, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Stopped(outcome);
            }
        }
    }

    /// <summary>
    /// Used for failures that happen before any session runs, so the outcome never has an in-game
    /// start time.
    /// </summary>
    private SessionOutcome Terminal(SessionError error)
    {
        _sink.OnError(error);
        _sink.OnState(SessionState.Error, error.Display);
        return new SessionOutcome(OutcomeKind.Failed, error, null, DateTime.UtcNow);
    }

    /// <summary>
    /// The state detail reports the sink's last stop request, if there was one, and the result
    /// keeps the last session's in-game start time.
    /// </summary>
    private SessionOutcome Stopped(SessionOutcome? last)
    {
        _sink.OnState(SessionState.Stopped, _sink.LastStopRequest is { } req
            ? req.Reason + " (" + req.Source.Display + ")"
            : "durdurma isteğinin kaynağı belirtilmedi");
        _sink.OnLog(LogLevel.Info, "Oturum durduruldu; bekleyen yeniden girişler iptal edildi ve bağlantı kapatıldı.");
        _sink.OnSummary(LogLevel.Info, "Oturum durduruldu");
        return new SessionOutcome(OutcomeKind.Stopped, null, last?.InGameSinceUtc, DateTime.UtcNow);
    }

    // Profildeki taban gecikmeden başlayıp her denemede iki katına çıkar ve profildeki üst sınırla
    // sınırlanır; eşzamanlı oturum ve bağlantı sınırı hatalarında en az 60 sn beklenir.
    // Üzerine en çok %20 rastgele pay eklenir.
    private TimeSpan ComputeDelay(int attempt, SessionError error)
    {
        var baseSeconds = Math.Max(1, _profile.Relogin.BaseDelaySeconds);
        // Example: base 5 s and max 60 s give 5, 10, 20, 40, then 60 s. If the max is below the
        // base, the base acts as the cap. The exponent stops growing after 16 doublings.
        var exponential = Math.Min(Math.Max(baseSeconds, _profile.Relogin.MaxDelaySeconds), baseSeconds * Math.Pow(2, Math.Min(attempt - 1, 16)));
        if (error.Code is ErrorCode.AnotherSessionActive or ErrorCode.TooManyConnections)
            exponential = Math.Max(exponential, 60);
        // Adds between 0 and 20 percent of the delay, so the result lies in [exponential, 1.2 ×
        // exponential).
        var jitter = exponential * 0.2 * Random.Shared.NextDouble();
        return TimeSpan.FromSeconds(exponential + jitter);
    }
}

/// <summary>
/// An immutable entry that pairs a UTC time with a session state and its detail text.
/// </summary>
public sealed record StateTransition(DateTime Utc, SessionState State, string Detail);
