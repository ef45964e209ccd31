using Alrorex.Engine.Bot;
using Alrorex.Engine.Bot.Script;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace SyreTix;

// Attaches to the profile's live game session and answers manager requests
// (snapshot, packet stream, manual packet).
internal sealed class WorkerGameHost : IGameHost, IGameSessionSource
{
    /// <summary>
    /// Safety timeout only. Every Capture request with streaming on pushes the end to now + 45 s,
    /// so a manager that stops renewing stops receiving packets within 45 s.
    /// </summary>
    private static readonly TimeSpan CaptureLease = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan SummaryInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan SummaryRefresh = TimeSpan.FromSeconds(30);
    private readonly StatusTracker _tracker;
    private readonly Action<IpcMessage> _publish;
    private readonly Guid _profileId;
    private readonly Task<RefData> _refData;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _actionGate = new(1, 1);
    /// <summary>
    /// Written by the running action and read by a CancelAction on another call.
    /// </summary>
    private volatile CancellationTokenSource? _currentAction;
    private volatile GameSession? _session;
    private long _publishedRevision = -1;
    private DateTime _lastPublishUtc;
    private DateTime _lastStatsSaveUtc;
    private DateTime _captureUntilUtc = DateTime.MinValue;
    private readonly StatsStore _statsStore;
    private readonly DurabilityStore _durabilityStore;
    private const int PacketBatchSize = 400;
    /// <summary>
    /// Guards the tap id, the cursor and the lease end, shared by the tick loop and Capture
    /// requests.
    /// </summary>
    private readonly object _streamGate = new();
    private Guid _streamTapId;
    private long _streamSeq;
    private NotificationWatcher? _notificationWatcher;
    private DateTime _lastSummaryUtc = DateTime.MinValue;
    private DateTime _lastSummaryPublishUtc = DateTime.MinValue;
    private CharacterSummary? _lastSummaryKey;

