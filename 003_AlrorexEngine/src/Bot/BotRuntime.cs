using Alrorex.Engine.Bot.Routes;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace Alrorex.Engine.Bot;

/// <summary>Botun koşul kipini (çalışmıyor, çalışıyor, şehir turu, takip) kendisi bildiren bot.</summary>
public interface IConditionModeSource
{
    ConditionBotModes ConditionMode { get; }
}

/// <summary>
/// Worker'da botun sahibi: başlat/durdur/ayar/şehir komutlarını işler, her başlatmada yeni bir
/// <see cref="BotEngine"/> kurup döngüsünü kendi görevinde çalıştırır, oyundan çıkılınca ya da motor isteyince
/// durdurur. Rota kaldığı yerleri, scroll sonuçları ve Taxi defteri worker ömrü boyunca burada tutulur.
/// </summary>
public sealed class BotRuntime : IConditionModeSource
{
    private readonly StatusTracker _tracker;
    private readonly Func<EngineCapability> _capabilities;
    private readonly IGameSessionSource _game;
    private readonly object _gate = new();
    private readonly RouteProgressMemory _routes = new();
    private readonly ScrollUseMemory _scrolls = new();
    private readonly TaxiLedger _taxi = new();
    private BotEngine? _engine;
    private LiveTestGuard? _test;
    private CancellationTokenSource? _cts;
    private Task _loop = Task.CompletedTask;
    private (bool Trace, WalkRequest? Walk)? _pending;

    public BotRuntime(StatusTracker tracker, Func<EngineCapability> capabilities, IGameSessionSource game)
    {
        _tracker = tracker;
        _capabilities = capabilities;
        _game = game;
    }

    public bool Running { get { lock (_gate) return _engine is not null; } }

    /// <summary>Son alınan ayarlar (tek seferlik yürüyüş isteği çıkarılmış).</summary>
    public BotSettings Settings { get; private set; } = new();

    public DateTime? StartedUtc { get; private set; }

    public ConditionBotModes ConditionMode
    {
        get
        {
            lock (_gate)
                return _engine is not { } e ? ConditionBotModes.Stopped
                    : e.InTownLoop ? ConditionBotModes.TownLoop
                    : e.Tracing ? ConditionBotModes.Trace : ConditionBotModes.Running;
        }
    }

    /// <summary>Şehir turundaki 'profile,ad' satırı için profil değiştirici (worker bağlar); yoksa satır atlanır.</summary>
    public Func<string, ActionOutcome>? SwitchProfile { get; set; }

    /// <summary>Motor oyun bağlantısının kesilmesini istedi (şehir turu 'disconnect').</summary>
    public event Action<string>? DisconnectRequested;

    public void Handle(BotAction action, BotSettings? settings, CommandSource? source = null)
    {
        var origin = source?.Display ?? CommandSource.Unknown.Display;
        // Tek seferlik yürüyüş isteği ayarlarda saklanmaz; bir sonraki gönderimde tekrarlanmasın.
        var walk = settings?.Training.Walk is { Origin.Length: > 0 } w ? w : null;
        if (settings is not null) Settings = settings with { Training = settings.Training with { Walk = WalkRequest.Off } };
        switch (action)
        {
            case BotAction.Start:
                Start(false, walk, null, origin);
                break;
            case BotAction.Follow:
                Start(true, null, null, origin);
                break;
            case BotAction.Stop:
                Stop($"durdurma komutu ({origin})");
                break;
            case BotAction.UpdateSettings:
                BotEngine? running;
                lock (_gate) running = _engine;
                // With a walk request, a running engine takes the walk without a restart;
                // otherwise it restarts with the new settings and keeps its trace mode.
                if (running is not null && walk is not null) running.RequestWalk(walk, stopWhenDone: false);
                else if (running is not null) Start(running.Tracing, null, null, origin);
                else if (walk is not null) Start(false, walk, null, origin);
                else _tracker.OnLog(LogLevel.Info, $"Bot ayarları güncellendi; bot çalışmıyor ({origin}).");
                break;
            case BotAction.ReturnTown:
                Start(false, null, (e, ct) => e.ReturnToTownAsync(ct), origin, "Şehre dön");
                break;
            case BotAction.RunTown:
                Start(false, null, (e, ct) => e.RunTownAsync("elle başlatıldı", ct), origin, "Şehir turu");
                break;
        }
    }

