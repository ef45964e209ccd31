#nullable enable
using System.Buffers.Binary;
using Alrorex.Protocol;
using Alrorex.Engine;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// The action observer: pairs every outgoing packet with the packet the game
/// sends back for it.
///
/// A tracked request is registered before it is sent, so a reply that arrives
/// while the send is still in progress is already matched against it. An
/// entry whose caller is done but which still has open waits is kept as a
/// tombstone for a while: a reply arriving late becomes a note on the action's
/// record instead of being taken as the answer to another request. Commands
/// sent from outside this class are tracked the same way when their replies
/// can be recognised.
/// </summary>
public sealed partial class GameActions {
    public const double MaxStepDistance = 150d;

    public const int MaxTombs = 64;
    public const int MaxForeign = 32;
    public const int MaxSettled = 32;
    public const int MaxNotes = 4;
    public const int MaxRecordLinks = 128;
    public const int MaxPendingNotes = 32;

    private readonly GameWorld _world;
    private readonly Func<Packet, CancellationToken, Task> _send;
    private readonly Action<string>? _log;
    private readonly TimeProvider _time;

    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    private readonly List<Settled> _settled = [];
    private readonly HashSet<Packet> _own = new(ReferenceEqualityComparer.Instance);
    // Ledger id -> action record, bounded by MaxRecordLinks.
    private readonly Dictionary<long, long> _records = [];
    private readonly Queue<long> _recordOrder = new();
    // Notes that arrived before the action's record existed.
    private readonly Dictionary<long, List<(string Text, uint? ServerActionId)>> _pendingNotes = new();
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    private long _ledgerSeq;
    private bool _closed;
    private byte _chatIndex;
    private int _masteryInFlight;

    /// <summary>Marks the stall format as taken from SilkroadDoc and not verified on ALROREX.</summary>
    private const string StallSourceNote = "SilkroadDoc biçimi, ALROREX'da doğrulanmadı";
    private int _stallBusy;

    /// <summary>The talk option that opens guild storage.</summary>
    public const byte GuildStorageTalkOption = 13;

    private IUnionPartyTransport? _unionParty;

    internal TeleportWireFormats TeleportFormats { get; set; } = TeleportWireFormats.Production;

    internal TimeSpan TeleportArrivalTimeout { get; set; } = TimeSpan.FromSeconds(20);

