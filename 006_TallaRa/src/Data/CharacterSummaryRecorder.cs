using System.IO;
using System.Runtime.CompilerServices;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.Data;

/// <summary>
/// Entry accounting for a character is one file read and one file write per change.
/// Counters and tags, however, move every game tick, and every change's data is
/// already appended to the tag logs - so writing it would buy a constantly exact
/// summary at many times the I/O. The rule that spends the I/O instead: life, death,
/// server, level and disconnects are <i>important</i>, and are written the moment they
/// are observed; everything else waits for <see cref="PersistInterval"/>, which also
/// bounds what can be lost from a crash. One character is written at a time - it is
/// one update's worth of objects.
/// </summary>
public sealed class CharacterSummaryRecorder
{
    /// <summary>
    /// Also the longest a minor change waits after the last write, measured from PersistedAtUtc; an
    /// ended session or an important change writes sooner.
    /// </summary>
    public static readonly TimeSpan PersistInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The recorder, and the handler it hooks to the hub, live as long as the hub does; the table
    /// does not keep the hub alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ManagerHub, CharacterSummaryRecorder> PerHub = new();
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Slot> _slots = [];

    /// <summary>Every statuses row goes through the hub once, so one recorder serves all of it.</summary>
    public static CharacterSummaryRecorder For(ManagerHub hub) => PerHub.GetValue(hub, h =>
    {
        var recorder = new CharacterSummaryRecorder(new CharacterSummaryStore(null));
        h.SessionChanged += view => recorder.Observe(view.Status);
        return recorder;
    });

