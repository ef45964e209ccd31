/*
 * Connects the route engine to the walking layer. NavBridge builds walk options from the bot's
 * movement settings, starts TrainingWalk legs, and classifies or describes each WalkStep those
 * legs return. RouteRun tracks the position along a TrainingRoute together with a wait deadline
 * and the current leg. Advance moves to the next point and clears both the deadline and the leg,
 * so every point starts without a leftover wait or walk. Stale flags a leg whose last step is more
 * than 1500 ms old.
 */
namespace Alrorex.Engine.Bot.Routes;

using Alrorex.Engine.Bot.Navigation;

using Alrorex.Engine.Game;
using Alrorex.Shared.Bot;

/// <summary>Rota motorunun yolculuk yardımcıları.</summary>
internal static class NavBridge
{
    /// <summary>Son adımdan bu yana bayat sayılma süresi.</summary>
    public const int StaleMs = 1500;

    /// <summary>Ayak bayat mı?</summary>
    public static bool Stale(TrainingWalk walk) => walk != null && Environment.TickCount64 - walk.LastStepTick > StaleMs;

    /// <summary>Ölçütler.</summary>
    public static WalkOptions Options(Alrorex.Shared.Bot.BotSettings settings, double arriveDistance, Func<double, double, bool> avoid, LiveTestGuard test, Action<string> log)
    {
        // The `with` expression copies the Movement-derived options and replaces only the arrive
        // distance, the avoid predicate, the gate and the log sink. The gate comes from
        // Navigator.TestGate for the given test guard.
        return WalkOptions.From((settings).Movement) with { ArriveDistance = arriveDistance, Avoid = avoid, Gate = Navigator.TestGate(test), Log = log };
    }

    /// <summary>Motoru başlat.</summary>
    public static TrainingWalk To(float x, float y, int region, float? z, string purpose, WalkOptions options)
    {
        // The choice between region-based and plain coordinate planning happens inside
        // TrainingWalk.Create, not here.
        return TrainingWalk.Create(x, y, region, z, purpose, options);
    }

    /// <summary>(Hareket/Bekliyor).</summary>
    public static bool Busy(WalkStep step) => step.Kind == WalkStepKind.Move || step.Kind == WalkStepKind.Wait;

    /// <summary>Sebep dizgisi.</summary>
    public static string Describe(WalkStep step) => step.Kind switch
    {
        WalkStepKind.Arrived => "varıldı (" + step.Reason + ")",
        WalkStepKind.Blocked => "engellendi (" + step.Reason + ")",
        WalkStepKind.TimedOut => "zaman aşımı (" + step.Reason + ")",
        WalkStepKind.Unreachable => "erişilemez (" + step.Reason + ")",
        WalkStepKind.Cancelled => "iptal (" + step.Reason + ")",
        WalkStepKind.Move => "yürüyor (" + step.Reason + ")",
        _ => "bekliyor (" + step.Reason + ")",
    };
}

/// <summary>Eğitim rotası yürüyüşü.</summary>
internal sealed class RouteRun
{
    /// <summary>Yeni örnek.</summary>
    public RouteRun(TrainingRoute route, int startIndex)
    {
        Route = route;
        // Clamped into 0..Count. On a 5-point route, a start of 7 becomes 5, so Done is true at
        // once, and a start of -2 becomes 0.
        Index = Math.Clamp(startIndex, 0, route.Points.Count);
        // Keeps the clamped value, not the requested start.
        StartIndex = Index;
    }

    /// <summary>Rota.</summary>
    public TrainingRoute Route { get; }

    /// <summary>Geçerli indeks.</summary>
    public int Index { get; private set; }

    /// <summary>Başlangıç indeksi.</summary>
    public int StartIndex { get; }

    /// <summary>Durum.</summary>
    public bool Done => Index >= Route.Points.Count;

    /// <summary>Geçerli.</summary>
    public RoutePoint Current => Done ? null : Route.Points[Index];

    /// <summary>Kalan yürüme noktası sayısı.</summary>
    public int RemainingWalks => Route.Points.Skip(Index).Count(p => p.Kind == RoutePointKind.Walk);
    /// <summary>Sonraki noktaya geç; bekleme ve ayak sıfırlanır.</summary>
    public void Advance() { Index++; WaitUntil = 0; Leg = null; }/// <summary>İlerleme.</summary>
    /// <summary>
    /// One-based and capped at the point count. Index 2 of 5 gives "3/5". After the last Advance,
    /// index 5 still gives "5/5". An empty route shows "0/0".
    /// </summary>
    public string Progress => $"{Math.Min(Index + 1, Route.Points.Count)}/{Route.Points.Count}";

    /// <summary>Beklemenin bitiş zamanı.</summary>
    public long WaitUntil { get; set; }

    /// <summary>Geçerli ayak.</summary>
    public TrainingWalk Leg { get; set; }
}
