/*
 * Keeps two lists behind one lock: obstacles the character ran into, and targets that could not be
 * reached from a given starting point. Note merges hits that are close together and caps the list,
 * and Expire drops stale entries before each read or write. Crossing tests a planned segment
 * against each obstacle's wall point and reports the first one it meets. Unreachable entries
 * expire at their own Until tick, and a match needs both the target and the starting point to be
 * near the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Karakterin takıldığı engelleri ve belirli bir başlangıç bölgesinden ulaşılamayan hedefleri
/// hatırlar. Engeller Lifetime süresince tutulur, birbirine yakın kayıtlar birleştirilir ve
/// planlayıcı bir doğru parçasının bilinen bir duvarı kesip kesmediğini sorabilir.
/// </summary>
public sealed class ObstacleMemory
{
    public const double RetryFromRadius = 15, WallOffset = 1.5, MergeRadius = 4;
    public const int Capacity = 256;
    public int Count { get { lock (_gate) return _items.Count; } }
    public TimeSpan Lifetime { get; set; } = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    private readonly List<Obstacle> _items = new();
    private readonly List<UnreachableTarget> _unreachable = new();

    public Obstacle? Note(ushort? space, double x, double y, double dirX, double dirY,
                          string reason, long now)
    {
        // A non-positive Lifetime disables recording, and non-finite coordinates are refused, so
        // no entry is stored.
        if (Lifetime <= TimeSpan.Zero || !double.IsFinite(x) || !double.IsFinite(y)) return null;
        double d = Math.Sqrt(dirX * dirX + dirY * dirY);
        // The negated test also catches a NaN length, so a zero or invalid direction is stored as
        // (0,0).
        if (!(d > 1e-6)) { dirX = dirY = 0; }
        else { dirX /= d; dirY /= d; }
        lock (_gate)
        {
            Expire(now);
            // The first entry in the same space within MergeRadius (4) is updated in place. It
            // takes the new position and direction, keeps FirstTick and increments Hits.
            int idx = _items.FindIndex(o => o.Space == space && Dist(o.X, o.Y, x, y) <= MergeRadius);
            Obstacle info;
            if (idx >= 0)
            {
                var prev = _items[idx];
                info = prev with { X = x, Y = y, DirX = dirX, DirY = dirY, Reason = reason,
                                   LastTick = now, Hits = prev.Hits + 1 };
                _items[idx] = info;
            }
            else
            {
                info = new Obstacle(space, x, y, dirX, dirY, reason, now, now, 1);
                _items.Add(info);
                // Merged entries keep their slot, so index 0 is the earliest-added entry still
                // present, and it is dropped once the count passes 256.
                if (_items.Count > Capacity) _items.RemoveAt(0);
            }
            return info;
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate it without holding the lock.
    /// </summary>
    public IReadOnlyList<Obstacle> Snapshot(long now) { lock (_gate) { Expire(now); return _items.ToList(); } }

    public Obstacle? Crossing(ushort? space, double x1, double y1, double x2, double y2,
                              double clearance, long now)
    {
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length segment can cross nothing.
        if (len < 1e-6) return null;
        double ux = dx / len, uy = dy / len;
        lock (_gate)
        {
            Expire(now);
            Obstacle? best = null;
            double bestT = double.MaxValue;
            foreach (var o in _items)
            {
                // Obstacles are tested by their wall point, not their stored position, and
                // SegmentDistance also returns how far along the segment (0 to 1) the closest
                // approach lies.
                if (o.Space != space || SegmentDistance(o.WallX, o.WallY, x1, y1, x2, y2, out var t) > clearance)
                    continue;
                // Duvarın hemen yanından başlayıp duvara doğru gitmeyen bir parçayı engelli sayma;
                // böylece karakter takıldığı yerden uzaklaşabilir.
                bool atStart = Dist(x1, y1, o.WallX, o.WallY) <= MergeRadius;
                double dot = ux * o.DirX + uy * o.DirY;
                // A dot product of 0.5 or less means the segment leaves at least 60° away from the
                // obstacle's direction. Obstacles with a zero direction never get this exemption.
                if ((atStart && dot <= 0.5) && !(o.DirX == 0 && o.DirY == 0)) continue;
                // The smallest t is kept, so the result is the obstacle met first along the
                // segment.
                if (t < bestT) { bestT = t; best = o; }
            }
            return best;
        }
    }

    public void NoteUnreachable(ushort? space, double x, double y, string reason, long until,
                                double fromX, double fromY)
    {
        lock (_gate)
        {
            // A new report replaces any older entry for a nearby target in the same space instead
            // of adding a duplicate, and the list is capped at 64.
            _unreachable.RemoveAll(u => u.Space == space && Dist(u.X, u.Y, x, y) <= MergeRadius);
            _unreachable.Add(new(space, x, y, reason, until, fromX, fromY));
            if (_unreachable.Count > 64) _unreachable.RemoveAt(0);
        }
    }

    public UnreachableTarget? Unreachable(ushort? space, double x, double y, long now,
                                           double fromX, double fromY)
    {
        lock (_gate)
        {
            _unreachable.RemoveAll(u => u.Until <= now);
            // The from-point condition means that once the character is more than 15 units from
            // where the failure was recorded, the target is offered again.
            return _unreachable.FirstOrDefault(u => u.Space == space && Dist(u.X, u.Y, x, y) <= MergeRadius
                && Dist(u.FromX, u.FromY, fromX, fromY) <= RetryFromRadius);
        }
    }

    public void Clear() { lock (_gate) { _items.Clear(); _unreachable.Clear(); } }

    private void Expire(long now)
    {
        if (Lifetime <= TimeSpan.Zero) { _items.Clear(); return; }
        // Tick differences are compared with Lifetime in milliseconds, so now and LastTick are
        // expected in milliseconds.
        long ms = (long)Lifetime.TotalMilliseconds;
        _items.RemoveAll(o => now - o.LastTick > ms);
    }

    internal static double Dist(double x1, double y1, double x2, double y2) =>
        Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

    internal static double SegmentDistance(double px, double py, double x1, double y1,
                                           double x2, double y2, out double t)
    {
        double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
        // Example: the point (5,3) against the segment (0,0)-(10,0) gives t = 0.5 and distance 3.
        // A degenerate segment uses t = 0.
        t = len2 < 1e-12 ? 0 : Math.Clamp(((px - x1) * dx + (py - y1) * dy) / len2, 0, 1);
        return Dist(px, py, x1 + dx * t, y1 + dy * t);
    }

    public sealed record Obstacle(ushort? Space, double X, double Y, double DirX, double DirY,
                                   string Reason, long FirstTick, long LastTick, int Hits)
    {
        /// <summary>
        /// The wall point lies WallOffset (1.5) past the stored position along the direction; with
        /// a zero direction it equals the position.
        /// </summary>
        public double WallX => X + DirX * WallOffset;
        public double WallY => Y + DirY * WallOffset;
    }

    public sealed record UnreachableTarget(ushort? Space, double X, double Y, string Reason, long Until,
                                            double FromX, double FromY);
}