    public CharacterSummaryRecorder(CharacterSummaryStore store, Func<DateTime>? clock = null)
    {
        Store = store;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public CharacterSummaryStore Store { get; }

    /// <summary>Writes so far, exposed for tests.</summary>
    public int Saves { get; private set; }

    /// <summary>The last write failure, visible rather than swallowed: a summary that
    /// is not being written is a summary that is silently a day old.</summary>
    public string? LastSaveError { get; private set; }

    public CharacterSummaryRecord? Latest(Guid profileId)
    {
        lock (_gate)
            return profileId == Guid.Empty ? null : SlotOf(profileId).Latest;
    }

    /// <summary>
    /// Why there is no usable summary, or null when there is. The manager names this
    /// rather than drawing a zeroed sheet: the user must be able to tell "this
    /// character has never been on" from "the file could not be read".
    /// </summary>
    public string? ProblemFor(Guid profileId)
    {
        lock (_gate)
            return profileId == Guid.Empty ? null : SlotOf(profileId).Problem;
    }

    private Slot SlotOf(Guid profileId)
    {
        // A character the manager has never been asked about is the one place the
        // file is read. After this it is one slot per character for the process's life.
        if (_slots.TryGetValue(profileId, out var slot))
            return slot;
        // A failed load is cached like a good one, so the file is not read again; its Problem
        // stays until a write sets the file aside.
        var loaded = Store.Load(profileId);
        slot = new Slot
        {
            Latest = loaded.Record,
            Persisted = loaded.Record,
            Problem = loaded.Problem,
            PersistedAtUtc = loaded.Record?.SeenUtc ?? default,
        };
        _slots[profileId] = slot;
        return slot;
    }

    public void Observe(SessionStatus status)
    {
        // Checked before the lock so no slot is ever keyed by Guid.Empty.
        if (status.ProfileId == Guid.Empty)
            return;
        lock (_gate)
        {
            var slot = SlotOf(status.ProfileId);
            var now = _clock();
            var ended = status.State != SessionState.InGame;
            if (status.Summary is not CharacterSummary summary)
            {
                // No sheet (the client never answered), but the session itself is
                // real: remember its disconnects so a persisted record stays honest
                // about them, and write what is pending rather than lose it.
                if (slot.Latest is { } bare
                    && status.LastDisconnectUtc is { } disconnected
                    && (bare.LastDisconnectUtc is null || disconnected > bare.LastDisconnectUtc))
                {
                    // Keeps the last sheet and updates only the disconnect fields; a newer
                    // disconnect is important, so it is written at once.
                    slot.Latest = bare with
                    {
                        Disconnects = status.Disconnects,
                        LastDisconnectUtc = disconnected,
                    };
                    Persist(status.ProfileId, slot, now);
                    return;
                }
                if (ended && slot.Pending)
                    Persist(status.ProfileId, slot, now);
                return;
            }
            var previous = slot.Latest;
            var candidate = new CharacterSummaryRecord
            {
                ProfileId = status.ProfileId,
                Summary = summary,
                Disconnects = status.Disconnects,
                LastDisconnectUtc = status.LastDisconnectUtc,
                SeenUtc = now,
            };
            // Keep what was observed even when nothing is written: the shutdown flush
            // writes what the last row *said*, not what the user happened to see.
            slot.Latest = candidate;
            var persisted = slot.Persisted;
            if (persisted is not null && persisted.Summary == summary
                && persisted.Disconnects == candidate.Disconnects
                && persisted.LastDisconnectUtc == candidate.LastDisconnectUtc)
            {
                // A row identical to what is on disk leaves nothing for the
                // shutdown flush to write.
                slot.Pending = false;
                return;
            }
            // Compared against both the disk copy and the last observed row, so an important
            // difference from either one forces a write. An unreadable file also forces one, so a
            // good record replaces it.
            var important = persisted is null || slot.Problem is not null
                            || Important(persisted, candidate)
                            || (previous is not null && Important(previous, candidate));
            // For example, with the last write at 12:00:00, a minor change at 12:00:59 waits and
            // one at 12:01:00 is written.
            if (important || ended || now - slot.PersistedAtUtc >= PersistInterval)
                Persist(status.ProfileId, slot, now);
            else
                slot.Pending = true;
        }
    }

    /// <summary>
    /// Writes every unwritten change against its character. Called at shutdown.
    /// Best effort by design: ending the application never waits on the disk, and a
    /// failure is kept in <see cref="LastSaveError"/> for whoever looks afterwards.
    /// </summary>
    public void FlushAll()
    {
        lock (_gate)
        {
            var now = _clock();
            // Only slots still marked Pending are written. A failed write leaves its slot Pending,
            // so a later flush tries it again.
            foreach (var (profileId, slot) in _slots.Where(s => s.Value.Pending).ToList())
                Persist(profileId, slot, now);
        }
    }

    // Names, identity and life status are the things a glance asks about; everything
    // else waits for the persist interval.
    private static bool Important(CharacterSummaryRecord a, CharacterSummaryRecord b) =>
        !string.Equals(a.Summary.Name, b.Summary.Name, StringComparison.Ordinal)
        || !string.Equals(a.Summary.Server, b.Summary.Server, StringComparison.Ordinal)
        || a.Summary.Level != b.Summary.Level
        || a.Summary.Alive != b.Summary.Alive
        || (a.Summary.Session?.Deaths ?? 0) != (b.Summary.Session?.Deaths ?? 0)
        || a.Disconnects != b.Disconnects
        || a.LastDisconnectUtc != b.LastDisconnectUtc;

    private void Persist(Guid profileId, Slot slot, DateTime now)
    {
        if (slot.Latest is not { } record)
            return; // nothing has been observed this run
        try
        {
            // A problem on disk (torn, locked) is moved aside before the healthy record
            // takes its place, so the bad bytes survive for diagnosis but are never
            // read by the next process.
            if (slot.Problem is not null)
            {
                // If this throws, Problem stays set and Save is skipped, so the next write tries
                // setting the file aside again.
                Store.SetAside(profileId);
                slot.Problem = null;
            }
            Store.Save(record);
            slot.Persisted = record;
            slot.PersistedAtUtc = now;
            slot.Pending = false;
            // Counts only successful writes. A success also clears any earlier error.
            Saves++;
            LastSaveError = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LastSaveError = $"Karakter özeti yazılamadı ({Store.PathFor(profileId)}): {e.Message}";
        }
    }

    private sealed class Slot
    {
        public CharacterSummaryRecord? Latest;
        public CharacterSummaryRecord? Persisted;
        public string? Problem;
        public DateTime PersistedAtUtc;
        public bool Pending;
    }
}
