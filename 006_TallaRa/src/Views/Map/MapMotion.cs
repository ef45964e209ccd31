/*
 * Smooths entity positions on the map between world snapshots. Apply records each entity's new
 * real position, then either snaps the drawn position straight to it or starts a linear animation
 * toward it, sizing the duration from the measured gap between snapshots. Advance, called once per
 * frame, moves the animating tracks and reports whether anything moved. Tracks are looked up by
 * id, stamped with a generation number on every Apply, and returned to a pool once an id no longer
 * appears.
 */
using System;
using System.Collections.Generic;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.Views.Map;

/// <summary>
/// RealX and RealY hold the latest snapshot position, while X and Y hold the position currently
/// drawn.
/// </summary>
public sealed class MapTrack
{
    public uint Id
    {
        get; internal set;
    }
    public EntityView Entity
    {
        get; internal set;
    }
    /// <summary>Sistemin bildiği son konum.</summary>
    public double RealX
    {
        get; internal set;
    }
    public double RealY
    {
        get; internal set;
    }
    public int Region
    {
        get; internal set;
    }
    public double X
    {
        get; internal set;
    }
    public double Y
    {
        get; internal set;
    }
    public bool Animating
    {
        get; internal set;
    }
    public MotionSnap LastSnap
    {
        get; internal set;
    }

    /// <summary>
    /// FromX, FromY, StartTicks and DurationTicks describe the animation in progress. Generation
    /// holds the Apply pass that last saw this track.
    /// </summary>
    internal DateTime RealUtc;
    internal double FromX, FromY;
    internal long StartTicks, DurationTicks;
    internal int Generation;
    internal int Style;
}

public sealed class MapMotion
{
    /// <summary>Tek gözlemde kabul edilen en uzun fiziksel adım; aşılırsa sıçrama sayılır.</summary>
    public const double MaxStepUnits = 100;
    /// <summary>Fiziksel hareketin en uç makul hızı (uzaklık / gözlem aralığı).</summary>
    public const double MaxSpeedUnits = 250;
    /// <summary>Görüntü üstünde çizilen, sistemin peşinde en çok biriken uzaklık; aşılırsa sıçrama var sayılır.</summary>
    public const double MaxLagUnits = 100;
    /// <summary>Animasyonun en kısa ve en uzun süresi; örnek aralığına göre uyarlanır.</summary>
    public const double MinDurationMs = 60;
    public const double MaxDurationMs = 400;
    /// <summary>Başlangıçta varsayılan aralık.</summary>
    public const double DefaultDurationMs = 250;
    /// <summary>Bu süreden uzun ara verilirse görüntü bayat sayılır.</summary>
    public const double StaleMs = 1500;

    public int LastSnaps
    {
        get; private set;
    }
    public double LastMaxLag
    {
        get; private set;
    }
    public IReadOnlyDictionary<MotionSnap, int> SnapCounts
    {
        get => _snapCounts;
    }

    private readonly long _frequency;
    private long _lastApply;
    private bool _applied;
    private int _generation;
    /// <summary>
    /// A smoothed snapshot gap in milliseconds. DurationMs clamps it to the 60–400 ms range.
    /// </summary>
    private double _intervalMs = DefaultDurationMs;
    private bool _characterTeleporting;
    private readonly Dictionary<uint, MapTrack> _byId = new();
    private readonly List<MapTrack> _order = new();
    private readonly Stack<MapTrack> _pool = new();
    private readonly List<uint> _gone = new();
    private readonly Dictionary<MotionSnap, int> _snapCounts = new();

    /// <summary>
    /// Any value of zero or below falls back to Stopwatch ticks.
    /// </summary>
    public MapMotion(long ticksPerSecond = 0)
    {
        _frequency = ticksPerSecond > 0 ? ticksPerSecond : System.Diagnostics.Stopwatch.Frequency;
    }

    public IReadOnlyList<MapTrack> Entities
    {
        get => _order;
    }
    public MapTrack Character
    {
        get; private set;
    }

    public double DurationMs
    {
        get => Math.Clamp(_intervalMs, MinDurationMs, MaxDurationMs);
    }

    /// <summary>
    /// Pools only the entity tracks. The character track is simply dropped, and the next Apply
    /// treats every track as new.
    /// </summary>
    public void Reset()
    {
        foreach (var t in _order)
            _pool.Push(t);

        _order.Clear();
        _byId.Clear();
        Character = null;
        _applied = false;
        _characterTeleporting = false;
    }

