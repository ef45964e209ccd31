/*
 * Plans a walking route between two points with A* on a square grid laid over a box around the
 * start and the target. A step between grid nodes is open only when the collision map's raycast is
 * not Blocked and, if memory is given, no remembered obstacle crosses it. Plan sizes the grid,
 * moves the start to a reachable neighbour node if needed, searches using straight-line distance
 * to the target as the heuristic, rebuilds the node chain through parent links, and then drops
 * points wherever a straight line stays clear. Every failure returns an empty waypoint list with
 * its reason in Failure.
 */
using Alrorex.GameData.Navigation;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Izgara uzerinde A* ile yol bulan planlayici. Bir gecisin acik olup olmadigi
/// carpisma haritasindan ve (verildiyse) engel belleginden okunur. Bulunan rota,
/// gorus hatti acik olan en uzak noktaya atlanarak sadelestirilir.
/// </summary>
internal static class GridPlanner
{
    /// <param name="memory">Bellekteki engeller. Bir gecisi kesen kayit varsa o gecis kapali sayilir.</param>
    /// <param name="now">Engel belleginin sorgulandigi an.</param>
    /// <param name="avoid">Dogru donen izgara noktalarina girilmez.</param>
    public static Result Plan(ICollisionMap map, double sx, double sy, double tx, double ty,
                              ObstacleMemory? memory = null, long now = 0, Func<double, double, bool>? avoid = null,
                              double cell = 5, double margin = 60, int maxNodes = 8000)
    {
        // Planlama alani baslangic ile hedefi kapsar, her yanda margin kadar pay birakilir.
        var minX = Math.Min(sx, tx) - margin;
        var minY = Math.Min(sy, ty) - margin;
        // For start (0,0), target (100,0), cell 5 and margin 60: minX is -60 and w is
        // ceil(220/5)+1 = 45, while h is ceil(120/5)+1 = 25. The +1 puts a node on both edges.
        int w = (int)Math.Ceiling((Math.Max(sx, tx) + margin - minX) / cell) + 1;
        int h = (int)Math.Ceiling((Math.Max(sy, ty) + margin - minY) / cell) + 1;
        // The long cast keeps the product from overflowing int before it is compared.
        if ((long)w * h > 250_000)
            return new Result(Array.Empty<(double, double)>(), 0, $"planlama alanı çok büyük ({w}×{h} hücre)");

        int Idx(int ix, int iy) => iy * w + ix;
        (double x, double y) Pos(int i) => (minX + (i % w) * cell, minY + (i / w) * cell);
        // Rounds to the nearest node and clamps it into the grid, so points on the border map to
        // edge nodes.
        int Cell(double x, double y) => Idx(Math.Clamp((int)Math.Round((x - minX) / cell), 0, w - 1),
                                            Math.Clamp((int)Math.Round((y - minY) / cell), 0, h - 1));

        // Clearance 2 is passed to the obstacle memory check, which is queried at the given time
        // now.
        bool Clear(double x1, double y1, double x2, double y2) =>
            map.Raycast(x1, y1, x2, y2).Verdict != CollisionVerdict.Blocked
            && (memory is null || memory.Crossing(null, x1, y1, x2, y2, clearance: 2, now: now) is null);
        int start = Cell(sx, sy), goal = Cell(tx, ty);
        double H(int i)
        {
            (double x, double y) = Pos(i);
            return ObstacleMemory.Dist(x, y, tx, ty);
        }

        // g holds the best known cost from start, and parent holds the previous node on that best
        // path, with -1 meaning none.
        var g = new double[w * h];
        Array.Fill(g, double.PositiveInfinity);
        var parent = new int[w * h];
        Array.Fill(parent, -1);
        var closed = new bool[w * h];
        var open = new PriorityQueue<int, double>();

        // Baslangic noktasindan kendi izgara hucresine gecilemiyorsa, dogrudan
        // ulasilabilen ilk komsu hucreden baslanir.
        {
            (double sxd, double syd) = Pos(start);
            if (!Clear(sx, sy, sxd, syd))
            {
                int escape = -1;
                foreach (var (ax, ay, _) in Steps)
                {
                    int j = Idx(Math.Clamp(start % w + ax, 0, w - 1), Math.Clamp(start / w + ay, 0, h - 1));
                    (double jx, double jy) = Pos(j);
                    if (Clear(sx, sy, jx, jy)) { escape = j; break; }
                }
                if (escape < 0)
                    return new Result(Array.Empty<(double, double)>(), 0, "başlangıç noktası çevresinde yürünebilir ızgara noktası yok");
                start = escape;
            }
        }

        g[start] = 0;
        open.Enqueue(start, H(start));
        int expanded = 0;
        int reached = -1;
        while (open.TryDequeue(out int cur, out _))
        {
            // A node can be queued several times with falling priorities, so entries dequeued
            // after it was closed are stale and skipped.
            if (closed[cur]) continue;
            closed[cur] = true;
            if (++expanded > maxNodes)
                return new Result(Array.Empty<(double, double)>(), expanded, $"navmesh'te {maxNodes} düğüm içinde yol bulunamadı");

            (double cx, double cy) = Pos(cur);
            // Also accepts a node within one cell of the target that has a clear straight line to
            // it, which matters when the target's own rounded node is blocked.
            if (cur == goal || (ObstacleMemory.Dist(cx, cy, tx, ty) <= cell && Clear(cx, cy, tx, ty)))
            {
                reached = cur;
                break;
            }

            int curIx = cur % w, curIy = cur / w;
            foreach (var (sx2, sy2, step) in Steps)
            {
                int nx = curIx + sx2, ny = curIy + sy2;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                int next = Idx(nx, ny);
                if (closed[next]) continue;
                // Straight steps cost cell and diagonal steps cost cell times √2, so g is measured
                // in world units, like H.
                double tentative = g[cur] + step * cell;
                if (tentative >= g[next]) continue;
                (double ptx, double pty) = Pos(cur);
                (double ntx, double nty) = Pos(next);
                // avoid is tested only at the neighbour node's position, not along the segment
                // leading to it.
                if (avoid is not null && avoid(ntx, nty)) continue;
                if (!Clear(ptx, pty, ntx, nty)) continue;
                g[next] = tentative;
                parent[next] = cur;
                open.Enqueue(next, tentative + H(next));
            }
        }

        if (reached < 0)
            return new Result(Array.Empty<(double, double)>(), expanded, $"navmesh'e göre hedefe yol yok ({w * (int)cell}×{h * (int)cell} birimlik çevrede)");

        var path = new List<(double, double)>();
        // The chain stops at start, whose parent stays -1.
        for (int n = reached; n >= 0; n = parent[n]) path.Add(Pos(n));
        path.Reverse();
        // The real start point is placed first so trimming measures sight lines from it, but it is
        // never added to trimmed.
        path.Insert(0, (sx, sy));
        // The exact target is appended only when it differs from the last node and a straight line
        // to it is clear.
        if (ObstacleMemory.Dist(path[^1].Item1, path[^1].Item2, tx, ty) > 0.01 && Clear(path[^1].Item1, path[^1].Item2, tx, ty))
            path.Add((tx, ty));

        // Her noktadan gorus hatti acik olan en uzak noktaya atlanarak rota sadelestirilir.
        int i = 0;
        var trimmed = new List<(double, double)>();
        while (i < path.Count - 1)
        {
            int j = path.Count - 1;
            while (j > i + 1 && !Clear(path[i].Item1, path[i].Item2, path[j].Item1, path[j].Item2)) j--;
            trimmed.Add(path[j]);
            i = j;
        }

        return new Result(trimmed, expanded, null);
    }

    // Capraz adimlarin bedeli √2.
    private static readonly (int, int, double)[] Steps = [
        (1, 0, 1.0), (-1, 0, 1.0), (0, 1, 1.0), (0, -1, 1.0),
        (1, 1, Math.Sqrt(2)), (1, -1, Math.Sqrt(2)), (-1, 1, Math.Sqrt(2)), (-1, -1, Math.Sqrt(2))];

    /// <param name="Waypoints">Sadelestirilmis rota noktalari (baslangic noktasi haric).</param>
    /// <param name="Expanded">A*'in actigi dugum sayisi.</param>
    /// <param name="Failure">Yol bulunamadiysa nedeni, bulunduysa null.</param>
    internal sealed record Result(
        IReadOnlyList<(double X, double Y)> Waypoints,
        int Expanded,
        string? Failure)
    {
        public bool Found => Failure is null;
    }
}