    public GameActions(GameWorld world, Func<Packet, CancellationToken, Task> send,
        Action<string>? log = null, TimeProvider? time = null) {
        _world = world;
        _send = send;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    public GameWorld World => _world;

    public bool Closed { get { lock (_gate) return _closed; } }

    // ── ledger ──────────────────────────────────────────────────────────────
    // Entries moved between lists and every write into an entry are done
    // under _gate.

    internal (int Open, int Tombs, int Foreign, int Settled, int Records, int PendingNotes)
        LedgerCounts { get { lock (_gate) return (
            _entries.Count(e => e.State == EntryState.Live),
            _entries.Count(e => e.State == EntryState.Tomb),
            _entries.Count(e => e.State == EntryState.Foreign),
            _settled.Count, _records.Count, _pendingNotes.Count); } }

    /// <summary>span → StopwatchTicks: the ledger's deadlines ride the injectable clock.</summary>
    private long Ticks(TimeSpan span)
        => (long)(span.TotalSeconds * _time.TimestampFrequency);

    /// <summary>now − from → whole ms, clamped at 0: GetElapsedTime is signed, and the clock is injectable.</summary>
    private int Ms(long from, long now)
        => (int)Math.Max(0d, _time.GetElapsedTime(from, now).TotalMilliseconds);

    /// <summary>Registers an entry in its open state. Call before sending.</summary>
    private Entry? Register(ushort request, string label, ReplyRule[] rules, EntryState state, TimeSpan timeout) {
        Entry entry;
        lock (_gate) {
            if (_closed) return null;
            long now = _time.GetTimestamp();
            Sweep(now);
            // There is one open flag per rule, and all start open.
            var open = new bool[rules.Length];
            Array.Fill(open, true);
            entry = new Entry {
                Id = ++_ledgerSeq, Request = request, Label = label, Rules = rules,
                Open = open, State = state, SentAt = now, Timeout = timeout,
                Done = state == EntryState.Live
                    ? new TaskCompletionSource<Resolution>(TaskCreationOptions.RunContinuationsAsynchronously)
                    : null,
            };
            // Only foreign entries get a deadline at registration; a live entry has none until
            // Bury gives it one.
            if (state == EntryState.Foreign) entry.Until = now + Ticks(timeout);
            _entries.Add(entry);
            Trim();
        }
        return entry;
    }

    /// <summary>
    /// Writes the packet while marking it as ours, so the pipeline observer
    /// does not also register it as an outside request.
    /// </summary>
    private async Task<bool> SendOwnAsync(Packet p, CancellationToken ct) {
        lock (_gate) {
            if (_closed) return false;
            // The packet is added before the send and removed after it even when the send throws,
            // so NoteOutgoing treats it as ours only while it is being written.
            _own.Add(p);
        }
        try { await _send(p, ct).ConfigureAwait(false); return true; }
        finally { lock (_gate) _own.Remove(p); }
    }

    /// <summary>
    /// Sends one packet and describes the server's answer. The request is
    /// registered before the send, so a reply arriving during the send is
    /// already matched. When the caller cancels, an answer that already
    /// arrived is still returned; otherwise the entry is abandoned and its
    /// outcome recorded as unknown.
    /// </summary>
    private async Task<Resolution> TrackAsync(Packet request, string kind, string detail, TimeSpan timeout, CancellationToken ct, params ReplyRule[] rules) {
        string label = kind + ": " + detail;
        Entry? entry = Register(request.Opcode, label, rules, EntryState.Live, timeout);
        if (entry is null)
            return new Resolution(ResolutionKind.NotSent, 0, 0);
        bool sent;
        try { sent = await SendOwnAsync(request, ct).ConfigureAwait(false); }
        catch { Drop(entry); throw; }
        if (!sent) { Drop(entry); return new Resolution(ResolutionKind.NotSent, 0, 0); }

        // The timer starts only after the send completes, so a slow send does not shorten the
        // wait. SentAt was taken at registration, so reported delays include the send.
        var deadline = _time.CreateTimer(static state => ((Expiry)state!).Run(), new Expiry(this, entry),
            timeout, Timeout.InfiniteTimeSpan);
        try {
            // WaitAsync only stops this wait on cancellation; the completion source stays open
            // until Abandon cancels it.
            try { return await entry.Done!.Task.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                // The result may already have arrived.
                if (entry.Done.Task.IsCompletedSuccessfully) return entry.Done.Task.Result;
                ActionOutcome? abandoned = Abandon(entry);
                if (abandoned is not null) Done(kind, detail, abandoned);
                throw;
            }
        } finally { deadline?.Dispose(); }
    }

    /// <summary>
    /// The deadline passed without a final answer: the waiter gets a timeout,
    /// carrying any acknowledgement seen so far.
    /// </summary>
    private void Expire(Entry e) {
        lock (_gate) {
            if (e.State != EntryState.Live || e.Done!.Task.IsCompleted) return;
            long now = _time.GetTimestamp();
            e.Done.TrySetResult(new Resolution(
                ResolutionKind.TimedOut, e.Id, Ms(e.SentAt, now), null, null, null,
                e.Ack, e.AckOpcode, NotesOf(e), e.AmbiguousFinal));
            // The tombstone lasts for the longer of the action's own timeout and LateWindow.
            Bury(e, now, e.Timeout > LateWindow ? e.Timeout : LateWindow);
        }
    }

    /// <summary>Closes a live entry whose caller is gone, so a reply can neither
    /// feed it nor mimic a request; returns the outcome to record for it.</summary>
    private ActionOutcome? Abandon(Entry e) {
        lock (_gate) {
            if (e.State != EntryState.Live || e.Done!.Task.IsCompleted) return null;
            long now = _time.GetTimestamp();
            int delay = Ms(e.SentAt, now);
            // A certain acknowledgement means the server took the request, and only then is its
            // opcode reported.
            bool resultKnown = e.Ack?.Certain == true;
            e.Done.TrySetCanceled();
            Bury(e, now, e.Timeout > LateWindow ? e.Timeout : LateWindow);
            // The outcome is reported as not known.
            return new ActionOutcome(false,
                resultKnown
                    ? "Sunucu isteği onayladı; sonuç beklenirken işlem iptal edildi (sonuç alınamadı)."
                    : "İstek gönderildi; yanıt beklenirken işlem iptal edildi (yanıt alınamadı; sunucu uygulamış olabilir).",
                delay)
            {
                Trace = new ActionTraceInfo()
                {
                    RequestOpcode = e.Request,
                    ResponseOpcode = resultKnown ? e.AckOpcode : null,
                    Correlation = resultKnown ? ActionCorrelation.Accepted : ActionCorrelation.None,
                    CorrelationNote = "bekleme iptal edildi (bot durdu, elle iptal ya da komut süresi doldu)",
                    LedgerId = e.Id,
                },
            };
        }
    }

    /// <summary>Removes an action that was never sent.</summary>
    private void Drop(Entry e) {
        lock (_gate) _entries.Remove(e);
        // Drop removes the entry whatever its state, and the waiter is cancelled outside the lock.
        e.Done?.TrySetCanceled();
    }

    /// <summary>
    /// An entry that can take no more replies moves on. With nothing open left
    /// it is finished and removed; otherwise it is kept as a tombstone, so a
    /// reply that was still in flight can be held against it instead of
    /// leaking to another caller as if it were its own.
    /// </summary>
    private void Bury(Entry e, long now, TimeSpan window) {
        if (e.AnyOpen()) {
            e.State = EntryState.Tomb;
            e.Until = now + Ticks(window);
            Trim();
        } else {
            _entries.Remove(e);
        }
    }

    /// <summary>Drops bounded memory that can no longer matter. Call under the lock.</summary>
    private void Sweep(long now) {
        // Live entries are never swept here; they leave only through a reply, Expire, Abandon or
        // Drop. Tombs and foreign entries go once their Until has passed.
        _entries.RemoveAll(e => e.State != EntryState.Live && e.Until < now);
        _settled.RemoveAll(s => s.Until < now);
    }

    /// <summary>Keeps the bounded windows bounded. Call under the lock.</summary>
    private void Trim() {
        void Cap(EntryState state, int max) {
            // The excess for the state is counted first, and that many entries of that state are
            // removed from the front. _entries keeps insertion order, so the oldest go first: with
            // 66 tombs and MaxTombs 64, the first two tombs are dropped. i-- revisits the index
            // that the removal shifted into.
            for (int n = _entries.Count(e => e.State == state) - max, i = 0; i < _entries.Count && n > 0; i++)
                if (_entries[i].State == state) { _entries.RemoveAt(i--); n--; }
        }
        Cap(EntryState.Tomb, MaxTombs);
        Cap(EntryState.Foreign, MaxForeign);
        if (_settled.Count > MaxSettled) _settled.RemoveRange(0, _settled.Count - MaxSettled);
    }

    private static string? NotesOf(Entry e)
        => e.Notes.Count == 0 ? null : string.Join(" | ", e.Notes);

    private static void AddNote(Entry e, string note) {
        // Notes are capped at MaxNotes, and identical text is kept only once.
        if (e.Notes.Count >= MaxNotes || e.Notes.Contains(note)) return;
        e.Notes.Add(note);
    }

    // ── observer ────────────────────────────────────────────────────────────

    /// <summary>
    /// Matches an incoming packet against every request that can still be
    /// answered. Waiter completions and record notes are handed over only
    /// after the lock is released, so no callback runs while it is held.
    /// </summary>
    public void OnPacket(Packet p) {
        List<Action>? after = null;
        lock (_gate) {
            // With nothing tracked or settled, there is nothing to match or to flag as a repeat.
            if (_closed || (_entries.Count == 0 && _settled.Count == 0)) return;
            long now = _time.GetTimestamp();
            Sweep(now);

            List<(Entry E, int Rule, ReplyMatch M)>? hits = null;
            foreach (var e in _entries) {
                int best = -1;
                ReplyMatch bestMatch = default;
                for (int i = 0; i < e.Rules.Length; i++) {
                    if (!e.Open[i] || e.Rules[i].Opcode != p.Opcode) continue;
                    ReplyMatch? verdict;
                    // Every rule reads the same packet, so the reader is rewound before each one.
                    // A reply that cannot be parsed under a rule counts as no match for that rule
                    // only.
                    try { p.Seek(0); verdict = e.Rules[i].Match(p); }
                    catch (Exception ex) when (ex is PacketReadException or GameParseException) { continue; }
                    if (verdict is null) continue;
                    var m = verdict.Value;
                    // Within one entry the most specific rule wins; on equal specificity the
                    // earlier rule keeps it.
                    if (best < 0 || m.Specificity > bestMatch.Specificity) { best = i; bestMatch = m; }
                }
                if (best >= 0) (hits ??= []).Add((e, best, bestMatch));
            }

            // FindDuplicate runs before Apply adds this reply to _settled, so a reply is never
            // compared with its own record. Any duplicate it finds comes from an earlier settle.
            var duplicate = FindDuplicate(p, now);

            if (hits is not null) {
                // Only the most specific matches across all entries compete. A single winner is
                // handled according to its state. A tie settles nothing; only the live entries
                // among the tied get a note, and they are marked AmbiguousFinal unless the reply
                // is an acknowledgement.
                int top = hits.Max(h => h.M.Specificity);
                var these = hits.Where(h => h.M.Specificity == top).ToList();
                if (these.Count == 1) {
                    var (e, rule, m) = these[0];
                    switch (e.State) {
                        case EntryState.Live:
                            // A byte-for-byte repeat of a reply that just settled another
                            // action is not taken as certain.
                            if (duplicate is not null && m.Kind != ReplyKind.Ack)
                                m = m with { Certain = false,
                                    Why = $"yanıt, az önce #{duplicate.LedgerId} {duplicate.Label} isteğine gelen yanıtla bayt bayt aynı (yineleme olabilir)" };
                            Apply(e, rule, m, p, now, ref after);
                            break;
                        case EntryState.Tomb:
                            Late(e, rule, m, p, now, ref after);
                            break;
                        default:
                            // Foreign entries have no waiter: they close the matched slots and
                            // leave once nothing is open.
                            CloseFor(e, rule, m.Kind);
                            // An acknowledgement still leaves the result to wait for.
                            if (m.Kind == ReplyKind.Ack && e.AnyOpen()) break;
                            _entries.Remove(e);
                            break;
                    }
                } else {
                    var reps = these.Select(c => c.E.State switch {
                        EntryState.Live => $"bekleyen #{c.E.Id} {c.E.Label}",
                        EntryState.Tomb => $"süresi dolmuş/yanıtlanmış #{c.E.Id} {c.E.Label}",
                        _ => c.E.Label,
                    }).ToList();
                    string kind = these[0].M.Kind switch { ReplyKind.Reject => "ret", ReplyKind.Ack => "onay", _ => "kabul" };
                    string note = $"0x{p.Opcode:X4} {kind} yanıtı {reps.Count} olası isteğe uyuyor ({string.Join(", ", reps)})";
                    foreach (var c in these.Where(c => c.E.State == EntryState.Live)) {
                        AddNote(c.E, note);
                        if (c.M.Kind != ReplyKind.Ack) c.E.AmbiguousFinal = true;
                    }
                }
            } else if (duplicate is not null) {
                QueueNote(duplicate.LedgerId,
                    $"yinelenen yanıt 0x{p.Opcode:X4} (ilk yanıttan sonra; yeni isteğe bağlanmadı)", null, ref after);
            }
        }
        if (after is not null) foreach (var a in after) a();
    }

    /// <summary>
    /// Closes the waits a reply answers: an acknowledgement closes the
    /// acknowledgement slots; any other reply closes the result slots, and the
    /// acknowledgement slots too when it matched one of them.
    /// </summary>
    private static void CloseFor(Entry e, int rule, ReplyKind kind) {
        bool acked = e.Rules[rule].AckSlot;
        for (int i = 0; i < e.Rules.Length; i++)
            if (kind == ReplyKind.Ack ? e.Rules[i].AckSlot : (acked || !e.Rules[i].AckSlot))
                e.Open[i] = false;
    }

    /// <summary>
    /// An answer inside the wait. An acknowledgement is kept on the entry and
    /// the wait goes on; any other answer settles the action, is remembered
    /// for duplicate detection, and completes the waiter once the lock is
    /// released.
    /// </summary>
    private void Apply(Entry e, int rule, ReplyMatch m, Packet p, long now, ref List<Action>? after) {
        if (m.Kind == ReplyKind.Ack) {
            e.Ack = m;
            e.AckOpcode = p.Opcode;
            CloseFor(e, rule, m.Kind);
            return;
        }
        CloseFor(e, rule, m.Kind);
        var r = new Resolution(ResolutionKind.Reply, e.Id, Ms(e.SentAt, now), m, p, p.Opcode, e.Ack, e.AckOpcode, NotesOf(e), e.AmbiguousFinal);
        // The reply's bytes are kept for DuplicateWindow so that a byte-for-byte repeat can be
        // caught.
        _settled.Add(new Settled(e.Id, p.Opcode, Bytes(p), now + Ticks(DuplicateWindow), e.Label));
        Trim();
        // Whatever of the request's waits is still open stays as a tombstone:
        // anything it receives from now on is a late note.
        Bury(e, now, TrailingWindow);
        var done = e.Done;
        (after ??= []).Add(() => done!.TrySetResult(r));
    }

    /// <summary>A reply arriving after the caller's time: noted, never asserted as this action's outcome.</summary>
    private void Late(Entry e, int rule, ReplyMatch m, Packet p, long now, ref List<Action>? after) {
        CloseFor(e, rule, m.Kind);
        string kind = m.Kind switch {
            ReplyKind.Reject => "ret", ReplyKind.Ack => "onay", _ => "kabul" };
        string code = m.ErrorCode is int c ? $" kod 0x{c:X}" : string.Empty;
        string serverId = m.ServerActionId is uint sid ? $", sunucu eylem #{sid}" : string.Empty;
        QueueNote(e.Id, $"sonradan gelen yanıt 0x{p.Opcode:X4} {kind}{code} (+{Ms(e.SentAt, now)} ms{serverId}; ilişki değişmedi)",
            m.Kind == ReplyKind.Ack ? m.ServerActionId : null, ref after);
        // Nothing left open: the tombstone goes.
        if (!e.AnyOpen()) _entries.Remove(e);
    }

    /// <summary>A byte-for-byte repeat of a reply that just settled an action. Call under the lock.</summary>
    private Settled? FindDuplicate(Packet p, long now) {
        // The cheap opcode check comes first, so the payload is read out only when some settled
        // reply could match.
        if (_settled.Count == 0 || !_settled.Exists(s => s.Opcode == p.Opcode && s.Until >= now)) return null;
        byte[] bytes = Bytes(p);
        // FindLast picks the most recent matching settle.
        return _settled.FindLast(s => s.Opcode == p.Opcode && s.Until >= now
            && s.Bytes.AsSpan().SequenceEqual(bytes));
    }

    private static byte[] Bytes(Packet p) => p.Locked ? p.PayloadSpan.ToArray() : p.GetBytes();

    /// <summary>Attaches a note to the action's record, or holds it until the record exists.</summary>
    private void QueueNote(long ledgerId, string text, uint? serverActionId, ref List<Action>? after) {
        if (_records.TryGetValue(ledgerId, out long record)) {
            (after ??= []).Add(() => _world.AnnotateAction(record, text, serverActionId));
            return;
        }
        if (!_pendingNotes.TryGetValue(ledgerId, out var pending)) {
            if (_pendingNotes.Count >= MaxPendingNotes)
                _pendingNotes.Remove(_pendingNotes.Keys.Min());
            _pendingNotes[ledgerId] = pending = [];
        }
        // An action holds at most MaxNotes early notes; further ones are dropped.
        if (pending.Count < MaxNotes) pending.Add((text, serverActionId));
    }

    /// <summary>Links a ledger entry to its action record and flushes early notes.</summary>
    private void BindRecord(long ledgerId, long recordId) {
        List<(string Text, uint? ServerActionId)>? early;
        lock (_gate) {
            _records[ledgerId] = recordId;
            _recordOrder.Enqueue(ledgerId);
            while (_recordOrder.Count > MaxRecordLinks) _records.Remove(_recordOrder.Dequeue());
            _pendingNotes.Remove(ledgerId, out early);
        }
        // The world is annotated outside the lock.
        if (early is not null) foreach (var (text, id) in early) _world.AnnotateAction(recordId, text, id);
    }

    // ── foreign commands ────────────────────────────────────────────────────

    /// <summary>
    /// A command sent that no tracked call made. It gets a ledger entry
    /// whenever one of its replies can be recognised, and is otherwise
    /// ignored. Own tracked packets are exempt by identity.
    /// </summary>
    public void NoteOutgoing(Packet p) {
        // The lock is released before Register, which checks _closed again itself.
        lock (_gate) { if (_closed || _own.Contains(p)) return; }
        var rules = ForeignRules(p.Opcode, Bytes(p));
        if (rules is not null)
            Register(p.Opcode, $"GameActions dışından giden 0x{p.Opcode:X4}", rules, EntryState.Foreign, ForeignWindow);
    }

    /// <summary>
    /// Replies to match against a command sent from outside this class; null
    /// when none can be recognised.
    /// </summary>
    private ReplyRule[]? ForeignRules(ushort opcode, byte[] data) {
        switch (opcode) {
            case 0x704C when data.Length >= 1:
                return [new(0xB04C, r =>
                    r.ReadByte() == 1 ? r.ReadByte() == data[0] ? ReplyMatch.Accepted(3) : null : ReplyMatch.Rejected(1))];
            case 0x7045 when data.Length >= 4:
                return [new(0xB045, r =>
                    r.ReadByte() == 1 ? r.ReadUInt() == BinaryPrimitives.ReadUInt32LittleEndian(data) ? ReplyMatch.Accepted(3) : null : ReplyMatch.Rejected(1))];
            case 0x7034 when data.Length >= 1:
                return [new(0xB034, r =>
                    r.ReadByte() == 1 ? r.ReadByte() == data[0] ? ReplyMatch.Accepted(2) : null : ReplyMatch.Rejected(1))];
            case 0x7021 when data.Length >= 3:
                return [new(0xB021, r => {
                    uint unique = r.ReadUInt();
                    if (unique != _world.PlayerUniqueId) return null;
                    // The reply repeats the player id and then the request's bytes. A mismatch or
                    // a short reply still counts, but only at specificity 1, so a full echo at 3
                    // outranks it.
                    for (int i = 0; i < data.Length; i++) if (r.Remaining == 0 || r.ReadByte() != data[i]) return ReplyMatch.Accepted(1);
                    return ReplyMatch.Accepted(3);
                })];
            case 0x7074:
                return [AckRule(), new(0xB074, r => {
                    if (r.ReadByte() != 1) return ReplyMatch.Rejected(1);
                    // Two bytes and a uint are skipped to reach the player id.
                    r.ReadByte(); r.ReadByte(); r.ReadUInt();
                    uint unique = r.ReadUInt();
                    if (unique != _world.PlayerUniqueId) return null;
                    return ReplyMatch.Accepted(1);
                })];
            case 0x704F:
                return [new(0x30BF, r => {
                    uint unique = r.ReadUInt();
                    if (unique != _world.PlayerUniqueId || r.ReadByte() != 1) return null;
                    return ReplyMatch.Accepted(1);
                })];
        }
        // For example, 0x7034 maps to 0xB034, at specificity 1, so any specific rule above
        // outranks it. Requests outside 0x7000–0x7FFF are not tracked.
        return (opcode & 0xF000) == 0x7000 // any other 0x7xxx request: its reply is opcode + 0x4000
            ? [new((ushort)(opcode + 0x4000), _ => ReplyMatch.Accepted(1))]
            : null;
    }
}