    public WorkerGameHost(SessionProfile profile, StatusTracker tracker, Action<IpcMessage> publish)
    {
        _tracker = tracker;
        _publish = publish;
        _profileId = profile.ProfileId;
        _statsStore = new StatsStore(profile.ProfileId.ToString("N"));
        _durabilityStore = new DurabilityStore(profile.ProfileId.ToString("N"));
        JournalDirectory = Path.Combine(AppPaths.Root, "reports", "oyun-kayitlari");
        // Loaded off the constructor's thread. Awaiters go through GetRefDataAsync.
        _refData = Task.Run(() =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var data = RefDataLoader.Load(
                    profile.SilkroadDirectory,
                    AppPaths.Cache,
                    m => tracker.OnLog(LogLevel.Info, m));
                tracker.OnLog(LogLevel.Info,
                    $"Referans verisi hazır ({sw.ElapsedMilliseconds} ms): {data.SourceDescription}.");
                // The client directory is handed to the navigator only after a successful load.
                Alrorex.Engine.Bot.Navigation.Navigator.UseClientDirectory(profile.SilkroadDirectory);
                return data;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                tracker.OnLog(LogLevel.Error,
                    $"Referans verisi (Media.pk2) okunamadı: {ex.Message}. Canlı oyun verisi ve bot modülleri kapalı kalacak.");
                // A read failure completes the task with null instead of faulting it, so awaiters
                // receive null.
                return null!;
            }
        });
        // The loop stops when Dispose cancels _cts.
        _ = Task.Run(PublishLoopAsync);
    }

    // --- IGameHost ---

    // Folder for the session packet journals.
    public string JournalDirectory { get; }

    public GameSession? Session => _session;

    public Task<RefData> GetRefDataAsync(CancellationToken cancellationToken) =>
        _refData.WaitAsync(cancellationToken);
    public EngineCapability Capabilities =>
        _session?.World is { Ready: true } ? EngineCapability.All : EngineCapability.None;
    public Func<bool>? BotRunning { get; set; }

    // Live-gate check for typed game actions: null = send, otherwise the reason it was refused.
    public Func<GameAction, GameActionArgs, string?>? TestGate { get; set; }

    // Scroll use history for the snapshot's inventory table.
    public Func<IReadOnlyList<ScrollUseView>>? ScrollUses { get; set; }

    // Training status for the snapshot's inventory readout.
    public Func<TrainingStatusView?>? TrainingStatus { get; set; }

    public Func<IReadOnlyList<TaxiCustomerView>>? TaxiViews { get; set; }

    public Func<TaxiEditCommand, (bool Success, string Message)>? TaxiEdit { get; set; }

    public Func<bool>? CanStream { get; set; }

    // Notified with the live session on attach / the old session on detach.
    public event Action<GameSession>? Attached;
    public event Action<GameSession, string>? Detached;

    public void Attach(GameSession session)
    {
        _session = session;
        // Resetting to -1 makes the next tick publish the new session's world.
        _publishedRevision = -1;
        // Baseline with the persisted totals so a freshly attached engine (or a new worker)
        // shows the account's lifetime numbers instead of starting from zero.
        session.World.LoadStatsTotals(_statsStore.Load());
        // Önceki oturumlarda öğrenilen dayanıklılık azamileri yüklenir; yeni öğrenilenler dosyaya yazılır.
        session.World.AttachDurabilityMemory(_durabilityStore);
        // Attach can follow Attach without a Detach, so the previous watcher is dropped first.
        _notificationWatcher?.Dispose();
        _notificationWatcher = NotificationWatcher.Attach(session.World);
        _lastStatsSaveUtc = DateTime.UtcNow;
        session.World.Event += e =>
        {
            switch (e.Kind)
            {
                case WorldEventKind.Chat when e.Data is ChatView chat &&
                    chat.TypeCode is 2 or 3 or 7:
                    _tracker.OnLog(LogLevel.Info, "Sohbet " + e.Text);
                    break;
                case WorldEventKind.LevelUp:
                case WorldEventKind.AttackedByEntity:
                case WorldEventKind.Spawned when e.Data is EntityKind.Item:
                case WorldEventKind.Despawned when e.Data is EntityKind.Item:
                case WorldEventKind.Stats:
                case WorldEventKind.SkillLearned:
                case WorldEventKind.MasteryChanged:
                case WorldEventKind.ExpChanged:
                    _tracker.OnSummary(LogLevel.Info, e.Text);
                    break;
                case WorldEventKind.Died:
                case WorldEventKind.Revived:
                case WorldEventKind.Inventory:
                    // Storage deposits (the engine's "Depoya kondu" inventory event) are logged at
                    // Warning, the other kinds at Info.
                    _tracker.OnLog(e.Text.StartsWith("Depoya kondu", StringComparison.Ordinal) ? LogLevel.Warning : LogLevel.Info, e.Text);
                    break;
            }

            // These event kinds can change the alive state, so it is re-read after each.
            if (e.Kind is WorldEventKind.Died or WorldEventKind.Revived or WorldEventKind.HpMpChanged
                or WorldEventKind.LevelUp or WorldEventKind.AttackedByEntity)
            {
                _tracker.OnAlive(session.World.Read(
                    (player, _) => player?.State.Alive));
            }
        };
        // No world event has fired yet, so the alive state is seeded once here.
        _tracker.OnAlive(session.World.Read(
            (player, _) => player?.State.Alive));
        _tracker.OnCapabilities(Capabilities);
        _tracker.OnLog(LogLevel.Info,
            $"Canlı oyun verisi etkin; paket kaydı: {session.Journal?.Path ?? "kapalı"}.");
        Attached?.Invoke(session);
    }

    public void Detach(GameSession session, string reason)
    {
        SaveStats(session);
        // A late detach of an older session neither clears nor reports off a newer attached one;
        // its stats are still saved above.
        if (ReferenceEquals(_session, session))
        {
            _session = null;
            _notificationWatcher?.Dispose();
            _notificationWatcher = null;
            _tracker.OnCapabilities(EngineCapability.None);
            _tracker.OnAlive(null);
            _tracker.OnLog(LogLevel.Info, $"Canlı oyun verisi kapandı ({reason}).");
            // A snapshot carrying only the warning replaces the manager's last world view.
            _publish(new WorldSnapshotMessage(_profileId,
                new WorldSnapshot { Warnings = new[] { $"Oyun bağlantısı yok ({reason})." } }));
            Detached?.Invoke(session, reason);
        }
    }

    private async Task PublishLoopAsync()
    {
        // Activity is flushed every tick, with or without a session.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
        {
            _tracker.FlushActivity(DateTime.UtcNow);
            var session = _session;
            if (session is { World.Ready: true })
            {
                StreamPackets(session);
                // Periodic save, so totals survive a crash between attach and detach.
                if (DateTime.UtcNow - _lastStatsSaveUtc > TimeSpan.FromSeconds(30))
                {
                    SaveStats(session);
                }
                PublishSummary(session);
                var revision = session.World.Revision;
                var moving = session.World.Read((player, _) => player?.Motion.Moving == true);
                // Skips the publish only when the revision is unchanged, the player is standing
                // still and the last publish was under 5 s ago. A moving player is published every
                // 250 ms tick, and an idle one at least every 5 s.
                if (revision == _publishedRevision && !moving &&
                    DateTime.UtcNow - _lastPublishUtc < TimeSpan.FromSeconds(5))
                {
                    continue;
                }

                _publishedRevision = revision;
                _lastPublishUtc = DateTime.UtcNow;
                // Adds the host-side scroll, taxi and training views that the world snapshot
                // doesn't hold.
                _publish(new WorldSnapshotMessage(
                    _profileId,
                    session.World.Snapshot() with
                    {
                        ScrollUses = ScrollUses?.Invoke() ?? Array.Empty<ScrollUseView>(),
                        Taxi = TaxiViews?.Invoke() ?? Array.Empty<TaxiCustomerView>(),
                        Training = TrainingStatus?.Invoke()
                    }));
            }
        }
    }

    private void PublishSummary(GameSession s)
    {
        var now = DateTime.UtcNow;
        // Summaries are built at most every 5 s, whatever the tick rate.
        if (now - _lastSummaryUtc < SummaryInterval)
        {
            return;
        }
        _lastSummaryUtc = now;
        var summary = s.World.Summary(now);
        if (summary is null)
        {
            return;
        }
        var key = SummaryKey(summary);
        if (key == _lastSummaryKey &&
            now - _lastSummaryPublishUtc < SummaryRefresh)
        {
            return;
        }
        _lastSummaryKey = key;
        _lastSummaryPublishUtc = now;
        _tracker.OnCharacterSummary(summary);
    }

    /// <summary>
    /// Drops the timestamp and the elapsed seconds. A running clock alone then doesn't count as a
    /// change, and an unchanged summary is re-sent only every 30 s.
    /// </summary>
    internal static CharacterSummary SummaryKey(CharacterSummary s) => s with
    {
        Utc = default,
        Session = s.Session is { } c ? c with { Seconds = 0 } : null,
        Total = s.Total is { } t ? t with { Seconds = 0 } : null
    };

    // --- live packet streaming (manager Packet Tracer) ---

    // Drains new packets from the live tap and publishes them in small batches while a
    // capture lease is active. The master switch and manager connection can close the
    // lease immediately; the lease is only a safety timeout (see StartCapture).
    private void StreamPackets(GameSession s)
    {
        lock (_streamGate)
        {
            StreamPacketsLocked(s);
        }
    }

    private void StreamPacketsLocked(GameSession s)
    {
        // While CanStream is false the lease keeps running and the cursor stays put. Packets from
        // that stretch follow once streaming is allowed again, as far as the tap still returns
        // them.
        if (DateTime.UtcNow > _captureUntilUtc || CanStream?.Invoke() == false)
        {
            return;
        }
        var tap = s.Tap;
        if (_streamTapId != tap.Id)
        {
            // Sequence numbers belong to one tap. The old cursor means nothing against a new tap,
            // so the cursor restarts at its current end.
            _streamTapId = tap.Id; // character change: the new tap starts empty
            _streamSeq = tap.LastSeq;
        }
        // At most three batches per tick, so a large backlog reaches the manager progressively.
        for (var i = 0; i < 3; i++)
        {
            var records = tap.After(_streamSeq, PacketBatchSize);
            if (records.Count == 0)
            {
                return;
            }
            // The cursor moves to the last record handed out, so the next After call starts past
            // it and no record goes out twice.
            _streamSeq = records[^1].Seq;
            _publish(new PacketBatchMessage(_profileId, tap.Id, records, Backlog: false));
        }
    }

    // Arms (or keeps alive) a capture lease and, when asked, sends the recent backlog up to
    // the stream cursor without moving it.
    private void StartCapture(GameSession s, bool on, int backlog)
    {
        lock (_streamGate)
        {
            StartCaptureLocked(s, on, backlog);
        }
    }

    private void StartCaptureLocked(GameSession s, bool on, int backlog)
    {
        if (!on)
        {
            _captureUntilUtc = DateTime.MinValue;
            return;
        }
        // An expired or never-armed lease counts as fresh. The cursor jumps to the tap's end, so
        // packets from the gap are not streamed live; only the requested backlog covers them.
        var fresh = DateTime.UtcNow > _captureUntilUtc;
        _captureUntilUtc = DateTime.UtcNow + CaptureLease;
        var tap = s.Tap;
        if (fresh || _streamTapId != tap.Id)
        {
            _streamTapId = tap.Id;
            _streamSeq = tap.LastSeq;
            _tracker.OnLog(LogLevel.Info,
                $"Paket Aracı canlı izleme açıldı (kayıtta {tap.LastSeq} paket, düşen {tap.Dropped}).");
        }

        // With no CanStream delegate, backlog is allowed. The same holds in StreamPacketsLocked,
        // where only an explicit false blocks.
        if (backlog > 0 && (CanStream?.Invoke() ?? true))
        {
            // The backlog is capped at 20,000 records and kept to Seq <= cursor. The live stream
            // only sends Seq > cursor, so the two never overlap.
            var recent = tap.Last(Math.Min(backlog, PacketTap.MaxRecords))
                .Where(r => r.Seq <= _streamSeq)
                .ToList();
            foreach (var chunk in recent.Chunk(PacketBatchSize))
            {
                _publish(new PacketBatchMessage(_profileId, tap.Id, chunk, Backlog: true));
            }
        }
    }

    // --- manager actions ---

    public async Task ExecuteAsync(WorkerGameMessage message)
    {
        // Handled before the session check because it answers the request itself. Even without a
        // session it publishes a warning snapshot carrying the command id.
        if (message.Action == GameAction.RefreshInventory)
        {
            PublishInventoryRefresh(message.Args.CommandId);
            return;
        }

        var s = _session;
        if (s is null || !s.World.Ready)
        {
            _tracker.OnLog(LogLevel.Warning,
                $"Oyun eylemi ({message.Action}) uygulanmadı: oturum dünyada değil veya canlı veri kapalı.");
            return;
        }
        var a = message.Args;
        // With no TestGate delegate nothing is refused.
        var gated = TestGate?.Invoke(message.Action, a);
        if (gated is not null)
        {
            // Gate refusals are logged, sent nowhere. The scope stamps the trace so the
            // refusal carries the same who/when/which-session as a sent action.
            using var gateScope = ActionScope.Push(string.IsNullOrEmpty(a.Origin)
                ? "Manager komutu (kaynak belirtilmedi)"
                : a.Origin!, a.CommandId, _tracker.Status.SessionNumber);
            s.World.RecordAction($"Canlı test kapısı: {Turkish(message.Action)}",
                DescribeArgs(a), gated, false,
                trace: new ActionTraceInfo { Correlation = ActionCorrelation.None });
            _tracker.OnSummary(LogLevel.Warning, $"Eylem {Turkish(message.Action)}: gönderilmedi — {gated}");
            return;
        }
        switch (message.Action)
        {
            case GameAction.ResetStats:
                // A missing Accept means false: only the session counters reset.
                s.World.ResetStats(a.Accept ?? false);
                SaveStats(s);
                _tracker.OnSummary(LogLevel.Info, (a.Accept ?? false)
                    ? "İstatistikler sıfırlandı (oturum ve profil toplamı)."
                    : "Oturum istatistikleri sıfırlandı (profil toplamına eklendi).");
                return;
            case GameAction.ClearNotifications:
                s.World.ClearNotifications();
                return;
            case GameAction.ClearAttackLog:
                s.World.AttackLog.Clear();
                _tracker.OnSummary(LogLevel.Info,
                    "Saldırı Kaydı temizlendi (yalnız worker belleği; oyuna bir şey gönderilmedi).");
                return;
            case GameAction.TaxiWrite:
                var taxiResult = TaxiEdit?.Invoke(a.Taxi!) ?? (false, "Taxi defteri bu worker'da yok.");
                using (var taxiScope = ActionScope.Push(string.IsNullOrEmpty(a.Origin)
                    ? "Manager komutu (kaynak belirtilmedi)" : a.Origin!,
                    a.CommandId, _tracker.Status.SessionNumber))
                {
                    s.World.RecordAction("Taxi defteri",
                        a.Taxi is { } t ? $"{t.Kind} {t.Name} {t.Amount}" : "-",
                        taxiResult.Message, taxiResult.Success,
                        trace: new ActionTraceInfo
                        {
                            Correlation = ActionCorrelation.None,
                            CorrelationNote = "oyuna paket gönderilmez (yalnız worker'daki defter)"
                        });
                }
                _tracker.OnSummary(taxiResult.Success ? LogLevel.Info : LogLevel.Warning, taxiResult.Message);
                // Republished at once so the manager sees the ledger change without waiting for a
                // tick.
                _publish(new WorldSnapshotMessage(_profileId, s.World.Snapshot() with
                {
                    ScrollUses = ScrollUses?.Invoke() ?? Array.Empty<ScrollUseView>(),
                    Taxi = TaxiViews?.Invoke() ?? Array.Empty<TaxiCustomerView>(),
                    Training = TrainingStatus?.Invoke()
                }));
                return;
            case GameAction.Capture:
                // A missing Accept means on, and a missing Amount means no backlog.
                StartCapture(s, a.Accept ?? true, a.Amount ?? 0);
                return;
            case GameAction.InjectPacket:
                await InjectAsync(s, a).ConfigureAwait(false);
                return;
            // Cancels the running action first. That action holds _actionGate, so otherwise this
            // cancel would queue behind it for up to 40 or 150 s. The break then sends
            // CancelActionAsync through the normal path.
            case GameAction.CancelAction:
                // Interrupts the running manual action before the cancel itself is queued.
                var currentAction = _currentAction;
                if (currentAction is not null)
                {
                    currentAction.Cancel();
                    _tracker.OnSummary(LogLevel.Info, "Süren elle oyun eylemi kullanıcı tarafından iptal edildi.");
                }
                break;
        }

        // One manual action at a time. If the worker is disposed while waiting, the cancellation
        // escapes here, before the try, so the gate is not released for a slot never taken.
        await _actionGate.WaitAsync(_cts.Token).ConfigureAwait(false);
        using var actionScope = ActionScope.Push(string.IsNullOrEmpty(a.Origin)
            ? "Manager komutu (kaynak belirtilmedi)"
            : a.Origin!, a.CommandId, _tracker.Status.SessionNumber);
        try
        {
            // Runs inside the gate, so it sees inventory as the previous action left it.
            var slotIssue = ItemSlotGuard.Check(s, message.Action, a);
            if (slotIssue is not null)
            {
                // Refused before anything touches the game.
                _tracker.OnSummary(LogLevel.Warning, $"Eylem {Turkish(message.Action)}: gönderilmedi — {slotIssue.Message}");
                _tracker.OnLog(LogLevel.Info, $"Eşya yeri denetimi: {message.Action} gönderilmedi (komut {a.CommandId?.ToString()[..8] ?? "yok"}).");
                return;
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // Storage actions get 150 s because they may first walk to storage; every other action
            // gets 40 s. Dispose also cancels through the linked token.
            cts.CancelAfter(message.Action is GameAction.StorageDeposit or GameAction.StorageWithdraw
                ? TimeSpan.FromSeconds(150) : TimeSpan.FromSeconds(40));
            // Published so a CancelAction arriving on another call can interrupt this action.
            _currentAction = cts;
            var token = cts.Token;
            var outcome = message.Action switch
            {
                GameAction.Walk when a is { X: { } x, Y: { } y } =>
                    await s.Actions.MoveToAsync(x, y, token).ConfigureAwait(false),
                GameAction.UseItem when a.Slot is { } slot =>
                    await s.Actions.UseItemAsync(slot, token, "Eşya kullan").ConfigureAwait(false),
                GameAction.Select when a.TargetId is { } sel =>
                    await s.Actions.SelectAsync(sel, token).ConfigureAwait(false),
                GameAction.Attack when a.TargetId is { } tgt =>
                    await s.Actions.AttackAsync(tgt, token).ConfigureAwait(false),
                GameAction.Cast when a.SkillId is { } sk =>
                    await s.Actions.CastSkillAsync(sk, a.TargetId, token).ConfigureAwait(false),
                GameAction.Pickup when a.TargetId is { } p =>
                    await s.Actions.PickupAsync(p, token).ConfigureAwait(false),
                GameAction.ToggleSit =>
                    await s.Actions.ToggleSitAsync(token).ConfigureAwait(false),
                GameAction.RespondInvite when a.Accept is { } acc =>
                    await s.Actions.RespondInviteFromManagerAsync(acc, a.TargetId, token).ConfigureAwait(false),
                GameAction.CancelAction => await s.Actions.CancelActionAsync(token).ConfigureAwait(false),
                GameAction.InviteParty when a.TargetId is { } tid =>
                    await s.Actions.InvitePartyCheckedAsync(tid, a.PartyType ?? 0, token).ConfigureAwait(false),
                GameAction.LeaveParty =>
                    await s.Actions.LeavePartyCheckedAsync(token).ConfigureAwait(false),
                GameAction.StorageDeposit when a.Slot is { } slot && BotRunning?.Invoke() != true =>
                    await StorageOps.DepositAsync(s, slot, a.Amount ?? 1, token,
                        t => new TownRunner(s, new BotSettings(), (l, x) => _tracker.OnLog(l, x),
                            x => _tracker.OnSummary(LogLevel.Info, x)).WalkToRoleAsync("DoStorage", t)).ConfigureAwait(false),
                GameAction.StorageWithdraw when a.Slot is { } slot && BotRunning?.Invoke() != true =>
                    await StorageOps.WithdrawAsync(s, slot, token,
                        t => new TownRunner(s, new BotSettings(), (l, x) => _tracker.OnLog(l, x),
                            x => _tracker.OnSummary(LogLevel.Info, x)).WalkToRoleAsync("DoStorage", t)).ConfigureAwait(false),
                GameAction.StorageDeposit or GameAction.StorageWithdraw when BotRunning?.Invoke() == true =>
                    new ActionOutcome(false, "Bot çalışırken elle depo işlemi yapılmaz (şehir turu/avlanma ile çakışmasın); önce Botu Durdur.", 0),
                GameAction.Chat when a is { ChatType: { } chatType, Text: { } text } =>
                    await s.Actions.SendChatAsync(chatType, a.Receiver, text, token).ConfigureAwait(false),
                GameAction.LevelMastery when a.SkillId is { } sk =>
                    await s.Actions.LevelMasteryAsync(sk, token, a.ExpectedLevel).ConfigureAwait(false),
                GameAction.LearnSkill when a.SkillId is { } sk =>
                    await s.Actions.LearnSkillAsync(sk, token).ConfigureAwait(false),
                GameAction.SummonPet when a.Slot is { } slot =>
                    await s.Actions.SummonPetAsync(slot, token).ConfigureAwait(false),
                GameAction.UnsummonPet when a.TargetId is { } unique =>
                    await s.Actions.UnsummonPetAsync(unique, token).ConfigureAwait(false),
                GameAction.IncreaseStat when a.Accept is { } strength =>
                    await s.Actions.IncreaseStatAsync(strength, token).ConfigureAwait(false),
                GameAction.KickParty when a.TargetId is { } targetId =>
                    await s.Actions.KickPartyMemberAsync(targetId, a.Text, token).ConfigureAwait(false),
                GameAction.PartyMatching when !PartyMatchingGate.ProductionAvailable =>
                    new ActionOutcome(false, "Parti Arama gönderimleri kapalı: OasisBot ALROREX dalındaki biçimler kaynakta var, ancak gerçek ALROREX istek ve yanıt kaydıyla doğrulanmadı.", 0),
                GameAction.PartyMatching when a.Matching is { } matching =>
                    await s.Actions.PartyMatchingAsync(matching, token).ConfigureAwait(false),
                GameAction.Trade when a.Trade is { } trade =>
                    await s.Actions.TradeAsync(trade, BotRunning?.Invoke() == true, token).ConfigureAwait(false),
                GameAction.Stall when a.Stall is { } stall =>
                    await s.Actions.StallAsync(stall, BotRunning?.Invoke() == true, token).ConfigureAwait(false),
                GameAction.Teleport when a.Teleport is { } teleport =>
                    await s.Actions.ExecuteTeleportAsync(teleport, BotRunning?.Invoke() == true, token).ConfigureAwait(false),
                _ => new ActionOutcome(false, $"Eylem {message.Action} için gerekli değer eksik.", 0)
            };
            _tracker.OnSummary(
                outcome.Success ? LogLevel.Info : LogLevel.Warning,
                $"Eylem {Turkish(message.Action)}: {ActionTraceText.Outcome(outcome.Success, outcome.Trace?.Correlation)} — {outcome.Message}");
        }
        catch (OperationCanceledException)
        {
            _tracker.OnSummary(LogLevel.Warning,
                $"Oyun eylemi ({Turkish(message.Action)}) zaman aşımına uğradı veya iptal edildi: gönderilmiş istek varsa sonucu alınamadı (eylem kaydında \"yanıt alınamadı\"); sunucu uygulamış olabilir, tekrar gönderilmedi.");
        }
        finally
        {
            // Cleared before the release, so the next action never finds this disposed source.
            _currentAction = null;
            _actionGate.Release();
        }
    }

    // Only the numeric arguments of the action; free text is left out.
    private static string DescribeArgs(GameActionArgs a)
    {
        var parts = new List<string>();
        if (a.Slot is { } slot) parts.Add($"yer {slot}");
        if (a.TargetId is { } target) parts.Add($"hedef {target}");
        if (a.SkillId is { } skill) parts.Add($"kimlik {skill}");
        // Invariant culture, no decimals: X 123.6, Y 45.2 gives "X:124 Y:45".
        if (a.X is { } x && a.Y is { } y) parts.Add(FormattableString.Invariant($"X:{x:0} Y:{y:0}"));
        if (a.Amount is { } amount) parts.Add($"adet {amount}");
        return parts.Count == 0 ? "-" : string.Join(", ", parts);
    }

    private void SaveStats(GameSession session)
    {
        // Stamped first, even if the world isn't ready or the write fails. The tick loop then
        // retries after 30 s instead of every 250 ms.
        _lastStatsSaveUtc = DateTime.UtcNow;
        if (!session.World.Ready)
        {
            return;
        }
        try
        {
            _statsStore.Save(session.World.ExportStats());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Totals are best-effort: a locked file must not take the tick loop down.
            _tracker.OnLog(LogLevel.Warning, $"İstatistik kaydı yazılamadı ({_statsStore.FilePath}): {ex.Message}");
        }
    }

    private void PublishInventoryRefresh(Guid? commandId)
    {
        // The first 8 hex digits of the command id, or "yok" without one.
        var commandText = commandId?.ToString("N")[..8] ?? "yok";
        var session = _session;
        if (session is { World.Ready: true })
        {
            var snapshot = session.World.Snapshot() with
            {
                InventoryRequestId = commandId,
                ScrollUses = ScrollUses?.Invoke() ?? Array.Empty<ScrollUseView>(),
                Taxi = TaxiViews?.Invoke() ?? Array.Empty<TaxiCustomerView>(),
                Training = TrainingStatus?.Invoke()
            };
            _publish(new WorldSnapshotMessage(_profileId, snapshot));
            _tracker.OnLog(LogLevel.Info,
                $"Envanter yenileme (komut {commandText}): çantada {snapshot.Inventory.Count} eşya, revizyon {snapshot.Revision}; anlık görüntü yayınlandı, oyuna paket gönderilmedi.");
            return;
        }

        // A session that exists but isn't ready has not loaded the character yet.
        var reason = session is null ? "oturum dünyada değil" : "karakter verisi henüz yüklenmedi";
        _publish(new WorldSnapshotMessage(_profileId, new WorldSnapshot
        {
            Warnings = new[] { $"Envanter yenilenemedi: canlı oyun verisi yok ({reason})." },
            InventoryRequestId = commandId
        }));
        _tracker.OnLog(LogLevel.Warning,
            $"Envanter yenileme (komut {commandText}): {reason}; tablo için veri yok, oyuna paket gönderilmedi.");
    }

    // Turkish caption for the action record and the log.
    private static string Turkish(GameAction a) => a switch
    {
        GameAction.Walk => "yürü",
        GameAction.UseItem => "eşya kullan",
        GameAction.Select => "seç",
        GameAction.Attack => "saldır",
        GameAction.Cast => "beceri",
        GameAction.Pickup => "topla",
        GameAction.ToggleSit => "otur/kalk",
        GameAction.RespondInvite => "davet yanıtı",
        GameAction.CancelAction => "iptal",
        GameAction.InviteParty => "parti daveti",
        GameAction.LeaveParty => "partiden ayrıl",
        GameAction.StorageDeposit => "depoya koy",
        GameAction.StorageWithdraw => "depodan al",
        GameAction.Chat => "sohbet gönder",
        GameAction.LevelMastery => "uzmanlık yükselt",
        GameAction.LearnSkill => "beceri öğren",
        GameAction.ResetStats => "istatistik sıfırla",
        GameAction.ClearNotifications => "bildirimleri temizle",
        GameAction.SummonPet => "pet çağır",
        GameAction.UnsummonPet => "pet geri gönder",
        GameAction.Capture => "paket izleme",
        GameAction.InjectPacket => "elle paket",
        GameAction.IncreaseStat => "stat puanı",
        GameAction.RefreshInventory => "envanter yenile",
        GameAction.KickParty => "partiden at",
        GameAction.PartyMatching => "parti eşleştirme",
        GameAction.TaxiWrite => "Taxi defteri",
        GameAction.Trade => "takas",
        GameAction.Stall => "tezgâh",
        GameAction.Teleport => "teleport",
        _ => a.ToString()
    };

    // --- manual packet injection (Packet Tracer) ---

    // Sends a hand-built packet through the session. It needs the machine-local enable flag,
    // an opcode and well-formed hex data; the server's answer shows in the Packet Tracer.
    private async Task InjectAsync(GameSession s, GameActionArgs a)
    {
        if (!PacketInjection.IsEnabledHere())
        {
            _tracker.OnSummary(LogLevel.Warning,
                $"Paket gönderimi bu bilgisayarda kapalı; gönderilmedi. Açmak için Paket Aracı › 'Bu bilgisayarda aç' ({PacketInjection.FlagPath}).");
            return;
        }

        if (a.Opcode is not { } opcode)
        {
            _tracker.OnSummary(LogLevel.Warning, "Paket gönderimi: opcode eksik; gönderilmedi.");
            return;
        }
        if (!PacketHex.TryParse(a.Data, out var bytes, out var error))
        {
            _tracker.OnSummary(LogLevel.Warning,
                $"Paket gönderimi: veri okunamadı ({error}); gönderilmedi.");
            return;
        }

        // Limited to 10 s. This path doesn't take _actionGate, so it can run alongside a manual
        // action.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var refusal = await s.InjectAsync(opcode, bytes, a.Encrypted ?? false,
            timeout.Token).ConfigureAwait(false);
        if (refusal is not null)
        {
            _tracker.OnSummary(LogLevel.Warning, $"Paket gönderimi reddedildi: {refusal}");
            return;
        }
        var name = PacketNames.Describe(opcode, false);
        // The send is reported at Warning level in the summary; the full hex goes only to the
        // detail log.
        _tracker.OnSummary(LogLevel.Warning,
            $"Elle paket gönderildi (Paket Aracı): 0x{opcode:X4} {name}, {bytes.Length} bayt{(a.Encrypted ?? false ? ", şifreli" : string.Empty)}. Sunucu yanıtı Paket Aracı'nda.");
        _tracker.OnLog(LogLevel.Info, $"Elle paket: 0x{opcode:X4} {Convert.ToHexString(bytes)}");
    }

    public void Dispose()
    {
        // Cancelling _cts ends the publish loop, gate waiters, running actions and injections, all
        // of which use linked tokens.
        _cts.Cancel();
    }
}
