using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Routes;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Bot motoru: bir oyun oturumunda her turda dünyanın tek bir görünümünü alır ve modülleri öncelik
/// sırasıyla çalıştırır; bir modül iş yaptığında (true) tur biter.
/// </summary>
public sealed partial class BotEngine
{
    /// <summary>Tur aralığı (ms).</summary>
    public const int TickMs = 1000;

    private const string LureOrigin = "Bot motoru › Lure";
    private const string ImbueOrigin = "Bot motoru › El yakma";
    private const string DevilSpiritOrigin = DevilSpiritCatalog.Origin;
    private const string HuntOrigin = "Bot motoru › Saldırı";
    private const string LureNoSkillText = "Lure listesinde karakterin bildiği çekme becerisi yok ve 'beceri yoksa normal saldırıyla çek' kapalı";
    /// <summary>Lure sayımında, bize yakın zamanda vuran canavar için Radius'a eklenen pay (birim).</summary>
    private const int LureLeashMargin = 15;
    /// <summary>Art arda başarısız el yakmadan sonraki ara (sn); <see cref="ImbueRules.SuspendMs"/> ile aynı.</summary>
    private const int ImbueSuspendSeconds = ImbueRules.SuspendMs / 1000;
    /// <summary>Yanıt beklerken yoklama aralığı (ms).</summary>
    private const int PollDelayMs = 100;
    private const int LureWalkStaleMs = 3000;
    /// <summary>Beceri ve eylem tekrarı için en kısa bekleme (ms); süresi bilinmeyen parti buff'ında da bu kullanılır.</summary>
    private const int ActionCooldownMs = 3000;
    private const int PickupVanishGraceMs = 1000;
    /// <summary>Normal saldırı tekrarı için bekleme (ms).</summary>
    private const int NormalAttackCooldownMs = 1000;
    private const int LureObserveWindowMs = 3000;
    private const int PickPetSummonMaxWaitMs = 120_000;
    /// <summary>
    /// After reaching range, a trip waits this long for a pull skill before it is dropped and the
    /// target skipped for 15 s.
    /// </summary>
    private const int LureSkillWaitMs = 5000;
    /// <summary>Saldırı petine iki HGP besleme arasındaki en kısa süre (ms).</summary>
    private const int HgpFeedIntervalMs = 5000;
    /// <summary>
    /// Monsters that hit us in the last 10 s are chosen only within this range, but regardless of
    /// area, avoid zones or preference rules.
    /// </summary>
    private const double SelfDefenseRange = 30;
    /// <summary>Alan yokken av ve toplama karakterin çevresinde bu yarıçapta yapılır.</summary>
    private const int FreeRadius = 30;

    private enum LurePhase { Idle, Approach, Return, Hold, Stopped }

    private readonly GameSession _s;
    private readonly BotSettings _cfg;
    private readonly Action<LogLevel, string> _log;
    private readonly Action<string> _summary;
    private readonly LiveTestGuard? _test;
    private readonly bool _trace;
    private readonly Guid? _profileId;
    /// <summary>
    /// Keys such as "skill-{id}" and "pot-{kind}" map to TickCount64 of last use; Ready and Mark
    /// share it, and least-recently-used skill order reads it too.
    /// </summary>
    private readonly Dictionary<string, long> _lastUse = [];
    private readonly Dictionary<string, long> _fired = [];
    private bool _started;
    private StatPointCycleStore? _statCycle;
    private TownOnceStore? _townOnce;

    // Notlar ve karar satırları.
    private readonly Dictionary<string, long> _decisionTicks = [], _dsNotes = [], _imbueNotes = [], _trainingNotes = [];

    // Saldırı ve hedef.
    private uint? _target;
    private long _targetSinceTick;
    /// <summary>
    /// Uid that last accepted a normal attack; while it equals the target no normal attack is
    /// resent.
    /// </summary>
    private uint? _autoAttack;
    private DateTime _lastAttackedUtc = DateTime.UtcNow;
    /// <summary>
    /// Skill id to tick before which the skill is not cast again after a rejection.
    /// </summary>
    private readonly Dictionary<uint, long> _skillBlockedUntil = [];
    private readonly ImbueState _imbue = new();

