using System.IO;
using Alrorex.Shared.Game;

namespace TallaRa.Data;

/// <summary>Drives storage-cache updates from worker snapshots: each account's entry is loaded once per
/// process, extended while a continuous session keeps confirming the same contents, and replaced by a new
/// entry when the contents change.</summary>
public sealed class StorageCacheTracker
{
    /// <summary>Largest gap between consecutive snapshots the tracker still calls one live session.</summary>
    public static readonly TimeSpan ContinuityGap = TimeSpan.FromSeconds(15);

    /// <summary>Cadence of the <c>LastLiveUtc</c>-only rewrites while a session keeps confirming the same storage.</summary>
    public static readonly TimeSpan LivePersistInterval = TimeSpan.FromMinutes(2);

    /// <summary>Per-account state: the loaded entry and what went wrong loading it, plus the live clock of
    /// the last write.</summary>
    private sealed class Slot
    {
        public StorageCacheEntry? Entry;
        public string? Problem;
        /// <summary><see cref="Entry"/>'s <see cref="StorageCacheEntry.LastLiveUtc"/> at the last write through
        /// this process (or the value loaded).</summary>
        public DateTime PersistedLiveUtc;
    }

    /// <summary>
    /// One snapshot as last seen. Loaded is its StorageLoaded flag.
    /// </summary>
    private readonly record struct Observation(StorageCacheKey Key, DateTime Utc, bool Loaded, string? Session);

    /// <summary>
    /// A single observation across all accounts, so a snapshot for another key never counts as
    /// continuous.
    /// </summary>
    private Observation? _last;
    /// <summary>
    /// Slots are never removed, so each key is read from disk at most once per tracker.
    /// </summary>
    private readonly Dictionary<StorageCacheKey, Slot> _slots = new();

    public StorageCacheTracker(StorageCacheStore store) => Store = store;

    public StorageCacheStore Store { get; }

    /// <summary>Why committing failed on the most recent write attempt; <c>null</c> when the last one
    /// succeeded (or none happened yet). Reading never sets this.</summary>
    public string? LastSaveError { get; private set; }

    /// <summary>Entries written so far — a session counter.</summary>
    public int Saves { get; private set; }

    /// <summary>The account's cached entry; null for an invalid key or when there is none.</summary>
    public StorageCacheEntry? EntryFor(StorageCacheKey key) => key.IsValid ? SlotOf(key).Entry : null;

    /// <summary>The problem seen when this process read the account's cache; <c>null</c> when the load
    /// worked, or when the key is invalid.</summary>
    public string? ProblemFor(StorageCacheKey key) => key.IsValid ? SlotOf(key).Problem : null;

    /// <summary>Returns the session's account slot, reading it from the store on first use. A bad file
    /// is loaded as absent and its complaint kept on the slot.</summary>
    private Slot SlotOf(StorageCacheKey key)
    {
        if (_slots.TryGetValue(key, out var slot)) return slot;
        var load = Store.Load(key);
        // With nothing loaded, PersistedLiveUtc is default(DateTime).
        slot = new Slot { Entry = load.Entry, Problem = load.Problem, PersistedLiveUtc = load.Entry?.LastLiveUtc ?? default };
        _slots[key] = slot;
        return slot;
    }

