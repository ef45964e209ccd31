using System.Diagnostics;

namespace TallaRa.ViewModels;

/// <summary>
/// Counters for the UI measurement setting: how many world snapshots arrived, how many the
/// UI thread applied, how long it spent on them, and in which stages.
///
/// <see cref="Received"/>, <see cref="Coalesced"/>, <see cref="BacklogDropped"/> and
/// <see cref="Pending"/> run on the server's worker threads and take a lock; the other
/// counters are touched only on the UI thread.
/// </summary>
internal sealed class SnapshotUiStats
{
    private readonly object _gate = new();
    /// <summary>
    /// Per period: cleared by TakePeriodLine. The total map lives until ResetTotals.
    /// </summary>
    private readonly Dictionary<string, (long Ticks, int Count)> _phases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Ticks, int Count)> _totalPhases = new(StringComparer.Ordinal);
    // Per item source, keyed by its name.
    private readonly Dictionary<string, (int Rebuilt, int InPlace)> _lists = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int Rebuilt, int InPlace)> _totalLists = new(StringComparer.Ordinal);

    /// <summary>
    /// Period counters fed by worker threads; read and written only under _gate.
    /// </summary>
    private int _received;
    private int _coalesced;
    private int _dropped;
    private int _maxPending;
    /// <summary>
    /// Period counters for the UI thread; no lock.
    /// </summary>
    private int _applied;
    private int _gated;
    private int _kept;
    private int _statusRefreshes;
    private int _statusSkipped;
    private long _uiTicks;
    private long _uiMaxTicks;
    /// <summary>
    /// Worker-fed lifetime totals, also only under _gate.
    /// </summary>
    private int _totalReceived;
    private int _totalCoalesced;
    private int _totalDropped;
    private int _totalMaxPending;

    public void Received()
    {
        lock (_gate) { _received++; _totalReceived++; }
    }

    public void Coalesced(int count)
    {
        lock (_gate) { _coalesced += count; _totalCoalesced += count; }
    }

    public void BacklogDropped()
    {
        lock (_gate) { _dropped++; _totalDropped++; }
    }

    /// <summary>How many snapshots were still waiting to be painted when one was posted.</summary>
    public void Pending(int depth)
    {
        lock (_gate)
        {
            // High-water mark, not a sum: the deepest backlog seen in the period.
            _maxPending = Math.Max(_maxPending, depth);
            _totalMaxPending = Math.Max(_totalMaxPending, depth);
        }
    }

    public void Kept()
    {
        // No lock: called only from the UI thread.
        _kept++;
        TotalKept++;
    }

    public void Applied(long ticks, bool gated)
    {
        // UI thread only.
        _applied++;
        if (gated) _gated++;
        _uiTicks += ticks;
        // Slowest single pass, kept beside the sum so one long stall shows even when the average
        // is low.
        _uiMaxTicks = Math.Max(_uiMaxTicks, ticks);
        TotalApplied++;
        if (gated) TotalGated++;
        TotalUiTicks += ticks;
        TotalUiMaxTicks = Math.Max(TotalUiMaxTicks, ticks);
    }

    public void StatusRefresh(bool done)
    {
        if (done) { _statusRefreshes++; TotalStatusRefreshes++; }
        else { _statusSkipped++; TotalStatusSkipped++; }
    }

    /// <summary>Closes one stage: charges the elapsed time then to <paramref name="name"/> and
    /// starts the next stage's span at the same instant, so the stages sum to the whole pass.</summary>
    public void Phase(string name, ref long t0)
    {
        // Stopwatch timestamp units, converted only when the line is written. The caller seeds t0
        // with Stopwatch.GetTimestamp.
        long now = Stopwatch.GetTimestamp();
        long elapsed = now - t0;
        t0 = now;
        Add(_phases, name, elapsed);
        Add(_totalPhases, name, elapsed);
    }

    private static void Add(Dictionary<string, (long T, int C)> map, string name, long ticks)
    {
        // A name not yet present reads as (0, 0), so its first call stores (ticks, 1).
        map.TryGetValue(name, out var p);
        map[name] = (p.T + ticks, p.C + 1);
    }

    public void List(string list, ListSync sync)
    {
        if (sync == ListSync.Unchanged) return; // nothing was raised; not a list event at all
        // One update feeds both the period map and the lifetime map.
        foreach (var counts in new[] { _lists, _totalLists })
        {
            counts.TryGetValue(list, out var c);
            counts[list] = sync == ListSync.Rebuilt
                ? (c.Rebuilt + 1, c.InPlace)
                : (c.Rebuilt, c.InPlace + 1);
        }
    }

    // Lifetime totals: read and cleared only on the UI thread, so they need no gate — unlike
    // the counters the worker threads feed.
    public int TotalApplied { get; private set; }
    public int TotalGated { get; private set; }
    public int TotalKept { get; private set; }
    public long TotalUiTicks { get; private set; }
    public long TotalUiMaxTicks { get; private set; }
    public int TotalStatusRefreshes { get; private set; }
    public int TotalStatusSkipped { get; private set; }

    /// <summary>World snapshots received since the last reset.</summary>
    public int TotalReceived { get { lock (_gate) return _totalReceived; } }

    /// <summary>How many of those a newer frame joined before the UI thread ever saw them.</summary>
    public int TotalCoalesced { get { lock (_gate) return _totalCoalesced; } }

    /// <summary>Frames discarded because the UI backlog was full and they carried no reply.</summary>
    public int TotalDropped { get { lock (_gate) return _totalDropped; } }

    /// <summary>Deepest the backlog has reached since the last reset.</summary>
    public int TotalMaxPending { get { lock (_gate) return _totalMaxPending; } }

    /// <summary>Lifetime ticks per UI-thread stage since the last reset. Iteration is UI-thread only.</summary>
    public IReadOnlyDictionary<string, (long Ticks, int Count)> TotalPhases => _totalPhases;

    /// <summary>Lifetime reset/in-place counts per item source. Iteration is UI-thread only.</summary>
    public IReadOnlyDictionary<string, (int Rebuilt, int InPlace)> TotalLists => _totalLists;

    /// <summary>Lifetime reset/in-place counts for one item source; (0,0) if it never synced.</summary>
    public (int Rebuilt, int InPlace) ListCounts(string list)
        => _totalLists.GetValueOrDefault(list);

    /// <summary>Clears the lifetime totals, UI thread only.</summary>
    public void ResetTotals()
    {
        _totalPhases.Clear();
        _totalLists.Clear();
        TotalApplied = TotalGated = TotalKept = 0;
        TotalUiTicks = TotalUiMaxTicks = 0;
        TotalStatusRefreshes = TotalStatusSkipped = 0;
        lock (_gate)
        {
            // Under the gate because the worker threads write these.
            _totalReceived = _totalCoalesced = _totalDropped = _totalMaxPending = 0;
        }
    }

    /// <summary>Counters since the previous call, as one log line; reading it resets them. The
    /// worker-thread counters are read and reset under the same gate they are counted under,
    /// so no event is lost between two lines. Called from the UI thread.</summary>
    public string TakePeriodLine(int seconds, string window, string section)
    {
        int received, coalesced, dropped, deepest;
        lock (_gate)
        {
            // Read and zeroed in one lock, so an event counted in between lands in the next line,
            // not in neither.
            received = _received; coalesced = _coalesced; dropped = _dropped; deepest = _maxPending;
            _received = _coalesced = _dropped = _maxPending = 0;
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var line = new System.Text.StringBuilder();
        line.Append(inv, $"UI ölçümü ({seconds} sn): görüntü alındı {received}, uygulandı {_applied} (gizliyken {_gated}), birleştirildi {coalesced} (düşen {dropped}), ");
        // No applied passes prints 0 instead of dividing by zero. For example, 3 passes totalling
        // 30 ms print 10.00 ms.
        line.Append(inv, $"Yenile yanıtı {_kept}, en çok bekleyen {deepest} · UI ort {(_applied == 0 ? 0 : ToMilliseconds(_uiTicks) / _applied):0.00} ms, en çok {ToMilliseconds(_uiMaxTicks):0.00} ms");
        line.Append(inv, $" · durum yenileme {_statusRefreshes} (atlanan {_statusSkipped}) · pencere: {window} · bölüm: {section} · liste yeniden/yerinde: ");
        // Ordinal sort keeps list sources in the same order from one line to the next.
        line.Append(_lists.Count == 0
            ? "yok"
            : string.Join(", ", _lists.OrderBy(static l => l.Key, StringComparer.Ordinal).Select(static l => $"{l.Key} {l.Value.Rebuilt}/{l.Value.InPlace}")));

        // Top stages this period, so time spent on the UI thread has a *where* in the log
        // line and not just a total.
        var worst = _phases.OrderByDescending(static p => p.Value.Ticks).Take(4).ToList();
        // Each stage total is divided by applied passes, not by the stage's own count, giving ms
        // per pass. Math.Max(1, …) covers a period with none.
        if (worst.Count > 0)
            line.Append(" · aşama ms: ").Append(string.Join(", ",
                worst.Select(p => string.Create(inv, $"{p.Key} {ToMilliseconds(p.Value.Ticks) / Math.Max(1, _applied):0.00}"))));

        // Reset only after the line is built, since it reads these values.
        _applied = _gated = _kept = _statusRefreshes = _statusSkipped = 0;
        _uiTicks = _uiMaxTicks = 0;
        _phases.Clear();
        _lists.Clear();
        return line.ToString();
    }

    // Converts Stopwatch ticks to milliseconds.
    internal static double ToMilliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
