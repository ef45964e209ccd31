/*
 * Keeps per-world navigation state and runs walk plans against a game session. Navigator maps each
 * GameWorld to one NavContext through a weak table. Each context holds remembered obstacles, an
 * optional map of its own, and counts of reported step kinds. One shared navmesh is opened lazily
 * from the client directory under MapGate and is used whenever a context has no map. StepAsync and
 * DriveAsync move a plan forward one move at a time and report each outcome back to it.
 * LineOfSight checks remembered obstacles before it asks the map.
 */
namespace Alrorex.Engine.Bot.Navigation;

using Alrorex.Engine.Game;
using Alrorex.GameData.Navigation;

// Bir oyun dünyasına ait engel belleği, harita ve yürüyüş istatistikleri.
public sealed class NavContext
{
    /// <summary>
    /// The constructor is internal, so outside code gets contexts only through Navigator.ContextOf,
    /// which creates one per world.
    /// </summary>
    internal NavContext() { }

    public ObstacleMemory Memory { get; } = new();

    public ICollisionMap? Map { get; set; }

    // Bağlama özel harita yoksa paylaşılan navmesh kullanılır.
    public ICollisionMap? ActiveMap => Map ?? Navigator.SharedMap().map;

    /// <summary>
    /// Null until the first Report call.
    /// </summary>
    public (string purpose, WalkStep step, DateTime utc)? Last { get; private set; }

    private readonly Dictionary<WalkStepKind, int> _totals = new();
    public IReadOnlyDictionary<WalkStepKind, int> Totals
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Report keeps
        // counting.
        get { lock (_totals) return new Dictionary<WalkStepKind, int>(_totals); }
    }

    internal void Report(WalkPlan plan, WalkStep final)
    {
        Last = (plan.Purpose, final, DateTime.UtcNow);
        // A kind that has not been seen yet starts at zero, so its first report stores 1.
        lock (_totals) _totals[final.Kind] = _totals.GetValueOrDefault(final.Kind) + 1;
    }
}

// Yürüyüş planlarını oyun oturumu üzerinde yürütür; navmesh oyun klasöründen
// ilk ihtiyaçta açılır.
public static class Navigator
{
    /// <summary>
    /// Keys are held weakly, so a context goes away with its GameWorld and needs no explicit
    /// cleanup.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameWorld, NavContext>
        Contexts = new();

    public static NavContext ContextOf(GameSession session) => ContextOf(session.World);
    public static NavContext ContextOf(GameWorld world) =>
        Contexts.GetValue(world, _ => new NavContext());

    /// <summary>
    /// Uses TryGetValue instead of ContextOf, so describing a world never creates a context. With
    /// no context, the counts are zero and the shared map status is shown.
    /// </summary>
    public static Alrorex.Shared.Game.NavigationStatusView Describe(GameWorld world)
    {
        // Obstacle ages are measured against this one tick. For example, a LastTick 4500 ms
        // earlier gives an age of 4 seconds after integer division.
        var now = Environment.TickCount64;
        Contexts.TryGetValue(world, out var ctx);
        var obs = ctx?.Memory.Snapshot(now) ?? Array.Empty<ObstacleMemory.Obstacle>();
        var last = ctx?.Last;
        return new Alrorex.Shared.Game.NavigationStatusView
        {
            MapStatus = ctx?.Map?.Source ?? SharedMapStatus(),
            Obstacles = obs.Count,
            Recent = obs.OrderByDescending(o => o.LastTick).Take(20)
                .Select(o => new Alrorex.Shared.Game.ObstacleView(o.X, o.Y, o.Space is not null, o.Reason, o.Hits, (int)((now - o.LastTick) / 1000))).ToList(),
            LastWalk = last?.step.Reason ?? string.Empty,
            LastWalkKind = last?.step.Kind.ToString() ?? string.Empty,
            Totals = ctx?.Totals.ToDictionary(t => t.Key.ToString(), t => t.Value) ?? new(),
        };
    }

    private static string? _clientDirectory;
    /// <summary>
    /// Null while no directory is set. Otherwise the Lazy runs Open at most once, on the first
    /// access to Value.
    /// </summary>
    private static Lazy<(ICollisionMap? map, string status)>? _shared;
    /// <summary>
    /// Guards _clientDirectory and _shared. The Lazy value itself is evaluated outside this lock.
    /// </summary>
    private static readonly object MapGate = new();