    /// <summary>Botu durdurur; canlı test sürüyorsa önce güvenli sonlandırma kaydı düşülür.</summary>
    public void Stop(string reason) => Stop(null, reason);

    private void Stop(BotEngine? only, string reason)
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            _pending = null;
            // A stale engine (replaced or already stopped) may still raise StopRequested or fail;
            // it must not stop the current one. _pending is cleared first so a stop command also
            // cancels a start that is waiting for the game.
            if (_engine is null || only is not null && !ReferenceEquals(_engine, only)) return;
            // The drain record needs the engine's test capture, so it is taken before the fields
            // are cleared.
            if (_test is { State: LiveTestState.Running } test) test.BeginDrain(reason, _engine.CaptureTest());
            (_engine, _test, cts, StartedUtc) = (null, null, _cts, null);
        }
        cts?.Cancel();
        _tracker.OnLog(LogLevel.Info, "Bot durduruldu: " + reason);
        _tracker.OnBot(false, "Bot durdu: " + reason, _capabilities());
    }

    /// <summary>Bir oyun komutu canlı testte gönderilebilir mi: null izin, değilse sebep.</summary>
    public string? GateGameCommand(GameAction action, GameActionArgs args)
    {
        BotEngine? engine;
        LiveTestGuard? test;
        lock (_gate) (engine, test) = (_engine, _test);
        // With no engine, no live test or no session, nothing is gated.
        if (engine is null || test is null || _game.Session is not { } s) return null;
        return LiveTestGate.Decide(test, action, args,
            slot => s.World.Read((p, _) => p?.Inventory.GetValueOrDefault(slot)?.Ref),
            uid => s.World.Read((_, entities) => entities.TryGetValue(uid, out var e) ? e.Kind : (EntityKind?)null),
            engine.CaptureTest());
    }

    public IReadOnlyList<ScrollUseView> ScrollUseViews() => _scrolls.Views();

    public TrainingStatusView? TrainingStatusView()
    {
        lock (_gate) return _engine?.TrainingStatus();
    }

    public IReadOnlyList<TaxiCustomerView> TaxiViews() => _taxi.Views();

    public (bool Success, string Message) EditTaxi(TaxiEditCommand command) => _taxi.Edit(command, Settings.Party.Taxi, DateTime.UtcNow);

    /// <summary>Kayıtlı bot ayarları okunamadı: varsayılanlarla sürülür, sebep görünür.</summary>
    public void ReportSettingsProblem(string? problem)
    {
        if (problem is null) return;
        _tracker.OnLog(LogLevel.Warning, "Bot ayarları okunamadı: " + problem + "; varsayılan ayarlar kullanılıyor.");
        _tracker.OnBot(Running, "Bot ayarları okunamadı: " + problem, _capabilities());
    }

    /// <summary>Oyun oturumu dünyaya bağlandı: scroll sonuçları yeni oturum için silinir; bekleyen başlatma ve giriş
    /// sonrası seçenekler (<see cref="LoginAutomation"/>) oturum 'Oyunda' durumuna geçince yapılır (bağlanma o durumdan
    /// önce gelir).</summary>
    public void OnWorldAttached()
    {
        _scrolls.Reset();
        var login = Settings.Login;
        // Nothing is queued and no login option is set, so there is no need to wait for InGame.
        lock (_gate) if (_pending is null && !login.ReturnToTownAfterLogin && !login.StartBotAfterLogin && !login.TraceAfterLogin) return;
        if (_tracker.Status.State == SessionState.InGame) { StartPending(); return; }
        Action<SessionStatus>? onStatus = null;
        // One-shot handler: it detaches itself on the first InGame status. It is declared first so
        // the lambda can refer to itself.
        onStatus = s =>
        {
            if (s.State != SessionState.InGame) return;
            _tracker.StatusChanged -= onStatus;
            StartPending();
        };
        _tracker.StatusChanged += onStatus;
    }

    private void StartPending()
    {
        (bool Trace, WalkRequest? Walk)? pending;
        lock (_gate) (pending, _pending) = (_pending, null);
        var login = Settings.Login;
        // A start already queued takes priority over the login options.
        if (login.StartBotAfterLogin || login.TraceAfterLogin) pending ??= (login.TraceAfterLogin, null);
        if (!login.ReturnToTownAfterLogin) { if (pending is { } p) Start(p.Trace, p.Walk, null, "oyuna girilince"); return; }
        // Başlatma şehre dönüş bittikten sonra yapılır (OnceAsync); durdurma komutu onu da siler.
        lock (_gate) _pending = pending;
        Start(false, null, (e, ct) => e.ReturnToTownAsync(ct), "oyuna girilince", "Şehre dön");
    }

    /// <summary>Yeni motor kurar ve döngüsünü başlatır (çalışan varsa onun yerine). <paramref name="once"/> verilirse
    /// motor yalnız o işi yapıp durur.</summary>
    private void Start(bool trace, WalkRequest? walk, Func<BotEngine, CancellationToken, Task<ActionOutcome>>? once, string origin, string? onceName = null)
    {
        var settings = Settings;
        // One-off jobs need their own engine and are refused rather than replacing a running bot.
        if (once is not null && Running)
        {
            _tracker.OnLog(LogLevel.Warning, $"{onceName}: bot çalışırken yapılmaz; önce botu durdurun ({origin}).");
            return;
        }
        if (_game.Session is not { World.Ready: true } session)
        {
            // One-off jobs are not queued; a normal start replaces any earlier queued start.
            if (once is not null) { _tracker.OnLog(LogLevel.Warning, $"{onceName}: oyunda değil; yapılmadı."); return; }
            lock (_gate) _pending = (trace, walk);
            _tracker.OnLog(LogLevel.Info, $"Bot oyuna girilince başlayacak ({origin}).");
            _tracker.OnBot(false, "Oyuna girilince başlayacak", _capabilities());
            return;
        }
        var caps = _capabilities();
        var problem = string.Join(" ", settings.Validate());
        // Only the first kind of problem is reported: validation, then trace name, then
        // capabilities.
        if (problem.Length == 0 && trace && string.IsNullOrWhiteSpace(settings.Trace.Name)) problem = "Takip: izlenecek oyuncu adı yok.";
        // A module is missing if any bit of its Required is absent from caps, e.g. Required 0b0110
        // with caps 0b0100 leaves 0b0010.
        var missing = settings.EnabledModules().Where(m => (m.Required & ~caps) != 0).Select(m => m.Name).ToList();
        if (problem.Length == 0 && missing.Count > 0) problem = "motor bu modüllerin gerektirdiği verileri sağlamıyor: " + string.Join(", ", missing);
        if (problem.Length > 0)
        {
            _tracker.OnLog(LogLevel.Warning, "Bot başlatılamadı: " + problem);
            // Running is reported as is, because a failed restart leaves the previous engine
            // running.
            _tracker.OnBot(Running, "Bot başlatılamadı: " + problem, caps);
            return;
        }
        var test = settings.LiveTest.Enabled ? new LiveTestGuard(settings.LiveTest) : null;
        var engine = new BotEngine(session, settings, _tracker.OnLog, m => _tracker.OnSummary(LogLevel.Info, m), test, trace,
            _routes, _scrolls, _taxi, _tracker.Status.ProfileId) { SwitchProfileForScripts = SwitchProfile };
        engine.StopRequested += reason => Stop(engine, reason);
        engine.DisconnectRequested += reason => DisconnectRequested?.Invoke(reason);
        BotEngine? previous;
        CancellationTokenSource? old, cts = new();
        lock (_gate)
        {
            (previous, old, _engine, _test, _cts, StartedUtc) = (_engine, _cts, engine, test, cts, DateTime.UtcNow);
            var before = _loop;
            // Each new loop awaits the previous one, so two engines never drive the session at
            // once. Reading and replacing _loop under the lock keeps this chain in order when
            // starts overlap.
            _loop = Task.Run(() => RunAsync(engine, session, before, once, onceName, cts.Token));
        }
        // The old token is cancelled outside the lock; the replaced engine winds down while the
        // new loop is still waiting on it.
        old?.Cancel();
        // A restart with new settings keeps the previous engine's target.
        engine.InheritTarget(previous?.CurrentTarget);
        // A walk on a fresh start stops the bot when done (walk only); during a restart the hunt
        // goes on after the walk.
        if (walk is not null) engine.RequestWalk(walk, stopWhenDone: previous is null);
        var what = onceName ?? (trace ? $"takip ('{settings.Trace.Name}')" : walk is not null && previous is null ? "yalnız yürüyüş" : "av");
        _tracker.OnLog(LogLevel.Info, $"Bot {(previous is null ? "başladı" : "yeni ayarlarla yeniden başladı")}: {what} ({origin}).");
        _tracker.OnBot(true, "Bot çalışıyor: " + what, caps, StartedUtc);
    }

    /// <summary>Motor döngüsü; önceki döngü bitmeden başlamaz. Oyun oturumu değişir ya da kapanırsa bot durur.</summary>
    private async Task RunAsync(BotEngine engine, GameSession session, Task before, Func<BotEngine, CancellationToken, Task<ActionOutcome>>? once,
        string? onceName, CancellationToken ct)
    {
        // Only the ordering matters here; the previous loop's failure was already handled by that
        // loop.
        try { await before.ConfigureAwait(false); } catch { }
        var run = once is null ? engine.RunAsync(ct) : OnceAsync(engine, once, onceName!, ct);
        try
        {
            while (!run.IsCompleted && !ct.IsCancellationRequested)
            {
                // The engine is checked every 500 ms for session changes. WhenAny does not throw
                // when the delay is cancelled.
                await Task.WhenAny(run, Task.Delay(500, ct)).ConfigureAwait(false);
                // A new session object or closed actions mean the world was left. Only this engine
                // is stopped.
                if (!ct.IsCancellationRequested && (!ReferenceEquals(_game.Session, session) || session.Actions.Closed))
                    Stop(engine, "oyun oturumu kapandı (dünyadan çıkıldı)");
            }
            await run.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e)
        {
            _tracker.OnLog(LogLevel.Error, $"Bot motoru durdu: {e.GetType().Name}: {e.Message}");
            Stop(engine, "motor hatası: " + e.Message);
        }
    }

    private async Task OnceAsync(BotEngine engine, Func<BotEngine, CancellationToken, Task<ActionOutcome>> work, string name, CancellationToken ct)
    {
        var o = await work(engine, ct).ConfigureAwait(false);
        _tracker.OnLog(o.Success ? LogLevel.Info : LogLevel.Warning, $"{name}: {o.Message}");
        (bool Trace, WalkRequest? Walk)? next;
        // Stop clears _pending, so the queued start is taken before stopping.
        lock (_gate) (next, _pending) = (_pending, null);
        Stop(engine, $"{name} bitti");
        // This runs inside the current loop; the new loop waits for it to return before starting.
        if (next is { } n) Start(n.Trace, n.Walk, null, $"{name} bittikten sonra");
    }
}