    public void Apply(WorldSnapshot snapshot, long now, Func<EntityView, int> style = null)
    {
        // The first Apply, and any gap over 1500 ms, marks every update in this pass as stale.
        var stale = !_applied || (now - _lastApply) * 1000.0 / _frequency > StaleMs;
        // Blends 70% old and 30% new: 250 ms followed by a 100 ms gap gives 175 + 30 = 205 ms.
        // Each gap is clamped to 60–800 ms first.
        if (!stale)
            _intervalMs = _intervalMs * 0.7 + Math.Clamp((now - _lastApply) * 1000.0 / _frequency, MinDurationMs, 800) * 0.3;
        _lastApply = now;
        _applied = true;
        var duration = (long)(DurationMs * _frequency / 1000.0);
        // A new generation number lets duplicate ids and vanished tracks be detected without
        // clearing each track.
        _generation++;
        LastSnaps = 0;
        LastMaxLag = 0;

        var character = snapshot.Character;
        if (character != null)
        {
            var created = Character == null;
            var track = Character ?? (Character = new MapTrack { Id = character.UniqueId });
            // Also snaps on the first snapshot after teleporting ends, because the previous flag
            // is still set.
            var teleport = character.Teleporting || _characterTeleporting;
            _characterTeleporting = character.Teleporting;
            Update(track, character.X, character.Y, character.Region, snapshot.Utc, now, duration, teleport, created, stale);
        }
        else
        {
            Character = null;
            _characterTeleporting = false;
        }

        _order.Clear();
        foreach (var entity in snapshot.Entities)
        {
            var created = false;
            // Pooled tracks keep an old Generation value, and the increment above keeps it from
            // matching this pass.
            if (!_byId.TryGetValue(entity.UniqueId, out var track))
            {
                track = _pool.Count > 0 ? _pool.Pop() : new MapTrack();
                track.Id = entity.UniqueId;
                track.Animating = false;
                _byId[entity.UniqueId] = track;
                created = true;
            }
            else if (track.Generation == _generation)
                continue; // aynı kimlik aynı görüntüde tekrar
            track.Generation = _generation;
            track.Entity = entity;
            track.Style = style != null ? style(entity) : 0;
            Update(track, entity.X, entity.Y, entity.Region, snapshot.Utc, now, duration, false, created, stale);
            _order.Add(track);
        }

        // Counts can only differ when some id from earlier passes was missing from this snapshot.
        if (_byId.Count != _order.Count)
        {
            _gone.Clear();
            foreach (var (id, t) in _byId)
            {
                if (t.Generation != _generation)
                    _gone.Add(id);
            }
            foreach (var id in _gone)
            {
                var t = _byId[id];
                _byId.Remove(id);
                t.Entity = null;
                _pool.Push(t);
            }
        }
    }

    /// <summary>
    /// Reasons are checked in priority order: new, stale, teleporting, a region that SameSpace
    /// reports as a different space, a jump over 100 units, speed over 250 units/s, and finally a
    /// drawn position more than 100 units behind.
    /// </summary>
    private void Update(MapTrack t, double x, double y, int region, DateTime utc, long now, long duration, bool teleport, bool isNew, bool stale)
    {
        var snap = MotionSnap.None;
        if (isNew)
            snap = MotionSnap.New;
        else if (stale)
            snap = MotionSnap.Stale;
        else if (teleport)
            snap = MotionSnap.Teleporting;
        else if (!TrainingGeometry.SameSpace(t.Region, region))
            snap = MotionSnap.Plane;
        else
        {
            var physical = Distance(t.RealX, t.RealY, x, y);
            // Time is floored at 0.05 s, so a 20-unit move with equal timestamps reads as 400
            // units/s and counts as Speed.
            var seconds = Math.Max((utc - t.RealUtc).TotalSeconds, 0.05);
            if (physical > MaxStepUnits)
                snap = MotionSnap.Jump;
            else if (physical / seconds > MaxSpeedUnits)
                snap = MotionSnap.Speed;
            else if (Distance(t.X, t.Y, x, y) > MaxLagUnits)
                snap = MotionSnap.Deviation;
        }

        t.RealX = x;
        t.RealY = y;
        t.Region = region;
        t.RealUtc = utc;
        t.LastSnap = snap;

        // A snap places the drawn position on the real one immediately. Snaps for new tracks are
        // not counted.
        if (snap != MotionSnap.None)
        {
            t.X = t.FromX = x;
            t.Y = t.FromY = y;
            t.Animating = false;
            if (snap != MotionSnap.New)
            {
                LastSnaps++;
                _snapCounts[snap] = _snapCounts.GetValueOrDefault(snap) + 1;
            }
            return;
        }

        // Nothing to animate, because the drawn position is already at the target.
        if (t.X == x && t.Y == y)
        {
            t.FromX = x;
            t.FromY = y;
            t.Animating = false;
            return;
        }

        // Starts from the current drawn point, which may be mid-animation, so motion continues
        // without a jump.
        LastMaxLag = Math.Max(LastMaxLag, Distance(t.X, t.Y, x, y));
        t.FromX = t.X;
        t.FromY = t.Y;
        t.StartTicks = now;
        // Keeps the duration at least 1 so the division in Step is never zero.
        t.DurationTicks = Math.Max(1, duration);
        t.Animating = true;
    }

    /// <summary>
    /// Returns true when any drawn position changed, which tells the caller whether a redraw is
    /// needed.
    /// </summary>
    public bool Advance(long now)
    {
        var busy = false;
        if (Character is { Animating: true } character && Step(character, now))
            busy = true;
        foreach (var t in _order)
        {
            if (t.Animating && Step(t, now))
                busy = true;
        }
        return busy;
    }

    public bool AnyAnimating
    {
        get
        {
            if (Character is { Animating: true })
                return true;
            foreach (var t in _order)
            {
                if (t.Animating)
                    return true;
            }
            return false;
        }
    }

    private static bool Step(MapTrack t, long now)
    {
        // A fraction of the elapsed duration. Once it reaches 1 or more, the track lands exactly
        // on the real position and stops.
        var rate = (double)(now - t.StartTicks) / t.DurationTicks;
        double x, y;
        if (rate >= 1)
        {
            x = t.RealX;
            y = t.RealY;
            t.Animating = false;
        }
        else
        {
            // Clamps negative values, which occur when now is before StartTicks.
            rate = Math.Max(rate, 0);
            x = t.FromX + (t.RealX - t.FromX) * rate;
            y = t.FromY + (t.RealY - t.FromY) * rate;
        }
        if (x == t.X && y == t.Y)
            return false;
        t.X = x;
        t.Y = y;
        return true;
    }

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
