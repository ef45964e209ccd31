/*
 * Picks a sidestep point for a character at (px,py) that is blocked on the way to (tx,ty). It
 * builds twelve candidates, six angle offsets from the target bearing at two multiples of
 * distance, drops any that fail the filters, and returns the lowest-scoring one, or null when
 * every candidate is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrorex.GameData.Navigation;

namespace Alrorex.Engine.Bot.Navigation;

internal static class DetourPlanner
{
    /// <summary>
    /// A positive offset turns counterclockwise from the target bearing, and its sign becomes the
    /// candidate's Side.
    /// </summary>
    private static readonly int[] Angles = { 45, -45, 90, -90, 135, -135 };
    private static readonly double[] Scales = { 1.0, 1.6 };
    internal readonly record struct Candidate(double X, double Y, int Side, string Why);

    public static Candidate? Choose(double px, double py, double tx, double ty, ushort? space,
                                    double distance, ObstacleMemory memory, ICollisionMap? map,
                                    Func<double, double, bool>? avoid,
                                    IReadOnlyList<(double X, double Y)> tried, int preferredSide,
                                    long now)
    {
        double baseAngle = Math.Atan2(ty - py, tx - px);
        Candidate? best = null;
        double bestScore = double.MaxValue;
        foreach (int degrees in Angles)
        foreach (double scale in Scales)
        {
            double angle = baseAngle + degrees * Math.PI / 180;
            double side = distance * scale;
            double cx = px + Math.Cos(angle) * side, cy = py + Math.Sin(angle) * side;
            // The NavTarget and raycast checks run only when space is null, while the
            // obstacle-memory crossing test runs for any space.
            if (space is null && new NavTarget((float)cx, (float)cy).Problem() is not null) continue;
            if (avoid is not null && avoid(cx, cy)) continue;
            if (tried.Any(t => ObstacleMemory.Dist(t.X, t.Y, cx, cy) < 6)) continue;
            if (memory.Crossing(space, px, py, cx, cy, 3, now) is not null) continue;
            if (space is null && map?.Raycast(px, py, cx, cy) is { } blocked && blocked.Blocked)
                continue;
            int s = Math.Sign(degrees);
            // Example: with the target 100 straight ahead and distance 10, the 45° point at scale
            // 1 lies about 93.2 from the target and scores 95.7; a set preferredSide that differs
            // adds 10, and a ±135° turn adds 12.
            double score = ObstacleMemory.Dist(cx, cy, tx, ty) + 0.25 * side
                + (preferredSide != 0 && s != preferredSide ? 10 : 0)
                + (Math.Abs(degrees) >= 135 ? 12 : 0);
            // The strict comparison keeps the earlier candidate on ties, so the order of Angles
            // and then Scales decides them.
            if (score < bestScore)
            {
                bestScore = score;
                best = new Candidate(cx, cy, s,
                    $"{(s > 0 ? "sol" : "sağ")} {Math.Abs(degrees)}°, {side:0} birim");
            }
        }
        return best;
    }
}