    // Lure.
    private LurePhase _lurePhase;
    private LureTrip? _lureTrip;
    private WalkPlan? _lureWalk;
    private long _lureWalkTick, _lureHoldUntil;
    private int _lureFailures, _lurePulls;
    private bool _lureStopping;
    /// <summary>
    /// Appended under a lock and trimmed to the newest 100 entries.
    /// </summary>
    private readonly List<LureAttempt> _lureAttempts = [];
    private readonly Dictionary<uint, long> _lureSkipUntil = [];
    private readonly List<LureObservation> _lureObserving = [];
    private List<(EntityData Monster, GamePosition Pos)> _lureAvoidNow = [];

    // Uzmanlık ve stat puanı.
    private readonly HashSet<string> _masteryNoted = [];
    private bool _masteryHalted, _statHalted, _statInvalidNoted;

    // Parti.
    private bool _partyTestNoted;
    private uint? _lastPartyId;
    private HashSet<string>? _lastPartyNames;
    private readonly Dictionary<string, DateTime> _invitedAt = new(StringComparer.OrdinalIgnoreCase);
    private Task? _partyJob;
    private (uint PlayerUniqueId, DateTime ReceivedUtc)? _answeredInvite, _notedInvite, _seenInvite;
    private DateTime? _inviteSeenUtc;
    private uint? _leaveParty;
    private int _leaveAttempts;
    private bool _leaveLimitNoted;
    private readonly List<(uint Entry, DateTime At)> _joinAttempts = [];
    private DateTime? _joinLimitNotedUntil;
    private UnionPartyCoordinator? _union;
    private bool _unionTestNoted, _unionClosedNoted;

    // Tezgâh.
    private AutoStallPhase _stallPhase;
    private string _stallStatus = string.Empty;
    private readonly Dictionary<uint, int> _stallSold = [];
    private int _stallReopens, _stallSalesSeen = -1;
    private long _stallRetryAtTick;
    private bool _stallWasOpen, _stallSoldOutNoted;
    private DateTime? _stallClosedSeenUtc;

    // Diriltme.
    private DateTime? _resurrectRefusedFor;
    private readonly Dictionary<string, (long, int)> _resurrectTries = new(StringComparer.OrdinalIgnoreCase);

    // Pet.
    private readonly Dictionary<uint, (uint, long)> _petPickTargets = [];
    private int _pickPetSummonWaitMs = 15000;
    private Func<uint, uint, CancellationToken, Task<ActionOutcome>>? _petPickSender;
    private int _petRevives;

    // Toplama.
    private readonly HashSet<uint> _pickupNoted = [], _pickupRouteNoted = [];
    /// <summary>
    /// Uid to tick until which a monster is not chosen; set for 15 s after a failed select or an
    /// invalid-target reply.
    /// </summary>
    private readonly Dictionary<uint, long> _ignoreUntil = [];
    private WalkPlan? _dropWalk;

    // Kasılma alanı, yürüyüşler, dolaşma.
    private PendingWalk? _pendingWalk;
    private int? _areaIndex;
    private string _areaReason = string.Empty;
    private string? _playerName;
    private long _playerNameTick;
    private View? _walkView;
    private WalkJob? _job;
    private bool _trainingStopRequested;
    private long _lastStayTick, _idleSince, _areaWalkRetryTick;
    private TrainingWalk? _areaWalk, _wander;
    private readonly object _trainingGate = new();
    private DateTime? _outsideSinceUtc;
    private int _areaWalkFailures;
    private readonly Random _wanderRandom = new();
    private DateTime _lastAreaSwitchUtc = DateTime.MinValue, _areaSinceUtc = DateTime.UtcNow;
    private readonly HashSet<int> _levelConditionsFired = [];
    private string? _walkText, _lastWalk, _trainingNote;
    private bool _walkBackPending;