    /// <summary>Records one snapshot the worker just published; returns true when a new entry was
    /// committed for the account.</summary>
    public bool Observe(StorageCacheKey key, WorldSnapshot s, string? session)
    {
        if (!key.IsValid) return false;

        var slot = SlotOf(key);
        var prev = _last;
        // Continuous means the same key, time not running backwards, a gap of at most 15 s, and no
        // two different non-null sessions. Example: 10:00:00 then 10:00:14 is continuous; 10:00:00
        // then 10:00:16 is not.
        var continuous = prev is { } p
            && p.Key == key
            && s.Utc >= p.Utc && s.Utc - p.Utc <= ContinuityGap
            && (session is null || p.Session is null || session == p.Session);
        // Updated before the early return, so a not-loaded snapshot is remembered too. The next
        // loaded snapshot then takes the "just opened" branch.
        _last = new Observation(key, s.Utc, s.StorageLoaded, session);

        // Storage not loaded: flush the live clock of a session that was showing this account's storage.
        if (!s.StorageLoaded)
        {
            // Flushes only when the previous snapshot showed this account's storage, i.e. the
            // storage has just closed.
            if (prev is { Loaded: true } lastLoaded && lastLoaded.Key == key) FlushLive(key, slot);
            return false;
        }

        var signature = StorageCacheEntry.SignatureOf(s.StorageCapacity, s.StorageGold, s.Storage);
        var entry = slot.Entry;

        StorageCacheEntry updated;
        if (continuous && !prev!.Value.Loaded)
        {
            // The storage was just opened within one live session: it was read between the previous
            // observation and this one.
            updated = Fresh(key, s, signature, session, s.Utc, prev.Value.Utc);
        }
        else if (entry is not null && (continuous && prev!.Value.Loaded || session is not null && entry.Session == session))
        {
            // Reached when a loaded session continues, or when the saved entry carries the same
            // non-null session even after a gap.
            if (entry.Signature == signature)
            {
                // Same contents: only the live clock moves; it is written at most every LivePersistInterval.
                slot.Entry = entry with { LastLiveUtc = s.Utc > entry.LastLiveUtc ? s.Utc : entry.LastLiveUtc, Session = entry.Session ?? session };
                // Example: last persisted at 10:00:00. A snapshot at 10:01:59 stays in memory; one
                // at 10:02:00 is written.
                if (s.Utc - slot.PersistedLiveUtc >= LivePersistInterval) Persist(key, slot);
                return false;
            }
            // Changed contents keep FirstSeenUtc, ReadUtc and ReadAfterUtc, and move both clocks
            // to this snapshot.
            updated = entry with
            {
                Capacity = s.StorageCapacity,
                Gold = s.StorageGold,
                Items = [.. s.Storage.Select(StorageCacheItem.From)],
                Signature = signature,
                ChangedUtc = s.Utc,
                LastLiveUtc = s.Utc,
                Session = session ?? entry.Session,
            };
        }
        else
        {
            // No continuity and no matching session: a new entry with unknown read time.
            // FirstSeenUtc restarts here.
            updated = Fresh(key, s, signature, session, null, null);
        }

        // A first write over an unreadable file sets that file aside instead of deleting it.
        if (slot.Problem is not null)
        {
            // A failed set-aside does not stop the write below, and a successful save then clears
            // this message. Problem is cleared so the set-aside is tried only once.
            try { Store.SetAside(key); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { LastSaveError = e.Message; }
            slot.Problem = null;
        }
        slot.Entry = updated;
        Persist(key, slot);
        return true;
    }

    /// <summary>The worker is not publishing storage live right now: persist the live clock of the last loaded
    /// observation and forget it, so the next snapshot starts a new session.</summary>
    public void ObserveNotLive()
    {
        // Clearing _last makes the next snapshot non-continuous, even for the same account.
        if (_last is { Loaded: true } prev && _slots.TryGetValue(prev.Key, out var slot)) FlushLive(prev.Key, slot);
        _last = null;
    }

    private void FlushLive(StorageCacheKey key, Slot slot)
    {
        var entry = slot.Entry;
        // Writes only when the in-memory clock is ahead of the last written one.
        if (entry is not null && entry.LastLiveUtc > slot.PersistedLiveUtc) Persist(key, slot);
    }

    /// <summary>Stamps a new entry from the snapshot; <paramref name="readUtc"/> and
    /// <paramref name="readAfterUtc"/> bound when the storage was read, when known.</summary>
    private static StorageCacheEntry Fresh(StorageCacheKey key, WorldSnapshot s, string signature, string? session, DateTime? readUtc, DateTime? readAfterUtc)
        => new StorageCacheEntry
        {
            ProfileId = key.ProfileId,
            Server    = key.Server,
            Character = key.Character,
            Capacity = s.StorageCapacity,
            Gold = s.StorageGold,
            Items    = [.. s.Storage.Select(StorageCacheItem.From)],
            FirstSeenUtc = s.Utc,
            ReadUtc = readUtc,
            ReadAfterUtc = readAfterUtc,
            ChangedUtc = s.Utc,
            LastLiveUtc = s.Utc,
            Session = session,
            Signature = signature,
        };

    private void Persist(StorageCacheKey key, Slot slot)
    {
        var entry = slot.Entry;
        if (entry is null) return;
        try
        {
            Store.Save(entry);
            // Advances only after a successful save, so a failed write is retried at the next
            // interval check or flush.
            slot.PersistedLiveUtc = entry.LastLiveUtc;
            Saves++;
            LastSaveError = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The in-memory slot already holds whatever this refresh did, so the next write redoes it.
            LastSaveError = $"Depo önbelleği yazılamadı ({key.Display}): {e.Message}";
        }
    }
}
