/*
 * Runs one game session inside a worker process and keeps it alive while the controlling agent
 * connects, drops and reconnects over a single named pipe. RunAsync starts the send loop, then
 * AcceptLoopAsync serves one pipe connection at a time through ServeAsync. ServeAsync checks the
 * agent's token, replays the log, status and last world frame, and dispatches the agent's
 * commands. Start wires the status tracker, game host, bot and supervisor together. Everything
 * they produce goes through the bounded outbox, which only SendLoopAsync reads. The _sendGate
 * semaphore orders the attach replay against live sends, and _shutdown ends both loops once the
 * final status has reached an agent.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Alrorex.Engine.Bot;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Licensing;

namespace SyreTix;

/// <summary>
/// Tek bir oyun oturumunu yürüten worker. Agent kopsa bile oyun oturumu ve profil
/// kilidi Worker'da yaşar; agent aynı kanala yeniden bağlanır ve güncel görünüm
/// (günlük, durum, son dünya karesi) kendisine yeniden gönderilir.
/// </summary>
internal sealed class ManagedWorker : ICharacterChooser
{
    /// <summary>
    /// While no session has started, the worker waits this long for the first agent connection
    /// before the accept loop stops listening.
    /// </summary>
    private static readonly TimeSpan FirstAttachTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// After the session finishes, this is how long the worker keeps listening for an agent to
    /// collect the final status, counted from _finishedUtc.
    /// </summary>
    private static readonly TimeSpan FinishedLinger = TimeSpan.FromMinutes(5);

    private readonly string _pipeName;
    private readonly byte[] _token;
    private readonly Guid _sessionId;
    private readonly ProcessIdentity _identity = ProcessIdentity.Current();
    private readonly CancellationTokenSource _stopSession = new();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Holds up to 20,000 pending messages and discards the oldest when full, so a producer's
    /// TryWrite never blocks the game side; old entries are lost while the agent is slow or absent.
    /// </summary>
    private readonly Channel<IpcMessage> _outbox =
        Channel.CreateBounded<IpcMessage>(new BoundedChannelOptions(20_000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    /// <summary>
    /// The currently attached agent, or null. It is volatile because the send loop and game
    /// callbacks read it on other threads while ServeAsync sets and clears it.
    /// </summary>
    private volatile FramedJsonChannel? _agent;

    /// <summary>
    /// Held by the send loop while it drains and sends, and by the attach replay, so no live entry
    /// reaches the agent ahead of the replay: the agent drops entries at or below its last sequence.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    // Geç bağlanan aracıya gönderilmek üzere saklanan son dünya karesi.
    private WorldSnapshotMessage? _lastWorld;
    private StatusTracker? _tracker;
    private BotRuntime? _bot;
    private WorkerGameHost? _game;
    private ConditionHost? _conditions;
    /// <summary>
    /// Pending character-choice requests keyed by request id, completed by the agent's reply or
    /// removed when the request is cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string?>> _choices = new();
    /// <summary>
    /// Null until Start runs. A completed task means the session is over, and the accept loop uses
    /// that to choose its wait timeout.
    /// </summary>
    private Task<SessionOutcome>? _run;
    private Mutex? _profileMutex;
    private DateTime? _finishedUtc;
    /// <summary>
    /// Set once an agent has received a status with WorkerRunning false, or a replay after the run
    /// completed; the accept loop stops listening once this is set.
    /// </summary>
    private volatile bool _finalDelivered;

    public ManagedWorker(string pipeName, string token, Guid sessionId)
    {
        _pipeName = pipeName;
        // Stored as bytes so each attach token can be compared with FixedTimeEquals.
        _token = Encoding.UTF8.GetBytes(token);
        _sessionId = sessionId;
    }

    public async Task<int> RunAsync()
    {
        // The send loop runs for the whole process lifetime and ends only when the outbox writer
        // is completed in the finally block below.
        var sender = Task.Run(SendLoopAsync);
        try
        {
            await AcceptLoopAsync().ConfigureAwait(false);
        }
        finally
        {
            // Teardown order: stop the session and give it up to 10 seconds, then complete the
            // outbox so the send loop drains and exits within 5 seconds, and only then release the
            // profile lock.
            _stopSession.Cancel();
            if (_run is not null)
            {
                try { await _run.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
                catch { }
            }
            _outbox.Writer.TryComplete();
            try { await sender.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
            // Disposing the mutex releases the profile so another worker can take it.
            _profileMutex?.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Aracı bağlantısı kopabilir: o halde aynı oturum yeniden bağlanmayı bekler.
    /// Oturum hiç başlamadıysa ilk bağlanma süresi, bittiyse bekleme süresi dolunca
    /// dinleme sona erer.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        var launchedUtc = DateTime.UtcNow;
        while (!_shutdown.IsCancellationRequested)
        {
            // One server instance with CurrentUserOnly lets only a single agent running as the
            // same user connect at a time; a fresh server stream is created for each connection.
            var pipe = new NamedPipeServerStream(
                _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                inBufferSize: 64 * 1024, outBufferSize: 64 * 1024);
            await using (pipe.ConfigureAwait(false))
            {
                try
                {
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                    // Before Start, the deadline is launch time plus 60 seconds; while the run is
                    // active there is no timeout; after it finishes, the deadline is finish time
                    // plus 5 minutes. For example, a run that finished 2 minutes ago leaves about
                    // 3 minutes to wait.
                    if (_run is null)
                        waitCts.CancelAfter(Remaining(launchedUtc + FirstAttachTimeout));
                    else if (_run.IsCompleted)
                        waitCts.CancelAfter(Remaining((_finishedUtc ?? DateTime.UtcNow) + FinishedLinger));
                    await pipe.WaitForConnectionAsync(waitCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A timed-out wait ends listening unless a session is still running, in which
                    // case the loop opens a new pipe and waits again.
                    if (_shutdown.IsCancellationRequested || _run is null || _run.IsCompleted)
                        return;
                    continue;
                }

                await ServeAsync(pipe).ConfigureAwait(false);
            }
            // Oyun bittiyse ve çıkış durumu aracıya teslim edildiyse dinlemeyi bırak.
            var run = _run;
            // After a disconnect, the loop keeps listening while the run is active or while its
            // final status has not yet reached an agent.
            if (run is not null && run.IsCompleted && _finalDelivered)
                return;
        }
    }

    /// <summary>
    /// Clamps to at least 1 ms because CancelAfter rejects negative delays. A deadline 2 seconds in
    /// the past yields 1 ms, so the wait is cancelled almost at once.
    /// </summary>
    private static TimeSpan Remaining(DateTime deadlineUtc)
    {
        var left = deadlineUtc - DateTime.UtcNow;
        return left > TimeSpan.Zero ? left : TimeSpan.FromMilliseconds(1);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var channel = new FramedJsonChannel(pipe, ownsStream: false);
        // True only while this method holds _sendGate for the replay, so the finally block knows
        // to release it if the replay throws.
        var replaying = false;
        try
        {
            // El sıkışma sabit süreyle sınırlıdır.
            using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            helloCts.CancelAfter(TimeSpan.FromSeconds(10));
            var first = await channel.ReceiveAsync(helloCts.Token).ConfigureAwait(false);
            // Anything other than an attach message with a matching token drops the connection
            // without a reply; the finally block still disposes the channel.
            if (first is not AgentAttachMessage attach ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(attach.Token), _token))
                return;

            // The hello goes out before _agent is published, so the send loop cannot write to this
            // channel yet and the hello is always the first message.
            await channel.SendAsync(new WorkerHelloMessage(_sessionId, _identity.Pid, _identity.StartTimeUtc,
                LoginStarted: _run is not null, ProfileId: _tracker?.Status.ProfileId), _shutdown.Token).ConfigureAwait(false);
            // Taking the gate before publishing _agent keeps the send loop from sending live
            // messages until the replay below is done.
            await _sendGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            replaying = true;
            _agent = channel;
            // Geç bağlanan aracıya kaçırdığı günlükleri, ardından durumu gönder.
            var attachTracker = _tracker;
            if (attachTracker is not null)
            {
                // Whatever the log buffer returns after the agent's last sequence is sent in
                // batches of at most 200 entries; for example, 330 entries go as 200 and then 130.
                foreach (var entries in attachTracker.Logs.After(attach.LastLogSequence, int.MaxValue).Chunk(200))
                    await channel.SendAsync(new LogBatchMessage(entries), _shutdown.Token).ConfigureAwait(false);
                await channel.SendAsync(new SessionStatusMessage(attachTracker.Status), _shutdown.Token).ConfigureAwait(false);
                // Önbelleğe alınan kare durum iletiminden SONRA gider.
                if (_lastWorld is { } remembered)
                    await channel.SendAsync(remembered, _shutdown.Token).ConfigureAwait(false);
                // A reconnect after the run ended has just received the final status. That counts
                // as delivery and starts the delayed shutdown that OnFinished skipped while no
                // agent was attached.
                if (_run is { IsCompleted: true })
                {
                    _finalDelivered = true;
                    ScheduleShutdown();
                }
            }
            replaying = false;
            _sendGate.Release();

            while (!_shutdown.IsCancellationRequested)
            {
                var message = await channel.ReceiveAsync(_shutdown.Token).ConfigureAwait(false);
                if (message is null) break;

                switch (message)
                {
                    case WorkerStartMessage start:
                        Start(start.Profile, start.DeviceAuthorization);
                        break;
                    case WorkerStopMessage stop:
                        _tracker?.NoteStopRequest(new CommandSource(stop.CommandId, stop.Origin), stop.Reason);
                        _tracker?.OnState(SessionState.Stopping, stop.Reason);
                        _stopSession.Cancel();
                        // With no session started there is nothing to stop, so the worker shuts
                        // down directly.
                        if (_run is null) _shutdown.Cancel();
                        break;
                    case PingMessage ping:
                        await channel.SendAsync(new PongMessage(ping.Ticks), _shutdown.Token).ConfigureAwait(false);
                        break;
                    case WorkerBotMessage bot:
                        if (_bot is { } botRuntime)
                        {
                            botRuntime.Handle(bot.Action, bot.Settings, new CommandSource(bot.CommandId, bot.Origin, bot.RequestedUtc));
                            // Settings sent by the agent mean the running configuration no longer
                            // matches a saved config profile, so the active one is cleared.
                            if (bot.Settings is not null && bot.Action is BotAction.Start or BotAction.UpdateSettings)
                                _tracker?.OnActiveConfigProfile(null); // profil artık "yerel varsayılan"dan ayrıldı
                        }
                        else _tracker?.OnLog(LogLevel.Warning, "Bot komutu alındı ama oturum başlatılmamış; yok sayıldı.");
                        break;
                    case WorkerCharacterChoiceMessage choice:
                        // This pairs with the cancellation callback in ChooseAsync: only the side
                        // that removes the entry completes it.
                        if (_choices.TryRemove(choice.RequestId, out var waiting))
                            waiting.TrySetResult(choice.CharacterName);
                        else _tracker?.OnLog(LogLevel.Warning, "Karakter seçimi yanıtı geçerli bir istekle eşleşmedi (eski veya süresi dolmuş); yok sayıldı.");
                        break;
                    case WorkerGameMessage game:
                        // Game actions run on the thread pool so a slow action does not stall
                        // reading further messages from the agent.
                        if (_game is { } host) _ = Task.Run(() => host.ExecuteAsync(game));
                        else _tracker?.OnLog(LogLevel.Warning, "Oyun eylemi alındı ama oturum başlatılmamış; yok sayıldı.");
                        break;
                    default:
                        break;
                }
                // A stop, or a shutdown scheduled while handling this command, ends the loop
                // without waiting for another message.
                if (_shutdown.IsCancellationRequested) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (InvalidDataException) { }
        catch (JsonException) { }
        finally
        {
            // Yalnız bu aracı hâlâ geçerli aracıysa temizle; eski aracı geç kapatsa yeni
            // bağlantıyı silmesin.
            if (ReferenceEquals(_agent, channel))
                _agent = null;
            // Releases the gate only when an exception interrupted the replay; after a normal
            // replay it was already released.
            if (replaying) _sendGate.Release();
            // The channel does not own the pipe; the accept loop's await using disposes the pipe
            // after this method returns.
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void Start(SessionProfile profile, DeviceAuthorization? authorization)
    {
        // A worker runs at most one session, so a repeated start only logs a warning.
        if (_run is not null)
        {
            _tracker?.OnLog(LogLevel.Warning, "İkinci başlatma isteği yok sayıldı; bu worker zaten bir oturum yürütüyor.");
            return;
        }

        var tracker = new StatusTracker(profile, 5000);
        // Tracker events reach the agent only through the outbox, so they are queued even while no
        // agent is attached.
        tracker.StatusChanged += s => _outbox.Writer.TryWrite(new SessionStatusMessage(s));
        tracker.LogAdded += e => _outbox.Writer.TryWrite(new LogBatchMessage([e]));
        _tracker = tracker;

        // Lisans ÖNCE denetlenir: geçersizse oyun oturumu hiç açılmaz.
        DeviceLicense? license;
        try
        {
            // If opening the license fails, the session never starts. _run becomes an already
            // completed failure so the accept loop applies the finished-session linger and an
            // agent can still read the error.
            license = new DeviceLicense(LicenseClient.Open(), authorization, text => tracker.OnLog(LogLevel.Warning, text));
        }
        catch (Exception licenseFailure)
        {
            var invalidLicense = new SessionError(ErrorCode.WorkerStartFailed,
                $"Worker lisans denetimi başarısız: {licenseFailure.Message}", Permanent: true, Certain: true);
            tracker.OnError(invalidLicense);
            tracker.OnState(SessionState.Error, invalidLicense.Message);
            _run = Task.FromResult(new SessionOutcome(OutcomeKind.StatusFailure, invalidLicense, null, DateTime.UtcNow));
            OnFinished(tracker);
            return;
        }

        // Bu kilit aynı profilden ikinci bir oturum açılmasını önler.
        _profileMutex = new Mutex(false, AppPaths.WorkerMutexName(profile.ProfileId));
        bool acquired;
        // An abandoned mutex means the previous holder exited without releasing it; the wait still
        // grants ownership, so it counts as acquired.
        try { acquired = _profileMutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
        {
            license.DisposeAsync();
            var conflict = new SessionError(ErrorCode.WorkerStartFailed,
                "Bu profil için başka bir worker zaten çalışıyor; ikinci oturum açılmadı.", Permanent: true, Certain: true);
            tracker.OnError(conflict);
            tracker.OnState(SessionState.Error, conflict.Message);
            _run = Task.FromResult(new SessionOutcome(OutcomeKind.StatusFailure, conflict, null, DateTime.UtcNow));
            OnFinished(tracker);
            return;
        }

        tracker.OnLog(LogLevel.Info, $"Worker başlatıldı (PID {_identity.Pid}, oturum {_sessionId:N}).");

        // Game output such as world frames and packet batches enters the same outbox as the
        // tracker's messages.
        var game = new WorkerGameHost(profile, tracker, m => _outbox.Writer.TryWrite(m));
        _game = game;

        // Bot, eylem yetkisini oyun tarafının yetenek kümesinden okur.
        var bot = new BotRuntime(tracker, () => game.Capabilities, game);
        _bot = bot;
        bot.SwitchProfile = name => ProfileSwitch.Execute(bot, tracker, name);

        game.BotRunning = () => bot.Running;

        // İnsan oyun komutları önce botun kapısından geçer.
        game.TestGate = (action, args) => bot.GateGameCommand(action, args);
        game.ScrollUses = () => bot.ScrollUseViews();
        game.TrainingStatus = () => bot.TrainingStatusView();
        game.TaxiViews = () => bot.TaxiViews();
        game.TaxiEdit = command => bot.EditTaxi(command);

        // Aracı bağlı değilken canlı akış üretilmez.
        game.CanStream = () => _agent is not null;

        // Profilde kayıtlı bot ayarları varsa bota verilir; bot, giriş sonrası seçeneklerle ya da
        // komutla başlar. Ayrıştırılamazsa sorun bildirilir.
        if (!string.IsNullOrWhiteSpace(profile.BotSettingsJson))
        {
            // Saved settings that fail to parse do not stop the session; the problem is reported
            // through the bot, which starts without them.
            if (BotSettings.TryFromJson(profile.BotSettingsJson, out var startupBotSettings, out var settingsProblem))
                bot.Handle(BotAction.UpdateSettings, startupBotSettings);
            else
                bot.ReportSettingsProblem(settingsProblem);
        }
        game.Attached += _ => bot.OnWorldAttached();

        // Bot kuralı bağlantının kesilmesini isterse oturum durdurulur.
        bot.DisconnectRequested += reason =>
        {
            tracker.OnSummary(LogLevel.Warning, $"Bağlantı bot kuralıyla kesiliyor: {reason}. Yeniden giriş yapılmayacak.");
            tracker.NoteStopRequest(new CommandSource(null, $"Worker › Bot kuralı: {reason}"), $"bot kuralı: {reason}");
            tracker.OnState(SessionState.Stopping, $"bot kuralı: {reason}");
            _stopSession.Cancel();
        };

        _conditions = new ConditionHost(game, bot, tracker);

        // Oyun bağlantısı kapanınca bot durdurulur.
        game.Detached += (_, reason) => bot.Stop($"oyun bağlantısı kapandı ({reason})");

        // The initial bot status reports the bot as off with no capabilities until settings or a
        // command start it.
        tracker.OnBot(false, "Bot kapalı (yalnız giriş).", EngineCapability.None);
        // Oturum oyun içi durumdan çıkınca çalışan bot durdurulur.
        tracker.StatusChanged += s => { if (s.BotRunning && s.State != SessionState.InGame) bot.Stop($"oturum '{SessionStateText.ToTurkish(s.State)}' durumuna geçti"); };

        // Oturum, durdurma isteği veya lisansın sona ermesiyle iptal edilir.
        var supervisor = new SessionSupervisor(profile, tracker, null, null, null, null, this, game, null);
        // The linked token cancels the session on either a stop request or license expiry, and the
        // license is disposed when the run ends.
        _run = Task.Run(async () =>
        {
            await using (license)
            using (var life = CancellationTokenSource.CreateLinkedTokenSource(_stopSession.Token, license.Expired))
                return await supervisor.RunAsync(life.Token).ConfigureAwait(false);
        });
        // Completion of the run triggers OnFinished, whether the run ended normally, faulted or
        // was cancelled.
        _run.ContinueWith(_ => OnFinished(tracker), TaskScheduler.Default);
    }

    private void OnFinished(StatusTracker tracker)
    {
        // Recorded for the accept loop's linger deadline.
        _finishedUtc = DateTime.UtcNow;
        tracker.MarkWorkerExiting();
        // Aracı bağlı değilse kapanış, aracı yeniden bağlanıp son durumu aldığında planlanır.
        if (_agent is not null) ScheduleShutdown();
    }

    /// <summary>
    /// The 3-second delay gives the send loop time to deliver the final status before _shutdown
    /// ends the accept and serve loops.
    /// </summary>
    private void ScheduleShutdown()
    {
        // Son durumun gönderim kuyruğundan aracıya ulaşması için kısa bir süre tanınır.
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => _shutdown.Cancel(), TaskScheduler.Default);
    }

    /// <summary>
    /// Kanal tek okuyuculu; yalnız bu döngü aracıya yazar. Bağlantı kopunca gönderim
    /// sessizce bırakılır, oyun yürütmesi durmaz. Sıra: günlük, durum, dünya karesi,
    /// paketler.
    /// </summary>
    private async Task SendLoopAsync()
    {
        var reader = _outbox.Reader;
        var logs = new List<LogEntry>(256);
        var packets = new List<PacketBatchMessage>();
        // WaitToReadAsync returns false only after RunAsync completes the writer and the outbox is
        // empty, which ends this loop.
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            await _sendGate.WaitAsync().ConfigureAwait(false);
            SessionStatus? status = null;
            WorldSnapshotMessage? world = null;
            // Drains one batch: log entries accumulate until there are 200 or more, packet batches
            // stop at 16, and only the latest status and world frame read in the pass are kept.
            // For example, three status changes read in one pass reach the agent as a single
            // status message.
            while (logs.Count < 200 && packets.Count < 16 && reader.TryRead(out var message))
            {
                switch (message)
                {
                    case LogBatchMessage batch:
                        logs.AddRange(batch.Entries);
                        break;
                    case SessionStatusMessage statusMessage:
                        status = statusMessage.Status;
                        break;
                    case WorldSnapshotMessage worldMessage:
                        // Son kare geç bağlanan aracı için de saklanır.
                        world = worldMessage;
                        // Cached even when no agent is attached, so the attach replay can send it.
                        _lastWorld = worldMessage;
                        break;
                    case PacketBatchMessage packet:
                        packets.Add(packet);
                        break;
                }
            }
            var agent = _agent;
            // With no agent attached, the drained messages are discarded. Only the tracker's own
            // log buffer, its current status and _lastWorld remain for a later replay.
            if (agent is null) _sendGate.Release();
            else
            {
                try
                {
                    // Sends in the order log, status, world, packets, each without cancellation. A
                    // broken pipe throws, and the rest of this batch is dropped.
                    if (logs.Count > 0)
                        await agent.SendAsync(new LogBatchMessage(logs.ToArray()), CancellationToken.None).ConfigureAwait(false);
                    if (status is not null)
                    {
                        await agent.SendAsync(new SessionStatusMessage(status), CancellationToken.None).ConfigureAwait(false);
                        // Worker'ın çıkmakta olduğunu bildiren durum aracıya ulaştı.
                        if (!status.WorkerRunning) _finalDelivered = true;
                    }
                    if (world is not null)
                        await agent.SendAsync(world, CancellationToken.None).ConfigureAwait(false);
                    foreach (var batch in packets)
                        await agent.SendAsync(batch, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
                finally { _sendGate.Release(); }
            }
            // The 50 ms pause lets more messages queue up, so the next pass sends them in fewer,
            // larger batches.
            logs.Clear(); packets.Clear(); await Task.Delay(50).ConfigureAwait(false);
            world = null;
            status = null;
        }
    }

    /// <summary>
    /// Karakter seçimini aracıdan ister; yanıt istek kimliğiyle eşleştirilir. İptal
    /// edilirse bekleyen istek kaldırılır.
    /// </summary>
    public Task<string?> ChooseAsync(Guid requestId, string? wanted, IReadOnlyList<CharacterInfo> available, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that completing the task from the pipe receive loop
        // does not run the waiting session code on that thread.
        var waiter = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _choices[requestId] = waiter;
        // Cancellation removes the entry and cancels the task. If the reply has already removed
        // it, nothing happens.
        cancellationToken.Register(() =>
        {
            if (_choices.TryRemove(requestId, out var pending)) pending.TrySetCanceled(cancellationToken);
        });
        return waiter.Task;
    }

}
