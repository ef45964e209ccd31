/*
 * Runs the agent side of a session manager: it keeps one WorkerHost per profile ID, admits start
 * requests through a login queue that a background pump drains under a concurrency limit, and
 * forwards bot, game and character-choice commands to running workers. Every command goes through
 * ExecuteAsync, which deduplicates by command ID and content fingerprint before DispatchAsync
 * picks a handler. Each connected manager gets a ManagerLink whose bounded outbox receives
 * broadcasts of status, logs, worlds and stats. StartAsync must run before the queue pump and
 * stats loop exist, and DisposeAsync cancels both through the shared _cts.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

public sealed class AgentHub : IAsyncDisposable
{
    /// <summary>
    /// Keyed by profile ID, so a profile has at most one host; Start replaces an inactive entry for
    /// the same profile rather than adding another.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WorkerHost> _hosts = new();
    /// <summary>
    /// In-memory log history that assigns sequence numbers; managers catch up from it on attach and
    /// RecentLogs reads from it.
    /// </summary>
    private readonly LogRingBuffer _logs = new(20000);
    private readonly RotatingFileLog _file;
    /// <summary>
    /// Remembers recent command IDs with their fingerprints so a repeated ID is answered from the
    /// cache instead of running again.
    /// </summary>
    private readonly CommandCache _commands = new(2000);
    /// <summary>
    /// Holds hosts waiting to launch; read and written only under _startGate, together with the
    /// duplicate check in Start.
    /// </summary>
    private readonly Queue<WorkerHost> _queue = new();
    /// <summary>
    /// Makes the is-active check, the host insert and the enqueue in Start atomic against the
    /// pump's dequeue and its count of logins in progress.
    /// </summary>
    private readonly object _startGate = new();
    /// <summary>
    /// Also used as the lock that orders broadcasts against a manager's attach snapshot, so every
    /// access goes through lock (_managers).
    /// </summary>
    private readonly List<ManagerLink> _managers = [];
    /// <summary>
    /// Starts at zero; Start and OnWorkerStatus release it to wake the queue pump early instead of
    /// waiting out its one-second poll.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    /// <summary>
    /// Shared shutdown signal for the queue pump, the stats loop and every manager connection,
    /// cancelled only in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _queuePump;
    private Task? _statsLoop;
    /// <summary>
    /// Incremented per manager connection only to give each link a distinct number in its trace
    /// text.
    /// </summary>
    private long _linkSeq;

    public AgentHub(AgentOptions options)
    {
        Options = options;
        Registry = new SessionRegistry(options.RegistryPath);
        // The size argument is 10 MiB (10 × 1024 × 1024); AppPaths.Ensure is called on the log
        // directory before the log is opened.
        _file = new RotatingFileLog(AppPaths.Ensure(options.LogDirectory), "agent", 10485760L, 14);
    }

    public AgentOptions Options { get; }
    internal SessionRegistry Registry { get; }

    public string DisplayName => Options.Config.DisplayName;
    public Guid InstanceId { get; } = Guid.NewGuid();
    public DisconnectCounter Disconnects { get; } = new();
    /// <summary>
    /// Locks the list because ServeManagerAsync adds and removes links from other threads.
    /// </summary>
    public int ConnectedManagers { get { lock (_managers) return _managers.Count; } }

    /// <summary>Durum değişince (tray/monitör yenilensin diye).</summary>
    public event Action? Changed;

    public async Task StartAsync()
    {
        // Logged before reattachment so the startup line comes ahead of any messages produced by
        // reattached hosts.
        AgentLog(LogLevel.Info, "-", $"Agent başlatıldı ({DisplayName}, sürüm {Options.Version}); eşzamanlı giriş sınırı {Options.Config.MaxConcurrentLogins}.");
        // Önceki çalışmadan kalan worker'lara yeniden bağlan.
        foreach (var entry in Registry.Load())
        {
            // Entries that cannot be reattached come back null and are skipped, so they never
            // enter _hosts.
            var reattached = await WorkerHost.ReattachAsync(this, entry).ConfigureAwait(false);
            if (reattached != null) _hosts[reattached.ProfileId] = reattached;
        }
        // Both loops start only after reattachment, so the pump's first count of active logins
        // already includes reattached workers.
        _queuePump = Task.Run(QueuePumpAsync);
        _statsLoop = Task.Run(StatsLoopAsync);
    }

    /// <summary>
    /// A fresh sorted copy per read, safe to hand to a snapshot message while _hosts keeps
    /// changing.
    /// </summary>
    public IReadOnlyList<SessionStatus> Sessions =>
        _hosts.Values.Select(h => h.Status).OrderBy(s => s.ProfileName).ToList();

    /// <summary>
    /// The leading 1 is passed unchanged with the agent ID, name, version, login limit and this
    /// run's InstanceId; managers compare that InstanceId on reattach to decide whether their last
    /// log sequence still applies.
    /// </summary>
    public HelloAckMessage CreateHelloAck() => new(1,
        Options.Config.AgentId, DisplayName, Options.Version,
        Options.Config.MaxConcurrentLogins, InstanceId);

    /// <summary>
    /// Aynı komut kimliği tek kez uygulanır; farklı içerikle yeniden kullanılan
    /// kimlik reddedilir.
    /// </summary>
    public Task<CommandResultMessage> ExecuteAsync(CommandMessage command) => ExecuteAsync(command, null);

    /// <summary>
    /// Dispatch runs inside the cache call, so a command ID already present never reaches a handler
    /// twice; via only adds text to the logs.
    /// </summary>
    public async Task<CommandResultMessage> ExecuteAsync(CommandMessage command, string? via)
    {
        var fingerprint = Fingerprint(command);
        var result = await _commands.ExecuteAsync(command.CommandId, fingerprint, () => DispatchAsync(command, via)).ConfigureAwait(false);
        if (result.Duplicate)
        {
            // A conflicting reuse is told apart from a plain repeat only by the message text, which
            // CommandCache sets to CommandCache.ConflictMessage.
            if (result.Message == CommandCache.ConflictMessage)
                // Güvenlik sınırı: aynı kimlik farklı içerikle yeniden kullanıldı.
                AgentLog(LogLevel.Warning, "-", $"Çakışan komut kimliği reddedildi ({command.GetType().Name}); {Trace(command, via)}.");
            else
                AgentLog(LogLevel.Debug, "-", $"Tekrar iletilen komut ({command.GetType().Name}) tek kez uygulandı; {Trace(command, via)}.");
        }
        // A duplicate returns the cached or conflict result as-is, and callers cannot tell it from
        // a fresh one except by its Duplicate flag.
        return result;
    }

    /// <summary>
    /// Serializes with the runtime type so derived-command fields count toward the fingerprint,
    /// then hashes the JSON with SHA-256 and hex-encodes it; the same ID carrying any changed field
    /// gives a different string.
    /// </summary>
    private static string Fingerprint(CommandMessage command)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(command, command.GetType(), FramedJsonChannel.JsonOptions)));

    /// <summary>
    /// Start is synchronous and only enqueues, while the awaited branches finish their work, so a
    /// start result means queued and a stop result means the stop completed.
    /// </summary>
    private async Task<CommandResultMessage> DispatchAsync(CommandMessage command, string? via) => command switch
    {
        StartSessionCommand start => Start(start.CommandId, start.Profile, Trace(start, via)),
        StopSessionCommand stop => await StopAsync(stop, via).ConfigureAwait(false),
        RestartSessionCommand restart => await RestartAsync(restart, via).ConfigureAwait(false),
        KillClientCommand kill => new CommandResultMessage(kill.CommandId, false, "Kill Client bu sürümde desteklenmiyor: motor yalnız doğrudan clientless oturum açar, grafik istemci yönetmez.", false),
        StopAllCommand all => await StopAllAsync(Source(all), $"Tümünü durdur ({Trace(all, via)})").ConfigureAwait(false),
        BotCommand bot => await ForwardBotAsync(bot, via).ConfigureAwait(false),
        GameCommand game => await ForwardGameAsync(game, via).ConfigureAwait(false),
        CharacterChoiceCommand choice => await ForwardCharacterChoiceAsync(choice, via).ConfigureAwait(false),
        _ => new CommandResultMessage(command.CommandId, false, "Bilinmeyen komut."),
    };

    // Her komutun kökeni izlenebilir: komut kimliği + köken + zaman.
    internal static CommandSource Source(CommandMessage command)
        => new(command.CommandId, command.Origin ?? (command as GameCommand)?.Args.Origin, command.RequestedUtc);

    /// <summary>
    /// Clamping to zero keeps a requester clock ahead of the agent from printing a negative
    /// latency; a request stamped 120 ms ago reads "Agent'a 120 ms".
    /// </summary>
    internal static string Trace(CommandMessage command, string? via)
    {
        var source = Source(command);
        var s = source.Display + (command.RequestedUtc is { } t
            ? $", istek {t.ToLocalTime():HH:mm:ss.fff} (Agent'a {Math.Max(0, (DateTime.UtcNow - t).TotalMilliseconds):0} ms)"
            : ", istek zamanı belirtilmedi");
        // via is the manager link label such as "pipe #3" and is appended only when the command
        // arrived over a connection.
        return via == null ? s : s + ", " + via;
    }

    private async Task<CommandResultMessage> ForwardCharacterChoiceAsync(CharacterChoiceCommand choice, string? via)
    {
        // Queued hosts are rejected even though they count as active, because their worker process
        // has not been launched yet.
        if (!_hosts.TryGetValue(choice.ProfileId, out var host) || !host.IsActive || host.Queued)
            return new CommandResultMessage(choice.CommandId, false,
                "Bu hesabın çalışan bir oturumu yok; karakter seçimi iletilmedi.");
        // A null CharacterName is forwarded unchanged and is logged as "iptal".
        var ok = await host.SendToWorkerAsync(new WorkerCharacterChoiceMessage(choice.RequestId, choice.CharacterName)).ConfigureAwait(false);
        AgentLog(ok ? LogLevel.Info : LogLevel.Warning, host.ProfileName,
            (ok ? $"Karakter seçimi worker'a iletildi ({choice.CharacterName ?? "iptal"})" : "Karakter seçimi iletilemedi: worker borusu bağlı değil") + "; " + Trace(choice, via) + ".");
        return new CommandResultMessage(choice.CommandId, ok, ok ? "Karakter seçimi iletildi." : "Worker'a ulaşılamadı.");
    }

    private async Task<CommandResultMessage> ForwardBotAsync(BotCommand bot, string? via)
    {
        if (!_hosts.TryGetValue(bot.ProfileId, out var host) || !host.IsActive || host.Queued)
        {
            AgentLog(LogLevel.Warning, "-", $"Bot komutu ({bot.Action}) iletilmedi: hesabın çalışan oturumu yok; {Trace(bot, via)}.");
            return new CommandResultMessage(bot.CommandId, false, "Bu hesabın çalışan bir oturumu yok; bot komutu iletilmedi.");
        }
        // The worker message copies the command ID, origin and request time so the worker can
        // report against the same command.
        var ok = await host.SendToWorkerAsync(new WorkerBotMessage(bot.Action, bot.Settings) { CommandId = bot.CommandId, Origin = bot.Origin, RequestedUtc = bot.RequestedUtc })
            .ConfigureAwait(false);
        AgentLog(ok ? LogLevel.Info : LogLevel.Warning, host.ProfileName,
            (ok ? $"Bot komutu worker'a iletildi ({bot.Action})" : $"Bot komutu iletilemedi ({bot.Action}): worker borusu bağlı değil") + "; " + Trace(bot, via) + ".");
        return new CommandResultMessage(bot.CommandId, ok,
            ok ? "Komut worker'a iletildi; sonuç bot durumunda ve logda görünür." : "Worker'a ulaşılamadı; komut iletilmedi.");
    }

    private async Task<CommandResultMessage> ForwardGameAsync(GameCommand game, string? via)
    {
        if (!_hosts.TryGetValue(game.ProfileId, out var host) || !host.IsActive || host.Queued)
            return new CommandResultMessage(game.CommandId, false, "Bu hesabın çalışan bir oturumu yok; oyun eylemi iletilmedi.");
        // Game actions need the InGame state on top of a running worker; a session still logging
        // in gets a failure naming its current state.
        if (host.Status.State != SessionState.InGame)
            return new CommandResultMessage(game.CommandId, false,
                "Oturum 'Oyunda' değil (" + SessionStateText.ToTurkish(host.Status.State) + "); oyun eylemi iletilmedi.");
        // The with-expression copies Args, stamps the command ID and keeps an origin already set
        // on Args, falling back to the command's own origin.
        var ok = await host.SendToWorkerAsync(new WorkerGameMessage(game.Action, game.Args with
        {
            CommandId = game.CommandId,
            Origin = game.Args.Origin ?? game.Origin,
        })).ConfigureAwait(false);
        AgentLog(ok ? LogLevel.Info : LogLevel.Warning, host.ProfileName,
            $"Oyun komutu {(ok ? "worker'a iletildi" : "iletilemedi")} ({game.Action}); {Trace(game, via)}.");
        return new CommandResultMessage(game.CommandId, ok, ok ? "Eylem worker'a iletildi; sunucu sonucu eylem kaydında görünür." : "Worker'a ulaşılamadı.");
    }

    /// <summary>
    /// Worker world snapshots and packet batches are relayed to subscribed managers without being
    /// stored here.
    /// </summary>
    internal void OnWorkerWorld(WorldSnapshotMessage world) => Broadcast(world);
    internal void OnWorkerPackets(PacketBatchMessage packets) => Broadcast(packets);

    /// <summary>
    /// Aktif oturumların son dünya görüntüleri.
    /// </summary>
    public IReadOnlyList<WorldSnapshotMessage> LastWorlds()
        => _hosts.Values.Where(h => h.IsActive && h.LastWorld != null).Select(h => h.LastWorld!).ToList();

    /// <summary>
    /// An empty ComputerName is filled with the agent's display name before validation, so
    /// validation never fails on that field alone.
    /// </summary>
    private CommandResultMessage Start(Guid commandId, SessionProfile profile, string? trace = null)
    {
        if (string.IsNullOrWhiteSpace(profile.ComputerName)) profile = profile with { ComputerName = DisplayName };
        var errors = profile.Validate();
        if (errors.Count > 0) return new CommandResultMessage(commandId, false, "Profil geçersiz: " + string.Join(" ", errors));
        WorkerHost host;
        lock (_startGate)
        {
            // Aynı hesaptan iki oturum asla açılmaz.
            if (_hosts.TryGetValue(profile.ProfileId, out var existing) && existing.IsActive)
                return new CommandResultMessage(commandId, false, $"{profile.ProfileName} zaten {(existing.Queued ? "giriş kuyruğunda" : "çalışıyor")}; ikinci oturum açılmadı.");
            // The new host is created queued, so the concurrency limit is applied later by the
            // pump rather than here.
            host = WorkerHost.CreateQueued(this, profile);
            _hosts[profile.ProfileId] = host;
            _queue.Enqueue(host);
        }
        AgentLog(LogLevel.Info, profile.ProfileName, "Başlatma isteği alındı; giriş kuyruğuna eklendi" + (trace == null ? string.Empty : " (" + trace + ")") + ".");
        // Published outside the lock; the status broadcast lets managers see the queued state
        // before launch, and if that state is not a logging-in one it also releases the pump.
        OnWorkerStatus(host);
        // A second release in addition to any from OnWorkerStatus; extra releases only make the
        // pump loop once more and find nothing.
        _queueSignal.Release();
        return new CommandResultMessage(commandId, true, "Giriş kuyruğuna eklendi.");
    }

    private async Task<CommandResultMessage> StopAsync(StopSessionCommand stop, string? via)
    {
        // An unknown profile and an inactive host both count as success, so a repeated stop never
        // reports failure.
        if (!_hosts.TryGetValue(stop.ProfileId, out var host) || !host.IsActive)
        {
            // Çalışmıyorsa durum zaten hedef ve tekrarlı komut zararsız.
            AgentLog(LogLevel.Info, "-", $"Durdurma isteği: oturum zaten çalışmıyor; {Trace(stop, via)}.");
            return new CommandResultMessage(stop.CommandId, true, "Oturum zaten çalışmıyor.");
        }
        AgentLog(LogLevel.Info, host.ProfileName, $"Durdurma isteği alındı; {Trace(stop, via)}.");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Waits for the stop with a 20-second budget; the log below then says whether the worker
        // process actually exited within it.
        await host.StopAsync("Manager durdurdu", TimeSpan.FromSeconds(20), Source(stop)).ConfigureAwait(false);
        AgentLog(LogLevel.Info, host.ProfileName,
            $"Durdurma isteği sonuçlandı ({watch.ElapsedMilliseconds} ms; worker {(host.Exited ? "kapandı" : "kapanmadı")}); komut {stop.CommandId.ToString()[..8]}.");
        return new CommandResultMessage(stop.CommandId, true, "Durduruldu.");
    }

    private async Task<CommandResultMessage> RestartAsync(RestartSessionCommand restart, string? via)
    {
        var trace = Trace(restart, via);
        AgentLog(LogLevel.Info, restart.Profile.ProfileName, $"Yeniden başlatma isteği alındı; {trace}.");
        // After the stop the host is inactive, so the is-active check inside Start lets the new
        // queued host replace it.
        if (_hosts.TryGetValue(restart.Profile.ProfileId, out var host) && host.IsActive)
            await host.StopAsync("Yeniden başlatma", TimeSpan.FromSeconds(20), Source(restart)).ConfigureAwait(false);
        return Start(restart.CommandId, restart.Profile, trace);
    }

    private async Task<CommandResultMessage> StopAllAsync(CommandSource source, string description)
    {
        // Snapshotted first; a host started while these stops run is not stopped.
        var active = _hosts.Values.Where(h => h.IsActive).ToList();
        AgentLog(LogLevel.Info, "-", $"{description}: {active.Count} oturum.");
        await Task.WhenAll(active.Select(h => h.StopAsync("Tümünü durdur", TimeSpan.FromSeconds(20), source))).ConfigureAwait(false);
        // Stop-all sources without a command ID report Guid.Empty; the count is the number of
        // hosts targeted, not the number confirmed stopped.
        return new CommandResultMessage(source.CommandId ?? Guid.Empty, true, $"{active.Count} oturum durduruldu.");
    }

    private async Task QueuePumpAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // The one-second timeout turns the wait into a poll, so a slot freed without a signal
            // is still noticed.
            try { await _queueSignal.WaitAsync(TimeSpan.FromSeconds(1), _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Drains as many queued hosts as the limit allows before waiting again; each pass
            // launches at most one host.
            while (!_cts.IsCancellationRequested)
            {
                WorkerHost? next = null;
                lock (_startGate)
                {
                    // Girişi süren worker'lar sayılır; eşzamanlı giriş sınırı aşılmaz.
                    // Worker'suz kuyruk kaydı (PendingProfile == null) başlatmaya aday
                    // DEĞİL, atlanır.
                    var activeStarts = _hosts.Values.Count(h => !h.Queued && !h.Exited && h.Identity != null
                                                              && SessionStateText.IsLoggingIn(h.Status.State));
                    // Math.Max keeps at least one login slot when the configured limit is zero or
                    // negative; with a limit of 2 and one host logging in, exactly one more
                    // launches per pass.
                    while (_queue.Count > 0 && next == null && activeStarts < Math.Max(1, Options.Config.MaxConcurrentLogins))
                    {
                        var candidate = _queue.Dequeue();
                        // Dequeued entries that are no longer queued, or that have no pending
                        // profile, are dropped without being re-queued; a cancelled or replaced
                        // start leaves such an entry.
                        if (candidate.Queued && candidate.PendingProfile != null)
                        {
                            // Cleared under the lock so the host stops counting as queued before
                            // launch begins.
                            candidate.Queued = false;
                            next = candidate;
                        }
                    }
                }
                // Nothing eligible or no free slot: go back to waiting for a signal or the next
                // poll.
                if (next == null) break;
                try { await next.LaunchAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // A host that already exited during launch needs no cleanup and the pump moves
                    // to the next candidate.
                    if (next.Exited) continue;
                    AgentLog(LogLevel.Error, next.ProfileName, "Worker başlatılamadı: " + ex.Message);
                    // Kuyruk kaydı HİÇ worker'a bağlanamadıysa (spawn kurulmadı):
                    if (next.Identity == null) { next.CancelQueued("Worker başlatılamadı: " + ex.Message, true); continue; }
                    // A partly started worker is stopped with a shorter 5-second budget and an
                    // agent-side source naming the launch failure.
                    await next.StopAsync("Başlatma hatası", TimeSpan.FromSeconds(5), new CommandSource(null, "Agent › Worker başlatılamadı (başlatma hatası)", null)).ConfigureAwait(false);
                }
            }
        }
    }

    internal SessionStatus StampDisconnects(SessionStatus status) => Disconnects.Stamp(status);

    internal void OnWorkerStatus(WorkerHost host)
    {
        Broadcast(new SessionStatusMessage(host.Status));
        // Any state outside logging in may have freed a login slot, so the pump is woken to
        // re-check the queue.
        if (!SessionStateText.IsLoggingIn(host.Status.State)) _queueSignal.Release();
        // Raised on the caller's thread, the worker-host callback path; subscribers receive no
        // arguments.
        Changed?.Invoke();
    }

    /// <summary>
    /// Worker entries are re-sequenced by the agent ring buffer so managers see one ordered
    /// sequence across workers and the agent.
    /// </summary>
    internal void OnWorkerLogs(WorkerHost host, IReadOnlyList<LogEntry> entries)
    {
        var published = new List<LogEntry>(entries.Count);
        foreach (var entry in entries)
        {
            var withSequence = _logs.Append(entry);
            _file.Write(withSequence.Format());
            published.Add(withSequence);
        }
        Broadcast(new LogBatchMessage(published));
    }

    public void AgentLog(LogLevel level, string profile, string message)
    {
        // The two nulls fill the remaining entry fields, which agent-originated lines leave unset.
        var entry = _logs.Add(DateTime.UtcNow, level, DisplayName, profile, message, null, null);
        _file.Write(entry.Format());
        Broadcast(new LogBatchMessage([entry]));
    }

    /// <summary>
    /// Everything after LastSequence minus count: with LastSequence 500 and count 100 this returns
    /// entries 401 onward; a count past the start clamps to sequence 0.
    /// </summary>
    public IReadOnlyList<LogEntry> RecentLogs(int count)
        => _logs.After(Math.Max(0, _logs.LastSequence - count), int.MaxValue);

    // ------------------------------------------------------------------ manager bağlantıları

    private sealed class ManagerLink
    {
        /// <summary>
        /// Shared with ServeManagerAsync, which also sends pings and command results on it
        /// directly, outside this outbox.
        /// </summary>
        private FramedJsonChannel channel;
        private readonly System.Threading.Channels.Channel<IpcMessage> _outbox;
        /// <summary>
        /// Volatile because Broadcast reads it from other threads while the connection loop sets it
        /// on attach.
        /// </summary>
        public volatile bool Subscribed;

        public ManagerLink(FramedJsonChannel channel)
        {
            // A capacity of 50000 with DropOldest means writes never block a broadcaster; a
            // stalled manager loses its oldest queued messages instead.
            this.channel = channel;
            // Yavaş bağlantı: kuyruk dolunca en eski bildirimler düşürülür.
            _outbox = System.Threading.Channels.Channel.CreateBounded<IpcMessage>(new System.Threading.Channels.BoundedChannelOptions(50000)
            { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest, SingleReader = true });
        }

        /// <summary>Yalnız abone olmuş bağlantının kuyruğuna yazar.</summary>
        public void Enqueue(IpcMessage message) { if (Subscribed) _outbox.Writer.TryWrite(message); }

        /// <summary>
        /// Completing the writer lets ReadAllAsync end once the outbox drains, which ends
        /// RunSenderAsync without cancellation.
        /// </summary>
        public void Complete() => _outbox.Writer.TryComplete();

        public async Task RunSenderAsync(CancellationToken cancellationToken)
        {
            // Send failures and cancellation end the loop quietly; the receive loop in
            // ServeManagerAsync handles teardown.
            try { await foreach (var m in _outbox.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false)) await channel.SendAsync(m, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.IO.IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Bağlanan bir Manager kanalına (yerel boru ya da kimliği doğrulanmış uzak bağlantı) kanal kapanana dek
    /// hizmet eder. Manager'ın merhabası (<see cref="AgentAttachMessage"/>, elindeki son günlük sırasıyla)
    /// tanıtımla yanıtlanır; ardından kaçırdığı günlükler, oturum görüntüsü ve son dünyalar gider ve bağlantı
    /// yayına abone olur. Komutlar <see cref="ExecuteAsync(CommandMessage, string?)"/> ile yürütülür, ping'e
    /// pong döner.
    /// </summary>
    public async Task ServeManagerAsync(FramedJsonChannel channel, string via, CancellationToken cancellationToken)
    {
        // The link is listed at once but stays unsubscribed, so broadcasts are skipped until the
        // manager's attach message arrives.
        var link = new ManagerLink(channel);
        var trace = $"{via} #{Interlocked.Increment(ref _linkSeq)}";
        lock (_managers) _managers.Add(link);
        AgentLog(LogLevel.Info, "-", $"Manager bağlandı ({trace}).");
        Changed?.Invoke();
        // Linked to both the caller's token and agent shutdown, so either one ends this
        // connection.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var sender = Task.Run(() => link.RunSenderAsync(cts.Token));
        try
        {
            // A null message ends the loop normally and falls through to the cleanup in finally.
            while (await channel.ReceiveAsync(cts.Token).ConfigureAwait(false) is { } message)
            {
                switch (message)
                {
                    case AgentAttachMessage hello:
                        // Abonelik ve ilk görüntü aynı kilit altında kuyruğa girer; sonraki her yayın görüntüden sonra gelir.
                        lock (_managers)
                        {
                            // Subscribing and queuing the snapshot under the same lock that
                            // Broadcast takes means no broadcast can land between them or ahead of
                            // the snapshot.
                            link.Subscribed = true;
                            link.Enqueue(CreateHelloAck());
                            // Başka bir Agent örneğinin sırası buradaki günlükte geçmez: günlük baştan gider.
                            var after = hello.AgentInstance == InstanceId ? hello.LastLogSequence : 0;
                            // Sent in batches of 200 entries per message.
                            foreach (var chunk in _logs.After(after).Chunk(200)) link.Enqueue(new LogBatchMessage(chunk));
                            link.Enqueue(new SessionSnapshotMessage(Sessions));
                            foreach (var world in LastWorlds()) link.Enqueue(world);
                        }
                        break;
                    case PingMessage ping:
                        // Answered directly on the channel, so pongs bypass the outbox queue.
                        await channel.SendAsync(new PongMessage(ping.Ticks), cts.Token).ConfigureAwait(false);
                        break;
                    case CommandMessage command:
                        // Uzun süren komut (durdurma 20 sn'ye dek) okumayı bekletmez.
                        _ = Task.Run(async () =>
                        {
                            CommandResultMessage result;
                            try { result = await ExecuteAsync(command, trace).ConfigureAwait(false); }
                            catch (Exception ex) { result = new CommandResultMessage(command.CommandId, false, "Komut yürütülemedi: " + ex.Message); }
                            // Send failures from a closed connection are swallowed; the result is
                            // lost with the link.
                            try { await channel.SendAsync(result, cts.Token).ConfigureAwait(false); }
                            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
                        });
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException
            or ObjectDisposedException or JsonException) { }
        finally
        {
            // Removed first so no broadcast can enqueue after Complete; Enqueue would fail
            // quietly, but this keeps the dead link out of the list.
            lock (_managers) _managers.Remove(link);
            link.Complete();
            cts.Cancel();
            // The sender must finish before the channel is disposed, or it could write to a
            // disposed channel.
            await sender.ConfigureAwait(false);
            await channel.DisposeAsync().ConfigureAwait(false);
            AgentLog(LogLevel.Info, "-", $"Manager bağlantısı kapandı ({trace}).");
            Changed?.Invoke();
        }
    }

    private void Broadcast(IpcMessage message)
    {
        // Holding the lock during enqueue is what orders broadcasts against an attach snapshot;
        // each Enqueue is a non-blocking TryWrite, so the lock is held briefly.
        lock (_managers) foreach (var link in _managers) link.Enqueue(message);
    }

    private async Task StatsLoopAsync()
    {
        // CPU time per PID from the previous tick; a PID missing here contributes no delta on its
        // first tick.
        var previous = new Dictionary<int, TimeSpan>();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var lastElapsed = TimeSpan.Zero;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                // Includes the agent's own process, and Distinct keeps a PID from being counted
                // twice.
                var pids = _hosts.Values.Where(h => h.Identity != null && !h.Exited).Select(h => h.Identity!.Pid).Append(Environment.ProcessId).Distinct().ToList();
                var delta = TimeSpan.Zero;
                long memory = 0;
                var current = new Dictionary<int, TimeSpan>();
                foreach (var pid in pids)
                {
                    try
                    {
                        using var process = System.Diagnostics.Process.GetProcessById(pid);
                        var cpu = process.TotalProcessorTime;
                        current[pid] = cpu;
                        // Example: 2500 ms of new CPU over a 5000 ms tick on 4 cores gives 2500 /
                        // (5000 × 4) × 100 = 12.5 percent.
                        if (previous.TryGetValue(pid, out var old)) delta += cpu - old;
                        memory += process.WorkingSet64;
                    }
                    catch (Exception) { } // süreç kapandı; bir sonraki tur temizlenir
                }
                var elapsed = stopwatch.Elapsed - lastElapsed;
                lastElapsed = stopwatch.Elapsed;
                previous = current;
                // Divides by core count so a fully used machine reads about 100 rather than 100 ×
                // cores; a non-positive interval yields 0.
                var cpuPercent = elapsed.TotalMilliseconds <= 0 ? 0 : delta.TotalMilliseconds / (elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
                // Counts launched, not-exited workers, while inGame counts hosts by reported state
                // whether or not they exited.
                var active = _hosts.Values.Count(h => h.Identity != null && !h.Exited);
                var inGame = _hosts.Values.Count(h => h.Status.State == SessionState.InGame);
                Broadcast(new AgentStatsMessage(DateTime.UtcNow, Math.Round(cpuPercent, 1), memory, active, inGame));
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops both loops and every manager connection linked to _cts.
        _cts.Cancel();
        // Loop failures are ignored so shutdown always reaches the host detach and the file close.
        try { if (_queuePump != null) await _queuePump.ConfigureAwait(false); } catch { }
        try { if (_statsLoop != null) await _statsLoop.ConfigureAwait(false); } catch { }
        // Hosts are detached, not stopped; StartAsync's reattach path works from registry entries,
        // and each detach failure is ignored independently.
        foreach (var host in _hosts.Values) { try { await host.DetachAsync().ConfigureAwait(false); } catch { } }
        _file.Dispose();
    }

    /// <summary>Agent simge menüsünden kapatılırken: çalışan her şey durdurulur.</summary>
    public Task StopEverythingAsync() => StopAllAsync(new CommandSource(null, "Agent › Simge menüsü › Tüm oturumları durdur ve çık", DateTime.UtcNow), "Tümünü durdur (Agent simge menüsü)");

    /// <summary>
    /// Inserts a host directly, skipping validation, the duplicate check and the login queue.
    /// </summary>
    internal void AddHostForTests(WorkerHost host) => _hosts[host.ProfileId] = host;
}
