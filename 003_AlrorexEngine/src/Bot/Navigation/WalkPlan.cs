/*
 * Moves a character toward a fixed or followed target one server move request at a time, as a
 * state machine fed by observations. The caller calls NextStep with each observation and gets back
 * a Move, a Wait or the final result. After sending a Move, the caller reports the answer through
 * OnMoveResult, which marks the pending hop accepted and takes the server's destination, start
 * point and expected walk time. Later NextStep calls classify that hop with Evaluate. A stop short
 * of the hop, a position correction or a run of no progress is written to the obstacle memory, and
 * PlanAround inserts a detour waypoint ahead of any map-planned ones. End fixes Final once,
 * records an unreachable fixed target and reports to the attached context; every later call
 * returns that same Final.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Alrorex.Engine.Game;
using Alrorex.GameData.Navigation;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Bir hedefe sunucunun kabul ettiği adımlarla ilerleyen durum makinesi. Karakter ölüyken,
/// ışınlanma sürerken ya da bölge değişince yürüyüş biter; zindan ile dünya arasında yürünmez.
/// Engelde alternatif ara noktaya geçilir; dünyada çarpışma haritası varsa yol önceden planlanır.
/// </summary>
public sealed class WalkPlan
{
    /// <summary>
    /// How Evaluate classifies the pending hop. InFlight means unanswered or still moving,
    /// Verifying means waiting out the expected time plus stop grace, and Done means completed or
    /// presumed complete. Stopped means the server halted the character away from the hop,
    /// Superseded means another command changed the destination, and Lost means no answer within
    /// UnansweredHopMs.
    /// </summary>
    private enum HopState
    {
        InFlight,
        Verifying,
        Done,
        Stopped,
        Superseded,
        Lost
    }

    /// <summary>
    /// The single outstanding move request. X/Y start as the requested point and are replaced by
    /// the server's accepted destination when the two differ. Dir is the unit direction of the hop.
    /// Leg is the waypoint or stop-short target aim the hop heads toward, used to measure progress.
    /// ToTarget marks a hop that reaches the target aim, and Verify marks an arrival check side
    /// step.
    /// </summary>
    private sealed class Hop
    {
        public double X;
        public double Y;
        public float? Z;
        public long SentTick;
        public bool Accepted;
        public long AcceptedTick;
        public double StartX;
        public double StartY;
        public double ExpectedMs;
        public double DirX;
        public double DirY;
        public double LegX;
        public double LegY;
        public bool ToTarget;
        public bool Verify;
    }

    /// <summary>
    /// Minimum gap between two sent hops, enforced by TooSoon.
    /// </summary>
    private const long MinHopIntervalMs = 250;
    /// <summary>
    /// An unaccepted hop older than this becomes Lost and counts as a rejection.
    /// </summary>
    private const long UnansweredHopMs = 5000;
    /// <summary>
    /// Compared with &gt;, so the sixth superseded hop ends the walk.
    /// </summary>
    private const int MaxInterruptions = 5;
    /// <summary>
    /// Note drops the oldest journal entry once the count passes this.
    /// </summary>
    private const int MaxJournal = 40;

    /// <summary>
    /// Holds default in follow mode; it is still used as the fallback target in OnMoveResult.
    /// </summary>
    private readonly NavTarget _fixed;
    private readonly Func<NavTarget?>? _follow;
    /// <summary>
    /// The front entry is the current aim. Detours are inserted at index 0, ahead of map-planned
    /// points, which are appended.
    /// </summary>
    private readonly List<(double x, double y)> _waypoints = [];
    /// <summary>
    /// Every detour point already used; it is passed to DetourPlanner with the last side chosen
    /// (_side).
    /// </summary>
    private readonly List<(double X, double Y)> _tried = [];
    private readonly List<string> _journal = [];
    private WalkOptions _o;
    private NavContext? _ctx;
    private ObstacleMemory _memory;
    private Hop? _hop;
    /// <summary>
    /// Set on the first NextStep call, so the timeout runs from there rather than from
    /// construction.
    /// </summary>
    private long? _startTick;
    private long? _lastSendTick;
    /// <summary>
    /// A separate flag is needed because a null _space is a valid value meaning the world.
    /// </summary>
    private bool _spaceKnown;
    private ushort? _space;
    /// <summary>
    /// Consecutive failures. A success in OnMoveResult resets it; rejections and Lost hops raise
    /// it.
    /// </summary>
    private int _rejects;
    private int _noProgress;
    private int _interruptions;
    private int _side;
    /// <summary>
    /// The collision map is consulted at most once until its path is used up or OnBlocked clears
    /// this, including after a failed plan.
    /// </summary>
    private bool _mapPlanned;
    private bool _mapPathActive;
    /// <summary>
    /// Set when Evaluate assumed a hop complete because no stop arrived. The next echo's correction
    /// is then treated as an obstacle.
    /// </summary>
    private bool _lastHopPresumed;
    /// <summary>
    /// The start point and leg aim of the previous accepted hop, compared on the next acceptance to
    /// measure progress.
    /// </summary>
    private (double X, double Y)? _prevStart;
    private (double X, double Y)? _prevLeg;
    private (double X, double Y)? _lastDir;
    /// <summary>
    /// _needVerify asks NextStep to send a side step before reporting arrival; _verified records
    /// that the server position confirmed arrival.
    /// </summary>
    private bool _needVerify;
    private bool _verified;
    private string? _mapNote;
    private string? _lastBlock;

    private WalkPlan(string purpose, NavTarget target, Func<NavTarget?>? follow, WalkOptions options)
    {
        // A blank purpose gets a default label; Purpose prefixes every final reason.
        Purpose = string.IsNullOrWhiteSpace(purpose) ? "yürüyüş" : purpose;
        _fixed = target;
        _follow = follow;
        _o = (options ?? new WalkOptions()).Safe();
        // A private memory is used until Attach swaps in the context's shared one.
        _memory = new ObstacleMemory();
    }

    /// <summary>Sabit bir dünya hedefi: varılana, engelde alternatife ya da bir sınıra kadar sürer;
    /// yürüyüş sırasında hedef değişmez.</summary>
    public static WalkPlan To(float x, float y, string purpose, WalkOptions? options = null, float? z = null)
        => new(purpose, new NavTarget(x, y, z), null, options);

    public static WalkPlan To(GamePosition target, string purpose, WalkOptions? options = null)
        => new(purpose, NavTarget.Of(target), null, options);

    public static WalkPlan To(NavTarget target, string purpose, WalkOptions? options = null)
        => new(purpose, target, null, options);

    /// <summary>Hedef her çağrıda yeniden sorulan yürüyüş (takip); hedef null dönerse yürüyüş
    /// biter.</summary>
    public static WalkPlan Follow(Func<NavTarget?> target, string purpose, WalkOptions? options = null)
    {
        // Follow mode keeps _fixed as default; NextStep resolves the target from the delegate on
        // every call.
        ArgumentNullException.ThrowIfNull(target);
        return new WalkPlan(purpose, default, target, options);
    }

    public string Purpose { get; }
    public WalkOptions Options => _o;
    /// <summary>Yürüyüş tamamlandıysa sonuç; sonuçlandırılana kadar null.</summary>
    public WalkStep? Final { get; private set; }
    public int MovesSent { get; private set; }
    /// <summary>İzlenen yer eşyasının kimliği (<see cref="Navigator.Dropped"/>); son çözülen hedeften.</summary>
    public uint? Target { get; private set; }
    public int Detours { get; private set; }
    /// <summary>
    /// Both lists are returned as copies, so callers can't change the walk's state.
    /// </summary>
    public IReadOnlyList<(double x, double y)> Waypoints => [.. _waypoints];
    public IReadOnlyList<string> Journal => [.. _journal];

    /// <summary>Yürüyüşü bir bağlama bağlar; engel hafızası bağlamınkine geçer ve seçenekte ömür
    /// verildiyse ona uygulanır.</summary>
    public void Attach(NavContext ctx)
    {
        // Re-attaching the same context does nothing, so the lifetime option is applied only on a
        // context change.
        if (ReferenceEquals(_ctx, ctx)) return;
        _ctx = ctx;
        _memory = ctx.Memory;
        if (_o.ObstacleLifetime is { } life) _memory.Lifetime = life;
    }

    /// <summary>
    /// Available only in the world (no dungeon space) and only when the option allows it.
    /// </summary>
    private global::Alrorex.GameData.Navigation.ICollisionMap? Map
        => _o.UseCollisionMap && _space is null ? _ctx?.ActiveMap : null;

    /// <summary>Yürüyüşü dışarıdan bitirir (saldırı geldiği gibi); zaten bitmişse ilk sonuç geçerlidir.</summary>
    public WalkStep Cancel(string reason)
        => Final ?? End(WalkStepKind.Cancelled, reason, null);

    /// <summary>Bir gözlemle sıradaki adımı verir. Gönderilen adım kabul edilip bitene ya da
    /// durdurulana kadar yeni adım gönderilmez (cevap gelmezse beş saniyede kabul edilmemiş sayılır).</summary>
    public WalkStep NextStep(NavObservation obs)
    {
        // Once finished, every call returns the same result without reading the observation.
        if (Final is { } done) return done;
        var now = obs.Now;
        _startTick ??= now;

        if (!obs.Alive)
            return End(WalkStepKind.Cancelled, "karakter ölü; yürüyüş bırakıldı", obs);
        if (obs.Teleporting)
            return End(WalkStepKind.Cancelled, "ışınlanma/yükleme sürüyor; yürüyüş kesildi", obs);
        // A non-null string from the gate cancels the walk with that text.
        if (_o.Gate?.Invoke() is { } gated)
            return End(WalkStepKind.Cancelled, "komut kapısı: " + gated, obs);

        // Hedef her çağrıda çözülür (takip edilen varlık canlı okunur).
        var resolved = _follow is null ? _fixed : _follow();
        if (resolved is not { } target)
            return End(WalkStepKind.Cancelled, "hedef görünür alandan çıktı (artık görünmüyor)", obs);
        // Target is updated from the resolved target even when that target is then rejected as a
        // problem.
        Target = target.Item;
        if (target.Problem() is { } badTarget)
            return End(WalkStepKind.Unreachable, badTarget, obs);

        var space = obs.Space;
        // The first observation fixes the space; any later change ends the walk.
        if (!_spaceKnown)
        {
            _space = space;
            _spaceKnown = true;
        }
        // Yürüyüş sırasında bölge değişti: ışınlanma/geçit oldu; eski koordinat artık bu yere ait değil.
        else if (_space != space)
            return End(WalkStepKind.Cancelled,
                $"bölge geçişi ({SpaceText(_space)} → {SpaceText(space)}): ışınlanma ya da mağara geçişi oldu, yürüyüş kesildi", obs);

        // Bölge geçidi düz yürüyüşle değil geçitle/ışınlanmayla yapılır: dünya ⇄ zindan, zindan ⇄
        // zindan. Geçit kullanma kararını çağıran verir; yürüyüş kendisi geçit kullanmaz.
        if (target.Dungeon != space)
            return End(WalkStepKind.Cancelled, target.Dungeon is not { } td
                ? "karakter zindanda (" + SpaceText(space) + "), hedef dünya koordinatı: çıkış yürüyüşle değil geçitle (ışınlanma) yapılır"
                : space is null
                    ? "hedef zindanda (" + SpaceText(td) + "), karakter dünyada: mağara girişi yürüyüşle değil geçitle (ışınlanma) yapılır"
                    : $"hedef başka bir zindan bölgesinde ({SpaceText(td)}; karakter {SpaceText(space)})", obs);

        var pos = obs.Position;
        var remaining = ObstacleMemory.Dist(pos.X, pos.Y, target.X, target.Y);

        // Bu hedefe bu yerden az önce ulaşılamadıysa yeniden deneme süresi dolana kadar uğraşılmaz
        // (başka yerden denenebilir).
        if (MovesSent == 0 && _hop is null
            && _memory.Unreachable(space, target.X, target.Y, now, pos.X, pos.Y) is { } known)
            return End(WalkStepKind.Blocked,
                $"bu hedefe bu yerden az önce ulaşılamadı ({known.Reason}); {Math.Max(1, (known.Until - now) / 1000)} sn yeniden denenmez (başka yerden denenebilir)", obs, false);
        // Timeout is measured from the first NextStep, across all hops and detours.
        if (now - _startTick.Value > _o.Timeout.TotalMilliseconds)
            return End(WalkStepKind.TimedOut,
                $"{_o.Timeout.TotalSeconds:0} sn içinde varılamadı; kalan {remaining:0} birim{BlockSuffix()}", obs);
        // Applies only in follow mode. A fixed target may be any distance away.
        if (_follow is not null && remaining > _o.MaxFollowDistance)
            return End(WalkStepKind.Cancelled,
                $"hedef {remaining:0} birim uzaklaştı (sınır {_o.MaxFollowDistance:0}); takip edilmez", obs);

        if (_hop is { } hop)
        {
            // Evaluate may also set _lastHopPresumed, _needVerify and _verified as side effects.
            var state = Evaluate(hop, obs, out var stopX, out var stopY);
            switch (state)
            {
                case HopState.InFlight:
                    return Wait($"yürüyor ({WalkText.Xy(pos.X, pos.Y)} → {WalkText.Xy(hop.X, hop.Y)})");
                case HopState.Verifying:
                    return Wait("adım sonu sunucu durdurmasına karşı doğrulanıyor");
                case HopState.Lost:
                    _hop = null;
                    Note($"adım isteğinin sonucu bildirilmedi ({UnansweredHopMs / 1000} sn); kabul edilmemiş sayıldı");
                    // A lost hop shares the consecutive rejection counter with OnMoveResult
                    // failures.
                    if (++_rejects >= _o.MaxRejects)
                        return End(WalkStepKind.Unreachable, $"{_rejects} adımın sonucu alınamadı", obs);
                    break;
                case HopState.Superseded:
                    _hop = null;
                    if (++_interruptions > MaxInterruptions)
                        return End(WalkStepKind.Cancelled,
                            $"hareket {MaxInterruptions} kez başka bir komutla değişti (elle tıklama, saldırı yaklaşması); yürüyüş bırakıldı", obs);
                    Note("hareket başka bir komutla değişti; bulunulan yerden yeniden planlanıyor");
                    break;
                case HopState.Stopped:
                    _hop = null;
                    // Clearing _prevStart restarts progress measuring. A stop within
                    // ArriveDistance of the target counts as verified arrival rather than an
                    // obstacle.
                    _prevStart = null;
                    _lastHopPresumed = false;
                    if (remaining <= _o.ArriveDistance)
                    {
                        _needVerify = false;
                        _verified = true;
                        break;
                    }
                    // OnBlocked returns a final step, or null after inserting a detour; null falls
                    // through to plan the next hop toward that detour.
                    if (OnBlocked(stopX, stopY, hop.DirX, hop.DirY,
                            "sunucu karakteri adım hedefinden önce durdurdu (0xB023)", target, obs) is { } durdu)
                        return durdu;
                    break;
                case HopState.Done:
                    _hop = null;
                    break;
            }
        }

        if (remaining <= _o.ArriveDistance)
        {
            // A side step is sent only when a presumed hop later turned out wrong. Its length is
            // min(1.5, 0.4·ArriveDistance): 1.2 for ArriveDistance 3, 1.5 for 5. The direction
            // (-y, x) is perpendicular to the last move, so (1,0) gives (0,1).
            if (_needVerify && MovesSent > 0)
            {
                if (TooSoon(now))
                    return Wait("adım aralığı");
                // Varış kısa bir yan adımla doğrulanır: sunucu konumu adımın yankısıyla sorulur.
                var len = Math.Min(1.5, _o.ArriveDistance * 0.4);
                var (dx, dy) = _lastDir is { } last ? (-last.Y, last.X) : (1d, 0d); // son hareket yönüne dik
                var tx = pos.X + dx * len;
                var ty = pos.Y + dy * len;
                // MovesSent rises only when OnMoveResult reports this hop, like any other move.
                _hop = new Hop { X = tx, Y = ty, SentTick = now, StartX = pos.X, StartY = pos.Y, DirX = dx, DirY = dy, LegX = target.X, LegY = target.Y, ToTarget = true, Verify = true };
                _lastSendTick = now;
                return new WalkStep(WalkStepKind.Move, (float)tx, (float)ty, null, "varış doğrulama adımı (sunucu konumu yankıyla sorulur)");
            }
            var doneReason = MovesSent > 0
                ? $"hedefe varıldı: {WalkText.Xy(pos.X, pos.Y)}, {MovesSent} adım{(Detours > 0 ? $", {Detours} alternatif ara nokta" : "")}; {(_verified ? "sunucu konumuyla doğrulandı" : "sunucu son adımı kabul etti, beklenen sürede durdurma (0xB023) gelmedi")}"
                : $"zaten hedefte ({remaining:0.0} birim; hareket gerekmedi)";
            return End(WalkStepKind.Arrived, doneReason, obs);
        }
        // MovesSent counts every reported result, rejected ones included, so rejections also use
        // up this budget.
        if (MovesSent >= _o.MaxMoves)
            return End(WalkStepKind.Blocked,
                $"istek üst sınırı ({_o.MaxMoves}) doldu; kalan {remaining:0} birim{BlockSuffix()}", obs);

        // Varılmış ara noktalar düşülür.
        while (_waypoints.Count > 0 && ObstacleMemory.Dist(pos.X, pos.Y, _waypoints[0].x, _waypoints[0].y) <= Math.Max(2, Math.Min(_o.ArriveDistance, 5)))
        {
            _waypoints.RemoveAt(0);
            if (_waypoints.Count == 0 && _mapPathActive)
            {
                _mapPathActive = false;
                _mapPlanned = false;
            }
        }

        if (_waypoints.Count == 0)
        {
            // A noted obstacle on the straight line triggers a detour before any hop. PlanAround
            // returns non-null only when it ends the walk; otherwise its inserted waypoint is
            // aimed at below in this same call.
            if (_memory.Crossing(space, pos.X, pos.Y, target.X, target.Y, 3, now) is { } known3)
            {
                Note($"hedefe düz yol bilinen engelden geçiyor ({WalkText.Xy(known3.X, known3.Y)}: {known3.Reason})");
                if (PlanAround(pos, target, obs) is { } proaktif)
                    return proaktif;
            }
            else if (Map is { } map && !_mapPlanned)
            {
                // The raycast and plan stop at 400 units. A target 1000 units away along x is
                // clipped to a point 400 units out, and the remainder is planned again once that
                // path is used up.
                var (csX, csY) = Clip(pos.X, pos.Y, target.X, target.Y, 400);
                var grounded = map.Raycast(pos.X, pos.Y, csX, csY);
                if (grounded.Blocked)
                {
                    // Set before planning, so a failed plan is not rerun every step.
                    _mapPlanned = true;
                    var plan = GridPlanner.Plan(map, pos.X, pos.Y, csX, csY, _memory, now, _o.Avoid);
                    if (plan.Found)
                    {
                        var yol = plan.Waypoints.ToList();
                        // The final planned point is dropped when it equals the target, so the
                        // target keeps its own hop with Z and stop-short handling.
                        if (yol.Count > 0 && ObstacleMemory.Dist(yol[^1].X, yol[^1].Y, target.X, target.Y) < 0.01)
                            yol.RemoveAt(yol.Count - 1); // hedef kendi adımıyla geliyor
                        _waypoints.AddRange(yol);
                        _mapPathActive = yol.Count > 0;
                        Note($"navmesh engeli {WalkText.Xy(grounded.X, grounded.Y)} ({grounded.Detail}); {plan.Waypoints.Count} ara noktalı yol planlandı ({plan.Expanded} düğüm)");
                    }
                    else
                    {
                        // Kept so later Blocked reasons carry the planner failure through
                        // MapSuffix.
                        _mapNote = "navmesh: " + plan.Failure;
                        Note($"navmesh engeli {WalkText.Xy(grounded.X, grounded.Y)} ({grounded.Detail}); {plan.Failure} — sunucu geri bildirimiyle denenecek");
                    }
                }
            }
        }

        var (targetX, targetY) = _waypoints.Count > 0 ? _waypoints[0] : (target.X, target.Y);
        var isTarget = _waypoints.Count == 0;

        // Hedefin üstüne değil önüne varılır.
        if (isTarget && _o.StopShort)
        {
            var total = ObstacleMemory.Dist(pos.X, pos.Y, targetX, targetY);
            var stopShortMargin = _o.ArriveDistance * 0.6;
            if (total > stopShortMargin)
            {
                targetX = (float)(pos.X + (targetX - pos.X) * (total - stopShortMargin) / total);
                targetY = (float)(pos.Y + (targetY - pos.Y) * (total - stopShortMargin) / total);
            }
        }

        var leg = ObstacleMemory.Dist(pos.X, pos.Y, targetX, targetY);
        // Standing on the current aim pops it when it is a waypoint and waits one call before
        // moving on.
        if (leg < 0.01)
        {
            if (_waypoints.Count > 0) _waypoints.RemoveAt(0);
            return Wait("ara noktadayız");
        }

        // Bir adım en çok MaxHop kadar uzar.
        var step = Math.Min(_o.MaxHop, leg);
        var hopX = pos.X + (targetX - pos.X) * step / leg;
        var hopY = pos.Y + (targetY - pos.Y) * step / leg;

        // The hop point is always checked. The target itself is also checked when this hop would
        // reach the aim. Either hit gives a detour or a wait; no move is sent into an avoided
        // area.
        if (_o.Avoid is { } avoid
            && (avoid(hopX, hopY) || (isTarget && step >= leg - 0.01 && avoid(target.X, target.Y))))
        {
            if (_o.NavigateObstacles && Detours < _o.MaxDetours
                && DetourPlanner.Choose(pos.X, pos.Y, targetX, targetY, space, _o.DetourDistance,
                       _memory, Map, avoid, _tried, _side, now) is { } yon)
            {
                AddDetour(yon, "yol kaçınılan alandan (Uzaklaş) geçiyor");
                return Wait("kaçınılan alanın çevresinden ara nokta seçildi");
            }
            return Wait("yol bir kaçınılan alana (Uzaklaş canavarı mesafesi) giriyor; bekleniyor");
        }

        // With the last send at tick 1000, a step at 1200 waits and one at 1250 may go.
        if (TooSoon(now))
            return Wait("adım aralığı");

        // Only a hop that reaches the target aim carries the target's Z and counts as ToTarget.
        var fromTarget = isTarget && step >= leg - 0.01;
        // Guards the division; step is at least 0.01 here because shorter legs returned above.
        var den = Math.Max(step, 1e-6);
        _hop = new Hop
        {
            X = hopX,
            Y = hopY,
            Z = fromTarget ? target.Z : null,
            SentTick = now,
            StartX = pos.X,
            StartY = pos.Y,
            DirX = (hopX - pos.X) / den,
            DirY = (hopY - pos.Y) / den,
            LegX = targetX,
            LegY = targetY,
            ToTarget = fromTarget
        };
        // The last direction steers the arrival side step and is the fallback obstacle direction
        // in OnMoveResult.
        _lastDir = (_hop.DirX, _hop.DirY);
        _lastSendTick = now;
        return new WalkStep(WalkStepKind.Move, (float)hopX, (float)hopY, _hop.Z,
            fromTarget ? "hedefe son adım" : isTarget ? $"hedefe doğru {step:0} birim" : $"ara noktaya doğru {step:0} birim");
    }

    /// <summary>Gönderilen adıma gelen kararı bildirir. Kabulde after bildirildiyse sunucunun kabul
    /// ettiği varış, adımın başlangıcı ve beklenen süresi ondan alınır; sunucu konumu düzeltmesi
    /// engel olarak işlenir.</summary>
    public void OnMoveResult(WalkStep sent, ActionOutcome outcome, NavObservation? after)
    {
        // Results arriving after the walk ended, with no pending hop, or for a non-move step are
        // ignored.
        if (Final is not null || _hop is not { } hop || !sent.IsMove) return;
        // Counted before the success check, so rejected requests count toward MaxMoves.
        MovesSent++;
        var now = after?.Now ?? Environment.TickCount64;
        if (!outcome.Success)
        {
            // Konum/dayanak/tempo gibi hareket dışı geri bildirimler, karakterin yolu engellediğini kanıtlamaz.
            _hop = null;
            _rejects++;
            Note($"adım kabul edilmedi ({_rejects}/{_o.MaxRejects}): {outcome.Message}");
            // An uncorrelated failure whose message contains this word ends the walk as Cancelled
            // instead of adding to the Unreachable count.
            if (outcome.Trace?.Correlation == ActionCorrelation.None && outcome.Message.Contains("ölü", StringComparison.Ordinal))
            {
                End(WalkStepKind.Cancelled, "hareket gönderilmedi: " + outcome.Message, after);
            }
            else if (_rejects >= _o.MaxRejects)
            {
                End(WalkStepKind.Unreachable, $"sunucu {_rejects} kez üst üste hareketi kabul etmedi ya da yanıtlamadı (son: {outcome.Message})", after);
            }
            return;
        }
        // The rejection limit is for consecutive failures only.
        _rejects = 0;
        hop.Accepted = true;
        hop.AcceptedTick = now;
        // Without an after-observation, the hop keeps the requested point and an ExpectedMs of 0,
        // so Verifying lasts only StopGraceMs.
        if (after is not { } obsAfter) return;
        var ack = obsAfter.Destination;
        // A server destination more than 1 unit from the request replaces the hop point, so
        // Evaluate later compares against what the server accepted.
        if (ack.HasValue && ObstacleMemory.Dist(ack.Value.X, ack.Value.Y, hop.X, hop.Y) > 1)
        {
            Note($"sunucunun kabul ettiği varış {WalkText.Xy(ack.Value.X, ack.Value.Y)} istekten ({WalkText.Xy(hop.X, hop.Y)}) farklı; sunucu değeri esas alındı");
            hop.X = ack.Value.X;
            hop.Y = ack.Value.Y;
        }
        // A correction stamped at or after the send means the server supplied a start anchor.
        // Otherwise the local position is the best start.
        var accepted = obsAfter.LastCorrectionTick >= hop.SentTick;
        var origin = accepted ? obsAfter.Anchor : obsAfter.Position;
        hop.StartX = origin.X;
        hop.StartY = origin.Y;
        // Speeds of 0.1 or less fall back to 5 units/s. A 20-unit hop at 5 units/s expects 4000
        // ms.
        var sp = obsAfter.Speed > 0.1 ? obsAfter.Speed : 5f;
        hop.ExpectedMs = ObstacleMemory.Dist(hop.StartX, hop.StartY, hop.X, hop.Y) / sp * 1000;
        // Without a server anchor, drift and progress can't be judged, so this acceptance only
        // starts the timers.
        if (!accepted)
        {
            // Sunucu kaynak konumu vermedi.
            if (hop.Verify)
            {
                _needVerify = false;
                Note("doğrulama yankısında sunucu kaynak konumu yok; varış yalnız kabul ve durdurma yokluğuyla bildirilecek");
            }
            return;
        }
        // The current follow target is used when one is available; otherwise _fixed.
        var tg = _follow is { } fl ? fl() ?? _fixed : _fixed;
        var drifted = obsAfter.LastCorrection > _o.CorrectionTolerance;

        // Varış doğrulama adımının yankısı: sapma yoksa varış doğrulanmıştır.
        if (hop.Verify)
        {
            _lastHopPresumed = false;
            if (!drifted)
            {
                _needVerify = false;
                _verified = true;
                Note("varış sunucu konumuyla doğrulandı (" + WalkText.Xy(origin.X, origin.Y) + ")");
                return;
            }
            // Yankı da hareket gerektiriyor: varış gerçekte sunucu konumu. Orası engelli sayılır.
            _hop = null;
            _prevStart = null;
            var (dirX, dirY) = _lastDir ?? (1, 0);
            OnBlocked(origin.X, origin.Y, dirX, dirY,
                $"varış doğrulanamadı: sunucu konumu {WalkText.Xy(origin.X, origin.Y)} (tahminden {obsAfter.LastCorrection:0.0} birim farklı)",
                tg, obsAfter);
            return;
        }

        // The previous hop was presumed complete but the server position differs. Arrival must be
        // re-verified, and the obstacle direction is the previous leg's unit vector: start (0,0)
        // and leg (10,0) give (1,0).
        if (_lastHopPresumed && drifted)
        {
            // Zaman aşımıyla tamamlanmış varsayılmıştı, yer yanlış çıktı: varış yeniden doğrulanır ve
            // bulunulan yer engel olarak hafızaya alınır.
            _needVerify = true;
            var (fromX, fromY) = _prevStart is { } prev && _prevLeg is { } leg
                    && ObstacleMemory.Dist(prev.X, prev.Y, leg.X, leg.Y) > 0.01
                ? ((leg.X - prev.X) / ObstacleMemory.Dist(prev.X, prev.Y, leg.X, leg.Y), (leg.Y - prev.Y) / ObstacleMemory.Dist(prev.X, prev.Y, leg.X, leg.Y))
                : (hop.DirX, hop.DirY);
            _memory.Note(_space, origin.X, origin.Y, fromX, fromY, $"sunucu konumu tahminden {obsAfter.LastCorrection:0.0} birim farklı", now);
            _lastBlock = $"sunucu konumu düzeltmesi {obsAfter.LastCorrection:0.0} birim @ {WalkText.Xy(origin.X, origin.Y)}";
            Note($"önceki adım tamamlanmamış: sunucu konumu {WalkText.Xy(origin.X, origin.Y)} (tahminden {obsAfter.LastCorrection:0.0} birim farklı)");
        }
        // Gain is how much closer this start is to the previous leg aim than the previous start
        // was. Going from 30 to 29 units gives 1, which is under 2 and counts as no progress.
        // MaxNoProgress such steps in a row are handled as an obstacle.
        bool noProgress = false;
        if (_prevStart is { } ps && _prevLeg is { } pl)
        {
            var gain = ObstacleMemory.Dist(ps.X, ps.Y, pl.X, pl.Y) - ObstacleMemory.Dist(origin.X, origin.Y, pl.X, pl.Y);
            _noProgress = gain < 2 ? _noProgress + 1 : 0;
            if (_noProgress >= _o.MaxNoProgress)
            {
                _noProgress = 0;
                noProgress = true;
            }
        }
        _prevStart = (origin.X, origin.Y);
        _prevLeg = (hop.LegX, hop.LegY);
        _lastHopPresumed = false;
        // The step OnBlocked returns is not passed on here. If it ended the walk, Final is set and
        // the next NextStep returns it.
        if (noProgress)
        {
            _hop = null;
            _prevStart = null;
            OnBlocked(origin.X, origin.Y, hop.DirX, hop.DirY,
                $"sunucu konumunda {_o.MaxNoProgress} adımdır ilerleme yok", tg, obsAfter);
        }
    }

    private HopState Evaluate(Hop hop, NavObservation obs, out double stopX, out double stopY)
    {
        // The out values matter only for Stopped.
        stopX = stopY = 0;
        // An unanswered hop sent at 10000 becomes Lost at 15001.
        if (!hop.Accepted)
            return obs.Now - hop.SentTick > UnansweredHopMs ? HopState.Lost : HopState.InFlight;

        // Sunucu karakteri durdurdu. Konum adıma yakınsa adım varılmış sayılır; değilse bulunulan
        // yer engeldir.
        if (obs.ServerStopped)
        {
            var anchor = obs.Anchor;
            if (ObstacleMemory.Dist(anchor.X, anchor.Y, hop.X, hop.Y) <= Math.Max(2, Math.Min(_o.ArriveDistance, 5)))
            {
                _lastHopPresumed = false;
                if (hop.Verify || hop.ToTarget)
                {
                    _needVerify = false;
                    _verified = true;
                }
                return HopState.Done;
            }
            stopX = anchor.X;
            stopY = anchor.Y;
            return HopState.Stopped;
        }

        // A different server destination, or movement with no destination at all, means another
        // command took over.
        if (obs.Destination is { } destination && ObstacleMemory.Dist(destination.X, destination.Y, hop.X, hop.Y) > 1)
            return HopState.Superseded;
        if (obs.Destination is null && obs.RawMoving)
            return HopState.Superseded;
        if (obs.Moving)
            return HopState.InFlight;

        // Beklenen yürüme süresi ve durdurma payı dolana kadar sunucu durdurması beklenir.
        if (obs.Now - hop.AcceptedTick < hop.ExpectedMs + _o.StopGraceMs)
            return HopState.Verifying;

        // Durdurma gelmedi: adım tamamlanmış varsayılır; sapma bir sonraki yankıda işlenir.
        _lastHopPresumed = true;
        return HopState.Done;
    }

    /// <summary>Bulunulan yer bir engeldir: hafızaya alır, harita yolunu bırakır ve etrafından
    /// dolaşmayı PlanAround'a devreder.</summary>
    private WalkStep? OnBlocked(double x, double y, double dirX, double dirY, string why, NavTarget target, NavObservation? obs)
    {
        var now = obs?.Now ?? Environment.TickCount64;
        _memory.Note(_space, x, y, dirX, dirY, why, now);
        _lastBlock = why + " @ " + WalkText.Xy(x, y);
        Note("engel: " + _lastBlock);
        if (_mapPlanned)
        {
            // Haritanın dediği yolun üstünde sunucu kanıtlı engel var; yol baştan değerlendirilsin.
            _waypoints.Clear();
            _mapPlanned = false;
            _mapPathActive = false;
        }
        return PlanAround(x, y, target, obs);
    }

    /// <summary>Bulunulan yerden engelin etrafına geçmek için ara nokta seçer; seçilemezse ya da
    /// alternatif sınırı dolduysa yürüyüşü bitirir.</summary>
    private WalkStep? PlanAround((double x, double y) pos, NavTarget target, NavObservation? obs)
        => PlanAround(pos.x, pos.y, target, obs);

    private WalkStep? PlanAround(GamePosition pos, NavTarget target, NavObservation? obs)
        => PlanAround(pos.X, pos.Y, target, obs);

    /// <summary>
    /// Ends the walk when detours are disabled, the limit is reached or no candidate is found.
    /// Otherwise it inserts a detour chosen relative to the current waypoint and returns null.
    /// </summary>
    private WalkStep? PlanAround(double px, double py, NavTarget target, NavObservation? obs)
    {
        var now = obs?.Now ?? Environment.TickCount64;
        if (!_o.NavigateObstacles || _o.MaxDetours <= 0)
            return End(WalkStepKind.Blocked, "engel (" + (_lastBlock ?? "bilinen engel") + "); engelin etrafından dolaşma kapalı", obs);
        if (Detours >= _o.MaxDetours)
            return End(WalkStepKind.Blocked, $"{Detours} alternatif ara nokta denendi, hedefe ilerlenemedi; son engel: {_lastBlock ?? "bilinmiyor"}{MapSuffix()}", obs);
        var (targetX, targetY) = _waypoints.Count > 0 ? _waypoints[0] : (target.X, target.Y);
        // Bir ara noktaya gidiliyorsa alternatif o noktaya göre seçilir.
        if (DetourPlanner.Choose(px, py, targetX, targetY, _space, _o.DetourDistance, _memory, Map,
                _o.Avoid, _tried, _side, now) is not { } candidate)
            return End(WalkStepKind.Blocked, $"{WalkText.Xy(px, py)} çevresinde uygun ara nokta yok (bilinen engeller, kaçınılan alanlar{(Map is null ? "" : ", navmesh")}); son engel: {_lastBlock ?? "bilinmiyor"}{MapSuffix()}", obs);
        AddDetour(candidate, _lastBlock ?? "engel");
        return null;
    }

    /// <summary>
    /// A new detour resets the no-progress count. The candidate joins _tried and its side is
    /// remembered, so the next choice can take both into account.
    /// </summary>
    private void AddDetour(DetourPlanner.Candidate c, string why)
    {
        Detours++;
        _noProgress = 0;
        _tried.Add((c.X, c.Y));
        _side = c.Side;
        _waypoints.Insert(0, (c.X, c.Y));
        Note($"alternatif ara nokta {Detours}/{_o.MaxDetours}: {c.Why} → {WalkText.Xy(c.X, c.Y)} ({why})");
    }

    /// <summary>
    /// Wait steps carry zero coordinates, which callers should not use as a position.
    /// </summary>
    private WalkStep Wait(string reason) => new(WalkStepKind.Wait, 0, 0, null, reason);

    /// <summary>
    /// False before the first send, so the first hop is never delayed.
    /// </summary>
    private bool TooSoon(long now) => _lastSendTick is { } t && now - t < MinHopIntervalMs;

    /// <summary>
    /// The first call wins. An unreachable record is written only for a fixed, valid target, with
    /// remember set, an observation present and a Blocked, TimedOut or Cancelled result; retry
    /// opens BlockedRetry after that observation. Without an observation the end position is the
    /// world origin.
    /// </summary>
    private WalkStep End(WalkStepKind kind, string reason, NavObservation? obs, bool remember = true)
    {
        if (Final is { } already) return already;
        var endPos = obs?.Position ?? GamePosition.FromWorld(0f, 0f);
        var step = new WalkStep(kind, endPos.X, endPos.Y, null, Purpose + ": " + reason);
        Final = step;
        _hop = null;
        if (remember && kind is WalkStepKind.Blocked or WalkStepKind.TimedOut or WalkStepKind.Cancelled
            && _follow is null && obs is { } last && _fixed.Problem() is null)
            _memory.NoteUnreachable(_space, _fixed.X, _fixed.Y, reason, last.Now + (long)_o.BlockedRetry.TotalMilliseconds, last.Position.X, last.Position.Y);
        Note(WalkText.Kind(kind) + ": " + reason);
        // Sonuç aktif bağlama bildirilir.
        _ctx?.Report(this, step);
        if (kind != WalkStepKind.Arrived)
            _o.Log?.Invoke($"Gezgin ({Purpose}) {WalkText.Kind(kind)}: {reason}");
        return step;
    }

    /// <summary>
    /// The journal keeps the last MaxJournal entries. Only entries whose text starts with the
    /// obstacle, detour or navmesh prefixes are forwarded to the log.
    /// </summary>
    private void Note(string text)
    {
        _journal.Add(text);
        if (_journal.Count > MaxJournal) _journal.RemoveAt(0);
        if (text.StartsWith("engel", StringComparison.Ordinal) || text.StartsWith("alternatif", StringComparison.Ordinal)
            || text.StartsWith("navmesh", StringComparison.Ordinal))
            _o.Log?.Invoke("Gezgin (" + Purpose + "): " + text);
    }

    private string BlockSuffix() => _lastBlock is null ? "" : "; son engel: " + _lastBlock;
    private string MapSuffix() => _mapNote is null ? "" : "; " + _mapNote;

    /// <summary>
    /// Returns the end point unchanged when it is within max. Otherwise it returns the point max
    /// units along the line: (0,0)→(1000,0) with max 400 gives (400,0).
    /// </summary>
    private static (double x, double y) Clip(double x1, double y1, double x2, double y2, double max)
    {
        var d = ObstacleMemory.Dist(x1, y1, x2, y2);
        return d <= max ? (x2, y2) : (x1 + (x2 - x1) * max / d, y1 + (y2 - y1) * max / d);
    }

    /// <summary>
    /// A null space is the world; any value is a dungeon space number.
    /// </summary>
    private static string SpaceText(ushort? space) => space is { } s ? $"zindan bölgesi {s}" : "dünya";
}