    // Oyun klasörü değişirse navmesh yeniden (tembel) açılır; eskisi kapatılır.
    public static void UseClientDirectory(string? silkroadDirectory)
    {
        lock (MapGate)
        {
            // Returns early only when the directory matches (case ignored) and a Lazy already
            // exists.
            if (string.Equals(_clientDirectory, silkroadDirectory, StringComparison.OrdinalIgnoreCase)
                && _shared != null) return;
            var previous = _shared;
            _clientDirectory = silkroadDirectory;
            _shared = silkroadDirectory == null
                ? null
                : new Lazy<(ICollisionMap?, string)>(
                      () => Open(silkroadDirectory), LazyThreadSafetyMode.ExecutionAndPublication);
            // Only a map that was actually opened and is IDisposable gets disposed. A Lazy that
            // was never opened is simply dropped.
            if (previous != null && previous.IsValueCreated && previous.Value.map is IDisposable d) d.Dispose();
        }
    }

    public static (ICollisionMap? map, string status) SharedMap()
    {
        Lazy<(ICollisionMap?, string)>? shared;
        // Only the reference is read under the lock. Value is evaluated afterwards, so a slow open
        // does not hold MapGate.
        lock (MapGate) shared = _shared;
        if (shared == null)
            return (null, "navmesh kullanılmıyor (oyun klasörü verilmedi)");
        return shared.Value;
    }

    public static string SharedMapStatus()
    {
        Lazy<(ICollisionMap?, string)>? shared;
        lock (MapGate) shared = _shared;
        if (shared == null) return "navmesh kullanılmıyor (oyun klasörü verilmedi)";
        // Does not force the open. Before first use it reports that the navmesh has not been
        // opened yet.
        return shared.IsValueCreated ? shared.Value.Item2 : "navmesh henüz açılmadı (ilk yürüyüşte açılır)";
    }

    /// <summary>
    /// Read failures of the listed kinds become a null map with the error text as the status. The
    /// Lazy caches that result, so the open is not retried until the directory changes.
    /// </summary>
    private static (ICollisionMap? map, string status) Open(string dir)
    {
        try
        {
            var nav = NavMeshCollision.Open(dir, "169841");
            return (nav, nav.Source);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return (null, "navmesh okunamadı: " + ex.Message);
        }
    }

    // Planın bir adımını yürütür: sonuçlanmışsa sonucu döner, değilse
    // sıradaki noktaya hareket gönderir ve sonucu plana bildirir.
    public static async Task<WalkStep> StepAsync(
        this WalkPlan plan, GameSession session, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(session);
        // A settled plan returns its result without reading the session.
        if (plan.Final is { } settled) return settled;

        plan.Attach(Navigator.ContextOf(session));
        var read = NavObservation.Read(session.World);
        // Without an observation, the plan is cancelled and the cancel result is returned.
        if (read is not { } obs)
            return plan.Cancel("karakter verisi yok (dünyaya giriş doğrulanmadı)");

        var step = plan.NextStep(obs);
        // Waits and final steps are returned without sending a move.
        if (!step.IsMove) return step;

        ActionOutcome outcome;
        try
        {
            outcome = await session.Actions
                .MoveToAsync(step.X, step.Y, ct, z: step.Z)
                .ConfigureAwait(false);
        }
        // Çağıran iptal ettiyse plan iptal olarak kapanır, istisna yeniden fırlatılır.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            plan.Cancel("çağıran iptal etti");
            throw;
        }

