using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Collapses bursts of world snapshots before they reach the UI thread.
///
/// Snapshots can arrive far more often than the manager window needs to change, and
/// applying each one rebuilds whole lists. So the pending frames are handed to the UI
/// as one batch, and a stalled UI cannot make the backlog grow without limit.
///
/// Two rules keep the login flow lossless anyway:
///   • a frame that carries an inventory reply is never dropped — it does not arrive
///     again if it is overwritten;
///   • if the UI stops draining, the pending list is capped by discarding the oldest frame
///     that does not carry such a reply.
/// </summary>
internal sealed class SnapshotCoalescer
{
    /// <summary>
    /// How many distinct frames may wait for the UI at once before older frames without a
    /// reply start being dropped.
    /// </summary>
    public const int MaxBacklog = 32;

    private readonly Action<Action> _post;
    private readonly Action<IReadOnlyList<WorldSnapshot>> _apply;
    private readonly SnapshotUiStats _stats;
    private readonly object _gate = new();
    /// <summary>
    /// Only touched under _gate. Drain swaps the whole list out, so a batch handed to the UI is
    /// never appended to afterwards.
    /// </summary>
    private List<WorldSnapshot> _pending = [];
    /// <summary>
    /// True from the Post that queues a Drain until a Drain finds nothing pending, so at most one
    /// Drain is queued at a time.
    /// </summary>
    private bool _scheduled;
    private bool _closed;

    public SnapshotCoalescer(Action<Action> post, Action<IReadOnlyList<WorldSnapshot>> apply,
        SnapshotUiStats stats)
    {
        _post = post;
        _apply = apply;
        _stats = stats;
    }

    /// <summary>
    /// Called on server worker threads (one per connection). Allocates nothing when a drain
    /// is already scheduled beyond appending one reference.
    /// </summary>
    public void Post(WorldSnapshot snapshot)
    {
        bool schedule;
        lock (_gate)
        {
            if (_closed) return;

            _stats.Received();
            _pending.Add(snapshot);

            // Enforced at insert time rather than per drain: dropping must happen before the
            // snapshot count grows, or a stalled UI could hold an unbounded list.
            if (_pending.Count > MaxBacklog)
            {
                // Scans from the front, so the oldest frame without an inventory reply is the one
                // dropped.
                int i = _pending.FindIndex(static s => !s.InventoryRequestId.HasValue);
                // The last index is the frame just added: do not drop it, or the freshest
                // world state could be lost at the moment it matters most. If every older
                // frame carries a reply, nothing is dropped.
                if (i >= 0 && i < _pending.Count - 1)
                {
                    _pending.RemoveAt(i);
                    _stats.BacklogDropped();
                }
            }
            _stats.Pending(_pending.Count);

            // Only the first Post since the last drain finished queues a Drain; later Posts just
            // append and ride along in the same batch.
            schedule = !_scheduled;
            _scheduled = true;
        }
        // Posted outside the lock so the dispatcher call never runs while worker threads wait on
        // _gate.
        if (schedule) _post(Drain);
    }

    private void Drain()
    {
        List<WorldSnapshot> batch;
        lock (_gate)
        {
            // Swapped rather than copied: the UI owns this batch from here, and new Posts fill the
            // fresh list without waiting for _apply.
            batch = _pending;
            _pending = [];
            // A drain can already be queued when the window closes; it then applies nothing.
            if (_closed) batch.Clear();
        }

        try
        {
            if (batch.Count > 0)
            {
                // A batch of n frames counts n - 1 as coalesced. For example, 5 frames gives 4.
                if (batch.Count > 1) _stats.Coalesced(batch.Count - 1);
                _apply(batch);
            }
        }
        finally
        {
            // In finally so a throwing _apply still clears or re-arms _scheduled. If it did not,
            // the flag would stay true and no later Post would queue a drain.
            bool more;
            lock (_gate)
            {
                // Re-armed only for frames that arrived while the UI was busy. Checking
                // emptiness before clearing the flag would let a concurrent Post slip in
                // between the two and sit unread until the next frame happened to come along.
                more = !_closed && _pending.Count > 0;
                _scheduled = more;
            }
            if (more) _post(Drain);
        }
    }

    /// <summary>Called from the UI thread on close; later off-thread Posts are ignored.</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            // With the _closed check in Drain, a drain already queued at this point applies
            // nothing.
            _pending.Clear();
        }
    }

    /// <summary>Frames waiting for the UI right now (diagnostics and tests).</summary>
    public int PendingCount { get { lock (_gate) return _pending.Count; } }
}
