/*
 * Measures how smoothly the map draws, one reporting period at a time, while also keeping running
 * totals since creation. Frame receives render timestamps and stores the gaps between them.
 * Update, StaticBuilt, TilesDecoded and SnapshotApplied add per-frame work, layer builds, tile
 * decodes and motion snaps. Shown and Hidden track how long the map was visible. TakePeriodLine
 * turns the period counters into one report line and then clears them, while Describe reports the
 * totals alongside the current period's interval summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Alrorex.Shared.Game;

namespace TallaRa.Views.Map;

/// <summary>
/// AverageFps and Low1PercentFps are frame rates; P99Ms, MaxMs and AverageMs are frame intervals in
/// milliseconds. The default value, all zeros, stands for a period with no intervals.
/// </summary>
public readonly record struct FrameSummary(int Frames, double AverageFps, double Low1PercentFps, double P99Ms, double MaxMs, double AverageMs);

/// <summary>
/// Haritanın kare akıcılığı ölçümü. Çizim olaylarından ve kareler arası
/// zamanlardan değer alır.
/// </summary>
public sealed class MapFrameStats
{
    /// <summary>
    /// Caps the intervals stored per period. Frames beyond the cap are still counted but add no
    /// interval.
    /// </summary>
    public const int MaxIntervals = 20000;

    public int TotalFrames { get; private set; }
    public int TotalWorkFrames { get; private set; }
    public int TotalStaticBuilds { get; private set; }
    public int TotalSnapshots { get; private set; }
    public int TotalSnaps { get; private set; }
    public long TotalWorkTicks { get; private set; }
    public long TotalWorkMaxTicks { get; private set; }
    public int TotalTileDecodes
    {
        get => Volatile.Read(ref _totalTileDecodes);
    }

    public int LastDrawn { get; private set; }
    public int LastTiles { get; private set; }
    public bool Visible
    {
        // A _visibleSince of zero means hidden, which is why Shown and TakePeriodLine store at
        // least 1.
        get => _visibleSince != 0;
    }

    /// <summary>
    /// Gaps between distinct render times for the current period, in milliseconds. Summarize sorts
    /// a copy, so this list keeps arrival order.
    /// </summary>
    private readonly List<double> _intervals = new(4096);

    private TimeSpan _lastRendering;
    private bool _hasLastRendering;
    private string _source = string.Empty;
    private long _visibleSince;
    private long _visibleTicks;
    private int _frames;
    private int _workFrames;
    private int _staticBuilds;
    private int _snapshots;
    private int _snaps;
    private long _workTicks;
    private long _workMax;
    private long _staticTicks;
    private long _staticMax;
    private long _entitySum;
    private long _drawnSum;
    private long _tileSum;
    private int _entityMax;
    private double _maxLag;

    /// <summary>Dönemde kurulan karo sayısı.</summary>
    private int _tileDecodes;
    private int _totalTileDecodes;

    /// <summary>
    /// A second Shown call while already visible keeps the earlier start time. Clearing the last
    /// render time keeps the gap spent hidden out of the intervals.
    /// </summary>
    public void Shown(string source, long now)
    {
        _source = source;
        if (_visibleSince == 0)
            _visibleSince = Math.Max(1, now);
        _hasLastRendering = false;
    }

    /// <summary>
    /// Adds the visible span to the period total. A clock that went backwards adds zero.
    /// </summary>
    public void Hidden(long now)
    {
        if (_visibleSince != 0)
            _visibleTicks += Math.Max(0, now - _visibleSince);
        _visibleSince = 0;
        _hasLastRendering = false;
    }

    /// <summary>
    /// Returns false for a repeated render time, so the same frame is counted only once.
    /// </summary>
    public bool Frame(TimeSpan renderingTime)
    {
        if (_hasLastRendering && renderingTime == _lastRendering)
            return false;

        // An interval is stored only when time moved forward. A backward time still counts the
        // frame and becomes the new reference point.
        if (_hasLastRendering && renderingTime > _lastRendering &&
            _intervals.Count < MaxIntervals)
            _intervals.Add((renderingTime - _lastRendering).TotalMilliseconds);
        _lastRendering = renderingTime;
        _hasLastRendering = true;
        _frames++;
        TotalFrames++;
        return true;
    }

    /// <summary>
    /// Entity, drawn and tile sums are added on every call. The work figures are added only when
    /// worked is true.
    /// </summary>
    public void Update(long ticks, bool worked, int entities, int drawn, int tiles)
    {
        LastDrawn = drawn;
        LastTiles = tiles;
        _entitySum += entities;
        _entityMax = Math.Max(_entityMax, entities);
        _drawnSum += drawn;
        _tileSum += tiles;
        if (!worked)
            return;

        _workFrames++;
        _workTicks += ticks;
        _workMax = Math.Max(_workMax, ticks);
        TotalWorkFrames++;
        TotalWorkTicks += ticks;
        TotalWorkMaxTicks = Math.Max(TotalWorkMaxTicks, ticks);
    }

    public void StaticBuilt(long ticks)
    {
        _staticBuilds++;
        _staticTicks += ticks;
        _staticMax = Math.Max(_staticMax, ticks);
        TotalStaticBuilds++;
    }

    /// <summary>
    /// Uses atomic adds, matching the Volatile.Read in TotalTileDecodes and the
    /// Interlocked.Exchange in TakePeriodLine.
    /// </summary>
    public void TilesDecoded(int count)
    {
        if (count <= 0)
            return;

        Interlocked.Add(ref _tileDecodes, count);
        Interlocked.Add(ref _totalTileDecodes, count);
    }

    public void SnapshotApplied(int snaps, double maxLag)
    {
        _snapshots++;
        _snaps += snaps;
        _maxLag = Math.Max(_maxLag, maxLag);
        TotalSnapshots++;
        TotalSnaps += snaps;
    }

    /// <summary>
    /// For 250 intervals, the sorted copy gives tail = ceil(2.5) = 3, so Low1PercentFps is 1000
    /// divided by the mean of the 3 largest intervals. Similarly, an average of 20 ms gives 50 FPS.
    /// </summary>
    public static FrameSummary Summarize(IReadOnlyList<double> intervalsMs)
    {
        if (intervalsMs.Count == 0)
            return default;

        var sorted = intervalsMs.ToArray();
        Array.Sort(sorted);
        var sum = 0.0;
        foreach (var value in sorted)
            sum += value;
        var average = sum / sorted.Length;
        var tail = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
        var tailSum = 0.0;
        for (var i = sorted.Length - tail; i < sorted.Length; i++)
            tailSum += sorted[i];
        // For 250 intervals the index is ceil(247.5) - 1 = 247. The Min guard keeps the index
        // inside the array.
        var p99 = sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * 0.99) - 1)];
        return new(sorted.Length, 1000.0 / average, 1000.0 / (tailSum / tail), p99, sorted[^1], average);
    }

    /// <summary>Dönemin kare aralıkları (ölçüm kesiti).</summary>
    public IReadOnlyList<double> PeriodIntervals
    {
        get => _intervals;
    }

    /// <summary>
    /// Returns null when no frame was counted. In either case it resets the period counters and
    /// restarts the visible clock at now.
    /// </summary>
    public string TakePeriodLine(int seconds, long now)
    {
        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        // Includes the span that is still open, so a map that stays visible reports its full
        // period.
        var visibleTicks = _visibleTicks + (_visibleSince != 0 ? Math.Max(0, now - _visibleSince) : 0);
        if (_visibleSince != 0)
            _visibleSince = Math.Max(1, now);

        _visibleTicks = 0;
        // The tile decode counter is cleared here too, because ResetPeriod does not touch it.
        if (_frames == 0)
        {
            // Görünür olmadan geçen dönemlerdeki karo çözümleri sonraki ölçüme
            // sızmasın.
            Interlocked.Exchange(ref _tileDecodes, 0);
            ResetPeriod();
            return null;
        }

        var ci = CultureInfo.InvariantCulture;
        var summary = Summarize(_intervals);
        var decodes = Interlocked.Exchange(ref _tileDecodes, 0);
        // string.Create with InvariantCulture makes every number format with a dot decimal
        // separator. The entity, drawn and tile averages divide by the frames counted by Frame.
        var line = string.Create(ci,
            $"Harita ölçümü ({seconds} sn): görünür {visibleTicks / (double)Stopwatch.Frequency:0.0} sn ({_source}) · kare {_frames}, ort {summary.AverageFps:0.0} FPS, " +
            $"%1 düşük {summary.Low1PercentFps:0.0} FPS, %99 kare {summary.P99Ms:0.0} ms, en uzun {summary.MaxMs:0.0} ms · " +
            $"kare işi ort {(_workFrames == 0 ? 0 : Ms(_workTicks) / _workFrames):0.00} ms, en çok {Ms(_workMax):0.00} ms (iş yapılan {_workFrames} kare) · " +
            $"statik katman kurma {_staticBuilds} (ort {(_staticBuilds == 0 ? 0 : Ms(_staticTicks) / _staticBuilds):0.00} ms, en çok {Ms(_staticMax):0.00} ms), karo çözme {decodes} · " +
            $"varlık ort {(double)_entitySum / _frames:0} (en çok {_entityMax}), çizilen ort {(double)_drawnSum / _frames:0}, karo ort {(double)_tileSum / _frames:0} · " +
            $"görüntü {_snapshots}, sıçrama {_snaps}, en büyük gösterim farkı {_maxLag:0.0} birim");
        ResetPeriod();
        return line;
    }

    /// <summary>
    /// Uses the lifetime totals, but the FPS and percentile figures come from the intervals of the
    /// period that is still running.
    /// </summary>
    public string Describe()
    {
        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        var ci = CultureInfo.InvariantCulture;
        var s = Summarize(_intervals);
        return
            $"kare {TotalFrames} (bu dönem ort {s.AverageFps.ToString("0.0", ci)} FPS, %1 düşük {s.Low1PercentFps.ToString("0.0", ci)}, %99 {s.P99Ms.ToString("0.0", ci)} ms), " +
            $"kare işi ort {(TotalWorkFrames == 0 ? 0 : Ms(TotalWorkTicks) / TotalWorkFrames).ToString("0.000", ci)} ms en çok {Ms(TotalWorkMaxTicks).ToString("0.000", ci)} ms ({TotalWorkFrames} kare), " +
            $"statik kurma {TotalStaticBuilds}, karo çözme {TotalTileDecodes}, görüntü {TotalSnapshots}, sıçrama {TotalSnaps}, son çizilen {LastDrawn}, karo {LastTiles}";
    }

    /// <summary>
    /// Clears only the period counters. The Total properties, LastDrawn and LastTiles keep their
    /// values.
    /// </summary>
    private void ResetPeriod()
    {
        _intervals.Clear();
        _frames = _workFrames = _staticBuilds = _snapshots = _snaps = 0;
        _workTicks = _workMax = _staticTicks = _staticMax = _entitySum = _drawnSum = _tileSum = 0;
        _entityMax = 0;
        _maxLag = 0;
    }
}