        // The world is read again after the move, so the plan judges the outcome against the fresh
        // observation.
        plan.OnMoveResult(step, outcome, NavObservation.Read(session.World));
        // Returns the settled result if this move finished the plan, otherwise the move step
        // itself.
        return plan.Final ?? step;
    }

    // Plan sonuçlanana kadar adım adım yürütür; adımlar arasında isteğe bağlı
    // bir iş çalıştırır.
    public static async Task<WalkStep> DriveAsync(
        this WalkPlan plan, GameSession session,
        Func<CancellationToken, Task>? between, CancellationToken ct, int idleDelayMs = 250)
    {
        // Loops until a final step comes back. After a move it pauses a fixed 150 ms; after a wait
        // it pauses idleDelayMs clamped to 50–2000, so 10 becomes 50 and 5000 becomes 2000.
        // Cancellation ends the loop as an exception, not as a returned step.
        while (true)
        {
            var step = await plan.StepAsync(session, ct).ConfigureAwait(false);
            if (step.IsFinal) return step;
            if (between != null) await between(ct).ConfigureAwait(false);
            await Task.Delay(step.IsMove
                ? 150
                : Math.Clamp(idleDelayMs, 50, 2000), ct).ConfigureAwait(false);
        }
    }

    // Canlı test bittiyse ya da bütçesi tükendiyse yeni hareketi engelleyen kapı.
    public static Func<string?> TestGate(LiveTestGuard? test) => () =>
        test is { HuntAllowed: false, Ended: false }
            ? $"canlı test '{test.Record.ScenarioId}' bütçesi bitti ya da sonlandırılıyor: yeni hareket gönderilmez"
            : test is { Ended: true }
                ? $"canlı test '{test.Record.ScenarioId}' bitti: yeni hareket gönderilmez"
                : null;

    /// <summary>Yerdeki eşyaya yürüyüş hedefi; eşyanın kimliği hedefte taşınır.</summary>
    public static NavTarget? Dropped(uint uid, GamePosition at) => NavTarget.Of(at) with { Item = uid };

    /// <summary>
    /// Goes through LineOfSight, so remembered obstacles count as well as the map.
    /// </summary>
    public static bool BehindObstacle(GameSession session, GamePosition from, GamePosition to)
        => LineOfSight(session, from, to).Blocked;

    public static (IReadOnlyList<(double x, double y)> waypoints, int expanded, string? reason) PlanPath(
        ICollisionMap map, double sx, double sy, double tx, double ty,
        double cell = 5, double margin = 60, int maxNodes = 8_000)
    {
        // Only the waypoints, the expanded-node count and the failure text are passed back from
        // the planner result.
        var p = GridPlanner.Plan(map, sx, sy, tx, ty, null, Environment.TickCount64, null, cell, margin, maxNodes);
        return (p.Waypoints, p.Expanded, p.Failure);
    }

    // İki konum arasında görüş hattı: önce bilinen engeller, sonra harita.
    // Zindanlarda navmesh okunmadığından yalnız bilinen engellere bakılır.
    public static CollisionQuery LineOfSight(GameSession session, GamePosition from, GamePosition to)
    {
        var ctx = Navigator.ContextOf(session);
        if (from.IsDungeon || to.IsDungeon)
        {
            // Positions in different regions are not compared; they are reported as blocked at the
            // target.
            if (from.Region != to.Region)
                return new CollisionQuery(CollisionVerdict.Blocked, to.X, to.Y, "farklı bölge (zindan/dünya)");
            var zhit = ctx.Memory.Crossing(from.Region, from.X, from.Y,
                to.X, to.Y, 2, Environment.TickCount64);
            // With no remembered hit the answer is NoData rather than clear, because no dungeon
            // map is consulted.
            return zhit != null
                ? new CollisionQuery(CollisionVerdict.Blocked, zhit.X, zhit.Y, "bilinen engel: " + zhit.Reason)
                : CollisionQuery.NoData(to.X, to.Y, "zindan navmesh'i okunmuyor");
        }
        // Outside dungeons, obstacles are searched with a null region.
        var hit = ctx.Memory.Crossing(null, from.X, from.Y, to.X, to.Y,
            2, Environment.TickCount64);
        if (hit != null) return new CollisionQuery(CollisionVerdict.Blocked, hit.X, hit.Y, "bilinen engel: " + hit.Reason);
        // The context's own map takes precedence, and reading ActiveMap forces the shared navmesh
        // to open on first use. With no map at all, NoData carries the shared map status text as
        // its reason.
        return ctx.ActiveMap?.Raycast(from.X, from.Y, to.X, to.Y)
            ?? CollisionQuery.NoData(to.X, to.Y, SharedMap().status);
    }
}