    // Scroll, şehir, takip.
    private bool _scrollBottingNoted;
    private readonly HashSet<string> _scrollNoted = [];
    /// <summary>
    /// Counter behind InTownLoop; changed only through Interlocked and read with Volatile.
    /// </summary>
    private int _townPhase;
    private WalkPlan? _traceWalk;
    private long? _traceLostSince;
    private bool _traceStarted;

    /// <summary>
    /// Memories and the taxi ledger passed in by the caller outlive this engine; omitted ones start
    /// empty.
    /// </summary>
    public BotEngine(GameSession session, BotSettings settings, Action<LogLevel, string> log, Action<string> summary,
        LiveTestGuard? test = null, bool trace = false, RouteProgressMemory? routes = null, ScrollUseMemory? scrolls = null,
        TaxiLedger? taxi = null, Guid? profileId = null)
    {
        _s = session;
        _cfg = settings;
        _log = log;
        _summary = summary;
        _test = test;
        _trace = trace;
        _profileId = profileId;
        RouteMemory = routes ?? new RouteProgressMemory();
        ScrollMemory = scrolls ?? new ScrollUseMemory();
        Taxi = taxi ?? new TaxiLedger();
    }

    /// <summary>Motor durmak istiyor (alan kuralı, yürüyüş bitti, şehir turu 'stop' ...); sebep metni.</summary>
    public event Action<string>? StopRequested;

    /// <summary>Oyun bağlantısının kesilmesi istendi (şehir turu 'disconnect').</summary>
    public event Action<string>? DisconnectRequested;

    /// <summary>İzleme (takip) kipi.</summary>
    public bool Tracing => _trace;

    /// <summary>Şehir turu sürüyor.</summary>
    public bool InTownLoop => Volatile.Read(ref _townPhase) > 0;

    /// <summary>Rotanın kaldığı yerler: worker ömrü boyunca (bot yeniden başlayınca da) tutulur.</summary>
    internal RouteProgressMemory RouteMemory { get; }

    internal ScrollUseMemory ScrollMemory { get; }

    internal TaxiLedger Taxi { get; }

    /// <summary>
    /// Created on first use, not in the constructor.
    /// </summary>
    private StatPointCycleStore? StatCycle => _statCycle ??= new StatPointCycleStore(_profileId);

    private TownOnceStore TownOnce => _townOnce ??= new TownOnceStore(_profileId ?? Guid.Empty);

