using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Alrorex.GameData;

namespace TallaRa.Views.Map;

/// <summary>
/// World-bitmap tiles decoded off the UI thread and frozen for cross-thread use. At most
/// <see cref="Capacity"/> tiles are kept; past that the least recently used go first.
/// </summary>
public sealed class MapTileCache
{
    public const int Capacity = 256;

    private sealed class Entry
    {
        /// <summary>
        /// Remembering a miss stops the same absent tile from being decoded again.
        /// </summary>
        public BitmapSource? Bitmap; // null: looked up, missing
        public long LastUse;
    }

    private readonly Dictionary<int, Entry> _entries = [];
    private readonly Queue<int> _queue = [];
    /// <summary>
    /// A pending tile is asked for on every repaint. This set keeps it to one queue entry.
    /// </summary>
    private readonly HashSet<int> _queued = [];
    private readonly object _gate = new();
    private readonly Func<byte, byte, DecodedImage?> _read;
    private bool _working;
    private long _clock;
    private int _decodes;
    private int _generation;

    public MapTileCache(Func<byte, byte, DecodedImage?> read) => _read = read;

    private static readonly ConditionalWeakTable<MinimapTiles, MapTileCache> Shared = [];

    /// <summary>
    /// One cache per <see cref="MinimapTiles"/>, alive as long as those tiles are.
    /// </summary>
    public static MapTileCache For(MinimapTiles tiles) =>
        Shared.GetValue(tiles, t => new MapTileCache(t.WorldTile));

    public int Decodes => Volatile.Read(ref _decodes);

    /// <summary>Bumps whenever a decode lands (and its eviction pass has run); a repaint
    /// that saw a pending tile polls this before repainting again.</summary>
    public int Generation => Volatile.Read(ref _generation);

    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    public bool Busy
    {
        get { lock (_gate) return _working || _queue.Count > 0; }
    }

    /// <summary>
    /// Non-blocking. <see cref="TileState.Found"/> returns the frozen bitmap;
    /// <see cref="TileState.Pending"/> queues a decode (or recognises that one is in flight)
    /// and returns null.
    /// </summary>
    public TileState Get(int x, int y, out BitmapSource? bitmap)
    {
        bitmap = null;
        // x must fit a byte and y seven bits; the key packs x low and y above. For example, (3, 2)
        // gives 3 | 512 = 515, which Work unpacks with (byte)key and (byte)(key >> 8).
        if (x is < 0 or > 255 || y is < 0 or > 127) return TileState.Missing;

        int key = x | (y << 8);
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var hit))
            {
                hit.LastUse = ++_clock;
                bitmap = hit.Bitmap;
                return bitmap == null ? TileState.Missing : TileState.Found;
            }

            if (_queued.Add(key))
            {
                _queue.Enqueue(key);
                // Reset under the lock before the worker can see the key, so WaitIdle cannot
                // return while it is queued.
                _idle.Reset();
                if (!_working)
                {
                    // At most one worker runs at a time. It clears _working under this same lock
                    // when it finds the queue empty, so a later enqueue starts a new one.
                    _working = true;
                    _ = Task.Run(Work);
                }
            }

            return TileState.Pending;
        }
    }

    private readonly ManualResetEventSlim _idle = new(true);

    /// <summary>Waits until the decode queue drains.</summary>
    public bool WaitIdle(TimeSpan timeout) => _idle.Wait(timeout);

    private void Work()
    {
        while (true)
        {
            int key;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    _working = false;
                    _idle.Set();
                    return;
                }
                key = _queue.Dequeue();
            }

            // The decode runs outside the lock so Get never waits on it.
            BitmapSource? frozen = null;
            try
            {
                // Frozen so the UI thread can use it; a tile that is not there caches as null.
                if (_read((byte)key, (byte)(key >> 8)) is { } tile)
                {
                    frozen = BitmapSource.Create(tile.Width, tile.Height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null, tile.Bgra, tile.Width * 4);
                    frozen.Freeze();
                }
            }
            catch (Exception)
            {
                // A failed decode caches as missing.
                frozen = null;
            }

            // Counts misses and failures as well as bitmaps.
            Interlocked.Increment(ref _decodes);
            lock (_gate)
            {
                _queued.Remove(key);
                _entries[key] = new Entry { Bitmap = frozen, LastUse = ++_clock };
                if (_entries.Count > Capacity) Evict();
                _generation++;
            }
        }
    }

    private void Evict()
    {
        // Trims to three quarters of capacity in one sort. At 257 entries it drops 257 - 256 + 64
        // = 65, leaving 192. The tile just inserted has the newest stamp, so it stays.
        foreach (int victim in _entries.OrderBy(e => e.Value.LastUse)
                     .Take(Math.Max(1, _entries.Count - Capacity + Capacity / 4))
                     .Select(e => e.Key).ToList())
            _entries.Remove(victim);
    }
}

/// <summary><see cref="MapTileCache.Get"/>'s three outcomes.</summary>
public enum TileState { Pending, Found, Missing }