    /// <summary>Durdurulana kadar her <see cref="TickMs"/> ms'de bir tur çalıştırır; iptal OperationCanceledException ile biter.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // do-while runs the first tick at once; ticks that overrun the period are not queued, the
        // timer just returns at the next wait.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
        do
        {
            // Only cancellation of our own token ends the loop; any other exception, including a
            // cancellation from another token, is logged and the next tick runs.
            try { await TickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { _log(LogLevel.Warning, $"Bot motoru turu hata verdi: {e.GetType().Name}: {e.Message}"); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Bir tur: görünüm alınır, modüller sırayla denenir; ilk iş yapan turu bitirir.</summary>
    internal async Task<bool> TickAsync(CancellationToken ct)
    {
        // Without a player view (no character data, or a teleport in progress) no module runs and
        // the tick reports no work.
        var v = Snapshot();
        if (v is null) return false;
        using var origin = ActionScope.Push("Bot motoru");
        // Runs before the alive check so an invite's arrival time is recorded even while dead,
        // which is when a resurrection invite comes.
        NoteInvite();
        if (!v.P.State.Alive)
        {
            // Death drops the locked target and the normal-attack marker, so after revival a
            // target is chosen and selected again.
            _target = _autoAttack = null;
            return await AcceptResurrectionAsync(v, ct).ConfigureAwait(false);
        }
        // The flag is set before the await, so the start-in-town step runs at most once per engine
        // even if it throws.
        if (!_started)
        {
            _started = true;
            if (await StartInTownAsync(v, ct).ConfigureAwait(false)) return true;
        }
        if (await ProtectAsync(v, ct).ConfigureAwait(false)) return true;
        if (await ReturnRuleAsync(v, ct).ConfigureAwait(false)) return true;
        // With auto stall on, every later module is skipped and the stall result alone decides the
        // tick.
        if (_cfg.Stall.AutoEnabled) return await StallTickAsync(v, ct).ConfigureAwait(false);
        if (_cfg.Party.AnyEnabled && await PartyAsync(v, ct).ConfigureAwait(false)) return true;
        if (await UnionPartyAsync(v, ct).ConfigureAwait(false)) return true;
        if (await TrainingTickAsync(v, ct).ConfigureAwait(false)) return true;
        // Yürüyüş sürerken tur yalnız saldırana karşılık vermek için buraya gelir.
        if (_job is not null) return await HuntAsync(v, ct).ConfigureAwait(false);
        if (WalkOnlyBlocksHunting) return false;
        if (await HealAsync(v, ct).ConfigureAwait(false)) return true;
        if (await ResurrectOthersAsync(v, ct).ConfigureAwait(false)) return true;
        if ((!_trace || _cfg.Trace.PartyBuffs) && await PartyBuffAsync(v, ct).ConfigureAwait(false)) return true;
        if ((!_trace || _cfg.Trace.Buffs) && await BuffsAsync(v, ct).ConfigureAwait(false)) return true;
        if (await ScrollsAsync(v, ct).ConfigureAwait(false)) return true;
        if (await BerserkAsync(v, ct).ConfigureAwait(false)) return true;
        if (await DevilSpiritAsync(v, ct).ConfigureAwait(false)) return true;
        if (await MasteryAsync(v, ct).ConfigureAwait(false)) return true;
        if (await StatPointsAsync(v, ct).ConfigureAwait(false)) return true;
        if (await PetAsync(v, ct).ConfigureAwait(false)) return true;
        var pick = _cfg.Pickup.Enabled && (!_trace || _cfg.Trace.Pick);
        if (pick && _cfg.Pickup.PickupFirst && await PickupAsync(v, ct).ConfigureAwait(false)) return true;
        // Takipte 'takipten önce çevredekileri öldür' yalnız ilk takip adımına dek saldırtır.
        var hunt = !_trace || _cfg.Trace.AttackMonsters || _cfg.Trace.KillAllBeforeTracing && !_traceStarted;
        if (hunt && await HuntAsync(v, ct).ConfigureAwait(false)) return true;
        // The same pickup call runs here only when PickupFirst is off, so pickup runs once per
        // tick at most.
        if (pick && !_cfg.Pickup.PickupFirst && await PickupAsync(v, ct).ConfigureAwait(false)) return true;
        if (await FollowAsync(v, ct).ConfigureAwait(false)) return true;
        return await StayInAreaAsync(v, ct).ConfigureAwait(false);
    }

    /// <summary>Karakterin bu anki görünümü; karakter verisi yoksa ya da ışınlanma sürüyorsa null. Oyuncu
    /// verisi kilit altında kopyalanır, tur boyunca dünyanın değişmesi okumayı bozmaz.</summary>
    private View? Snapshot()
    {
        // The party is copied before the world read, outside the delegate passed to Read.
        var party = _s.World.PartyCopy();
        return _s.World.Read<View?>((p, entities) =>
        {
            if (p is null || p.Teleporting) return null;
            // The copy's collections are filled element by element so later changes to the live
            // lists do not show up in this tick's view.
            var copy = CopyFields(p, new PlayerData());
            CopyFields(p.Motion, copy.Motion);
            CopyFields(p.State, copy.State);
            copy.State.Buffs.AddRange(p.State.Buffs);
            foreach (var (slot, item) in p.Inventory) copy.Inventory[slot] = item;
            foreach (var (slot, item) in p.Avatars) copy.Avatars[slot] = item;
            copy.Masteries.AddRange(p.Masteries);
            copy.Skills.AddRange(p.Skills);
            // Percentages are 0 when a maximum is unknown, e.g. Hp 450 of MaxHp 900 gives 50, but
            // no MaxHp gives 0; MaxKnown lets callers tell the two apart.
            bool known = p.MaxHp is > 0 && p.MaxMp is > 0;
            return new View(copy, p.Motion.CurrentEstimate(Environment.TickCount64),
                p.MaxHp is > 0 ? 100d * p.Hp / p.MaxHp.Value : 0, p.MaxMp is > 0 ? 100d * p.Mp / p.MaxMp.Value : 0, known,
                [.. entities.Values], party);
        });
    }

    /// <summary>
    /// Shallow copy of public fields only; readonly fields and properties are skipped, and
    /// reference-typed fields are shared with the source.
    /// </summary>
    private static T CopyFields<T>(T from, T to)
    {
        foreach (var f in typeof(T).GetFields())
            if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        return to;
    }

    /// <summary>Av ve toplama alanı: merkez, yarıçap ve toplama yarıçapı (0 ise alan yarıçapı); takipte ya da
    /// kullanılabilir alan yokken null.</summary>
    private (GamePosition Position, int Radius, int PickupRadius)? Area()
        => !_trace && TrainingAreaNow() is var (c, r, p) ? (c, r, p > 0 ? p : r) : null;

    /// <summary>
    /// An unknown key is always ready; TickCount64 is monotonic, so wall-clock changes do not
    /// affect cooldowns.
    /// </summary>
    private bool Ready(string key, int ms) => !_lastUse.TryGetValue(key, out var last) || Environment.TickCount64 - last >= ms;

    private void Mark(string key) => _lastUse[key] = Environment.TickCount64;

    /// <summary>Anahtar pencere içinde ilk kez soruluyorsa true döner ve zamanı yazar; pencere dolana dek sonraki
    /// sorular false.</summary>
    private bool FiredBefore(string key, TimeSpan window)
    {
        var now = Environment.TickCount64;
        // With a 30 s window: asked at 0 s gives true, at 10 s false, at 31 s true again, and that
        // resets the window.
        if (_fired.TryGetValue(key, out var at) && now - at < window.TotalMilliseconds) return false;
        _fired[key] = now;
        return true;
    }

    /// <summary>Saldırı günlüğüne karar satırı; aynı anahtar en çok <paramref name="everyMs"/> ms'de bir yazılır.</summary>
    private void Decide(string key, int everyMs, EntityData? target, string decision, string result, string rule, string note)
    {
        var now = Environment.TickCount64;
        // everyMs of 0 or less writes every time; otherwise repeats of the same key inside the
        // interval are dropped silently.
        if (everyMs > 0 && _decisionTicks.TryGetValue(key, out var last) && now - last < everyMs) return;
        _decisionTicks[key] = now;
        _s.World.AttackLog.OnDecision(DateTime.UtcNow, target?.UniqueId, target?.Name ?? string.Empty, decision, result, rule, note);
        _log(LogLevel.Info, $"{decision}{(target is null ? string.Empty : $" — {target.Name} [{target.UniqueId}]")}; {result}; {rule}");
    }

    /// <summary>
    /// Only slots from InventoryFirstSlot on are counted, so equipped items are never part of the
    /// test totals.
    /// </summary>
    internal LiveTestSnapshot CaptureTest() => _s.World.Read((p, _) => new LiveTestSnapshot(DateTime.UtcNow, p?.Hp ?? 0, p?.Mp ?? 0,
        p is null ? 0 : p.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { IsHpPotion: true }).Sum(i => i.Amount),
        p is null ? 0 : p.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { IsReturnScroll: true }).Sum(i => i.Amount)));

    private void RequestDisconnect(string reason)
    {
        _log(LogLevel.Warning, "Bağlantıyı kesme istendi: " + reason);
        DisconnectRequested?.Invoke(reason);
    }

    private TownPhaseScope EnterTownPhase()
    {
        // A counter rather than a flag, changed atomically; InTownLoop is true while it is above
        // zero and reads it with Volatile from any thread.
        Interlocked.Increment(ref _townPhase);
        return new TownPhaseScope(this);
    }

    /// <summary>Yeni gelen parti/diriltme davetinin ilk görüldüğü an (kabul gecikmesi bundan sayılır).</summary>
    private void NoteInvite()
    {
        // An invite is identified by sender and receive time, so seeing the same invite again does
        // not restart the acceptance delay.
        if (_s.World.PendingInvite is not { } inv || _seenInvite == (inv.PlayerUniqueId, inv.ReceivedUtc)) return;
        _seenInvite = (inv.PlayerUniqueId, inv.ReceivedUtc);
        _inviteSeenUtc = DateTime.UtcNow;
    }

    /// <summary>Dönüş parşömeni (önce normal olanı) kullanılır, şehirdeki yeni karakter verisi beklenir.</summary>
    internal async Task<ActionOutcome> ReturnToTownAsync(CancellationToken ct)
    {
        // The normal scroll code sorts first, then the lowest slot; the byte? projection makes an
        // empty result null instead of slot 0.
        var slot = _s.World.Read((p, _) => p?.Inventory.Values
            .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Amount > 0 && i.Ref is { IsReturnScroll: true })
            .OrderBy(i => string.Equals(i.Ref!.Code, LiveTestGate.NormalReturnScrollCode, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(i => i.Slot).Select(i => (byte?)i.Slot).FirstOrDefault());
        if (slot is not { } s) return new ActionOutcome(false, "Çantada dönüş parşömeni yok.");
        // Continuations run asynchronously so the world event handler never runs the rest of this
        // method inline.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnWorld(WorldEvent e) { if (e.Kind == WorldEventKind.CharacterLoaded) loaded.TrySetResult(); }
        // Subscribed before the item is used so a fast CharacterLoaded is not missed; the finally
        // removes the handler on every path.
        _s.World.Event += OnWorld;
        try
        {
            var used = await _s.Actions.UseItemAsync(s, ct, "Dönüş parşömeni").ConfigureAwait(false);
            if (!used.Success) return used;
            // Cancellation of ct propagates; only the 30 s timeout becomes a failed outcome.
            try { await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
            catch (TimeoutException) { return new ActionOutcome(false, "Dönüş parşömeni kullanıldı ama 30 sn içinde şehirde karakter verisi gelmedi."); }
        }
        finally { _s.World.Event -= OnWorld; }
        var here = _s.World.Read((p, _) => p?.Motion.CurrentEstimate(Environment.TickCount64).ToString() ?? "?");
        return new ActionOutcome(true, "Dönüş parşömeniyle şehre dönüldü (" + here + ").");
    }

    /// <summary>Eşyayı bir pete (ya da başka bir birime) kullanır.</summary>
    private async Task UseForAsync(ItemData item, uint targetUid, string why, CancellationToken ct)
    {
        var o = await _s.Actions.UseItemAsync(item.Slot, ct, why, target: targetUid).ConfigureAwait(false);
        _log(o.Success ? LogLevel.Info : LogLevel.Warning, $"{why}: {item.Ref?.Name ?? item.ItemId.ToString()} — {o.Message}");
    }

    /// <summary>Scroll kullanılır: önceki durum belleğe yazılır, kullanım sonucu ve kısa gözlem penceresinde görülen
    /// buff/adet değişimi sonuçla birlikte sınıflanır.</summary>
    private async Task UseScrollAsync(ScrollItem scroll, byte slot, ScrollUseDecision decision, TimeSpan interval, CancellationToken ct)
    {
        // Amount and buff tokens are read before use; the memory entry and the lost-buff list are
        // both measured against this state.
        var (amount, tokens, buffs) = _s.World.Read((p, _) => p is null ? (0, new List<uint>(), new List<(uint, string)>())
            : (BagAmount(p, scroll.ItemId), p.State.Buffs.Select(b => b.Token).ToList(),
               p.State.Buffs.Select(b => (b.Token, b.Ref?.Name ?? b.SkillId.ToString())).ToList()));
        var view = ScrollMemory.Begin(scroll, amount, tokens, interval, DateTime.UtcNow);
        _log(LogLevel.Info, $"Scrollar: '{scroll.Name}' kullanılıyor — {decision.Short} ({BasisText(decision.Basis)}).");
        var o = await _s.Actions.UseItemAsync(slot, ct, "Scroll: " + scroll.Name).ConfigureAwait(false);
        var before = tokens.ToHashSet();
        ScrollUseCheck? check = null;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Polls every PollDelayMs only when the use succeeded, and stops early once the scroll's
        // own buff is seen.
        while (o.Success && watch.Elapsed < ScrollObserveWindow && (check = ObserveScroll(view, before)) is not { OwnBuffSeen: true })
            await Task.Delay(PollDelayMs, ct).ConfigureAwait(false);
        // When the loop never ran (failed use), one observation is still taken so the result has
        // an amount.
        check ??= ObserveScroll(view, before);
        var now = _s.World.Read((p, _) => p?.State.Buffs.Select(b => b.Token).ToHashSet() ?? []);
        // Lost buffs are those present before the use and missing afterwards, reported by name.
        var lost = buffs.Where(b => !now.Contains(b.Item1)).Select(b => b.Item2).ToList();
        // Without a trace, success counts as Accepted and failure as NoResponse.
        var result = new ScrollUseResult(o.Trace?.Correlation ?? (o.Success ? ActionCorrelation.Accepted : ActionCorrelation.NoResponse),
            o.Trace?.ErrorCode, o.Message, check?.OwnBuffSeen ?? false, check?.Amount ?? amount, lost);
        var done = ScrollMemory.Complete(scroll.ItemId, result, DateTime.UtcNow);
        _log(done.State == ScrollUseState.Confirmed ? LogLevel.Info : LogLevel.Warning, $"Scrollar: '{scroll.Name}' {done.Reason} — {done.Detail}");
    }

    /// <summary>Yakındaki (yarıçap içinde), canlı, listede ya da 'yakındaki herkes' açıkken görünen bir oyuncu; buff'ı
    /// üzerinde değilse ve bu oyuncuya bu beceri süresi içinde atılmadıysa.</summary>
    private bool IsEligibleBuffTarget(EntityData e, View v, PartyBuffSettings c, RefSkill r, PartyBuffRule rule, long now)
        => e.Kind == EntityKind.Player && e.State.Alive && e.UniqueId != v.P.UniqueId && e.Name.Length > 0
           && (c.BuffAllNearby || PartySettings.Matches(rule.Players, e.Name))
           && e.Motion.CurrentEstimate(now).DistanceTo(v.Pos) <= c.Radius
           && !e.State.Buffs.Any(b => b.SkillId == r.Id || b.Ref?.GroupId == r.GroupId)
           && Ready($"pbuff-{r.Id}-{e.UniqueId}", (int)Math.Min(int.MaxValue, r.BuffDurationMs ?? ActionCooldownMs));

    /// <summary>Katılınabilecek ilan: dolu değil, seviye aralığında ve katılma deneme sınırı dolmamış.</summary>
    private bool CanTryJoin(PartyMatchingEntryView e, byte level, DateTime now)
        => e.Members < e.MaxMembers && level >= e.MinLevel && level <= e.MaxLevel && JoinAllowed(e.Id, now);

    /// <summary>
    /// Distance equal to AvoidDistance still counts as near.
    /// </summary>
    private bool NearAvoid(List<(EntityData Monster, GamePosition Pos)> avoiders, double x, double y)
        => avoiders.Any(a => TrainingGeometry.Distance(a.Pos.X, a.Pos.Y, (float)x, (float)y) <= AvoidDistance);
}
