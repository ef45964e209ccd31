using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// Inventory Bag Window state & command pipeline. UI-thread source of truth.
/// Flow: refresh request with its own correlation id → snapshot answering that
/// id → session checks → table build → render.
/// The inventory table (and the top equipment preview) builds only on first
/// display or on explicit Refresh; background snapshots never change them.
/// The pending request is only cleared by its own outcome (matching response,
/// failed send, expiry, self-heal, close), never by a non-matching message.
public sealed class InventoryBagLogic
{
    public const string NoConnectionWarningPrefix = "Oyun bağlantısı yok";

    /// Hard ceiling for a response.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Allows for a response timer that fires slightly before the full Timeout has passed.
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(250);

    /// Local failsafe: clears a forgotten pending state only after the response
    /// timeout has passed.
    private static readonly TimeSpan SelfHeal = Timeout + TimeSpan.FromSeconds(1);

    /// <summary>
    /// Numbers and times in the Turkish texts are formatted with this culture, not the thread
    /// culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// One in-flight refresh: its correlation id and when it was issued.
    private sealed record BagRequest(
        Guid Id,
        DateTime SinceUtc,
        Guid ProfileId,
        DateTime? SessionSinceUtc,
        int? WorkerPid);

    /// The rendered bag state. Replaced only by a build.
    private sealed record BagTable(
        DateTime BuiltLocal,
        DateTime DataUtc,
        long Revision,
        Guid? RequestId,
        int Count,
        int? Free,
        byte Capacity,
        string? Character,
        DateTime? SessionSinceUtc,
        int? WorkerPid);

    private BagTable? _table;
    private BagRequest? _request;

    /// UI projection. Rows / Equipment are published for the page to
    /// apply; the logic never pokes View properties directly.
    public IReadOnlyList<BagRow> Rows { get; private set; } = Array.Empty<BagRow>();
    public IReadOnlyList<ItemView> Equipment { get; private set; } = Array.Empty<ItemView>();
    public long TableVersion { get; private set; }

    /// Local feedback only: send error / not applied / timeout output.
    public string Message { get; private set; } = string.Empty;
    public bool Built => _table is not null;
    public bool Shown { get; private set; }
    public bool Closed { get; private set; }

    public Guid? PendingId => _request?.Id;
    public DateTime PendingSinceUtc => _request?.SinceUtc ?? default;
    public bool IsPending => _request is not null;
    public DateTime? TableLocal => _table?.BuiltLocal;
    public DateTime? TableDataUtc => _table?.DataUtc;

    /// Hover projection source. Capacity/free are shown as text only.
    public string SummaryText =>
        _table is not { } t
            ? "Tablo boş"
            : $"{t.Count} eşya, boş yer {t.Free?.ToString(Tr) ?? "?"}, kapasite {(t.Capacity > 0 ? t.Capacity.ToString(Tr) : "?")}";

    // --- Predicates. A snapshot is live when it has a character and carries no
    // no-connection warning.

    public static bool IsLive(WorldSnapshot s) =>
        s?.Character is not null &&
        !s.Warnings.Any(w => w.StartsWith(NoConnectionWarningPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Live data needs both the in-game session state and a live snapshot; either alone is not
    /// enough.
    /// </summary>
    private static bool Live(BagContext ctx) => ctx.InGame && IsLive(ctx.Latest);

    // --- Lifecycle. Builds the table exactly once, the first time the window
    // has been shown, when live data is already on hand. A non-live snapshot
    // before the build builds nothing and stays silent.

    public bool Show(BagContext ctx, DateTime nowLocal)
    {
        // After Close the instance stays inert: Shown is not set again, and every entry point
        // returns early.
        if (Closed) return false;
        Shown = true;
        var s = ctx.Latest;
        // With no snapshot yet, the window is still marked shown, so a later live snapshot without
        // a request id can do the initial build through OnSnapshot.
        return s is not null && TryInitial(s, ctx, nowLocal);
    }

    /// The one place the table gains its first content. Returns whether build
    /// happened. Rejects a snapshot answering a refresh and one whose data
    /// predates the current session.
    private bool TryInitial(WorldSnapshot s, BagContext ctx, DateTime nowLocal)
    {
        // A snapshot carrying a request id is a refresh answer and is settled only by the matching
        // path in OnSnapshot, so it never counts as the initial build. Snapshots that arrive
        // before the window is shown build nothing, and once a table exists this path is closed
        // for good.
        if (Closed || Built || !Shown || !ctx.InGame || !IsLive(s) || s.InventoryRequestId is not null) return false;
        if (ctx.SessionSinceUtc is { } sinceUtc && s.Utc < sinceUtc) return false;
        Build(s, ctx, nowLocal);
        return true;
    }

    /// Send gate. Null = busy (no command id must be generated). Self-heals a
    /// silently lost request past the response timeout.
    public Guid? Begin(BagContext ctx, DateTime nowUtc)
    {
        if (Closed) return null;
        if (_request is { } current)
        {
            // SelfHeal is 6 s. For a request issued at 10:00:00, a call at 10:00:05.5 still
            // returns null, and one at 10:00:06 drops it and issues a new id.
            if (nowUtc - current.SinceUtc < SelfHeal) return null;
            _request = null;
        }

        var id = Guid.NewGuid();
        // Profile, session start and Worker pid are captured at send time so OtherSession can tell
        // whether the answer still belongs to this window's session.
        _request = new BagRequest(id, nowUtc, ctx.ProfileId, ctx.SessionSinceUtc, ctx.WorkerPid);
        // Without this a submit failure inherits the previous round's wording.
        Message = string.Empty;
        return id;
    }

    /// Send gate result. Only a failed send takes the state back (no response
    /// is coming) — the message is the reason and the table is untouched.
    /// Ignores results for any other request.
    public bool SendResult(Guid id, bool accepted, string message)
    {
        // An accepted send leaves the request pending, because a response or expiry will still
        // settle it.
        if (Closed || _request is not { } request || request.Id != id || accepted) return false;
        _request = null;
        Message = "Yenile iletilemedi: " + message;
        return true;
    }

    /// A fresh snapshot on the UI thread. Settles the pending state only on its
    /// own correlation id; foreign/stale responses leave state untouched.
    public BagSnapshotResult OnSnapshot(WorldSnapshot snapshot, BagContext ctx, DateTime nowLocal)
    {
        if (Closed) return BagSnapshotResult.Ignored;

        if (snapshot.InventoryRequestId is { } respondedId)
        {
            // A response to another or an older request leaves the pending state as it is; only
            // its own outcome may clear it.
            if (_request is not { } sent || sent.Id != respondedId)
                return BagSnapshotResult.Ignored;

            // The round is cleared before the session and liveness checks, so a foreign or
            // non-live answer still ends it and frees the Refresh button.
            _request = null;

            // A new profile, Worker process or session may have started while
            // this round was in flight; the table must never be built from
            // such a response.
            if (OtherSession(sent, snapshot, ctx) is { } foreign)
            {
                Message = $"Yenile yanıtı uygulanmadı: {foreign} Tablo değişmedi; Yenile'ye yeniden basın.";
                return BagSnapshotResult.OtherSession;
            }

            // The Worker answered without live game data. The round is over and
            // the last warning is shown rather than swallowed.
            if (!IsLive(snapshot))
            {
                // The last warning is taken as the most recent reason. With no warnings a fixed
                // text is shown.
                var reason = snapshot.Warnings.Count > 0
                    ? snapshot.Warnings[snapshot.Warnings.Count - 1]
                    : "Worker'da canlı oyun verisi yok.";
                Message = $"Worker yanıtı: {reason} Tablo değişmedi.";
                return BagSnapshotResult.NotReady;
            }

            // The request id is kept in the table, so the tooltip can tell a refresh build from
            // the initial one.
            Build(snapshot, ctx, nowLocal);
            Message = string.Empty;
            return BagSnapshotResult.Applied;
        }

        // No requestId: the initial build only.
        return !TryInitial(snapshot, ctx, nowLocal) ? BagSnapshotResult.None : BagSnapshotResult.Applied;
    }

    /// Why a response is not trustworthy, or null when it is. Profile first,
    /// then the Worker process, then the session start.
    private static string? OtherSession(BagRequest request, WorldSnapshot response, BagContext ctx)
    {
        if (ctx.ProfileId != request.ProfileId) return "pencerenin hesabı değişti.";
        // Pids are compared only when both are known; a missing pid on either side is not treated
        // as a change.
        if (request.WorkerPid is { } sentWorkerPid && ctx.WorkerPid is { } workerPid && sentWorkerPid != workerPid)
            return "Worker süreci değişti (yeni oturum).";
        // This also catches a session that started or ended while the request was in flight (null
        // on one side only). The wording depends on whether a session is current now.
        if (request.SessionSinceUtc != ctx.SessionSinceUtc)
            return ctx.SessionSinceUtc is not null
                ? "yeni oturum başladı."
                : "oturum artık oyunda değil.";
        // Data captured before the session began.
        if (request.SessionSinceUtc is { } sinceUtc && response.Utc < sinceUtc)
            return "yanıtın verisi bu oturumdan önce alınmış.";
        return null;
    }

    /// Local failsafe: no response arrived within the timeout (minus a small
    /// tolerance), so the submit button must not stay dead.
    public bool Expire(Guid id, DateTime nowUtc)
    {
        // Expiry fires from Timeout minus Tolerance, which is 4.75 s, so a timer that ticks a
        // little early still counts. A check at 4.8 s after sending expires the request; one at
        // 4.7 s does not.
        if (Closed || _request is not { } request || request.Id != id ||
            nowUtc - request.SinceUtc < Timeout - Tolerance) return false;
        _request = null;
        Message = $"Yenile: {Timeout.TotalSeconds:0} sn içinde Worker yanıtı gelmedi; tablo değişmedi.";
        return true;
    }

    /// A refresh refused before sending — only the message changes.
    public void Refuse(string message)
    {
        // Only the message changes; a pending request and the table are left as they are.
        if (!Closed) Message = message;
    }

    /// Window closed: rows, table and in-flight state are discarded — no
    /// background processing, no stale tooltip. TableVersion bumps with the
    /// clear so a render pass cannot skip it as a no-op.
    public void Close()
    {
        Closed = true;
        _request = null;
        _table = null;
        Rows = Array.Empty<BagRow>();
        Equipment = Array.Empty<ItemView>();
        TableVersion++;
        Message = string.Empty;
    }

    /// Rebuilds the table and bumps TableVersion — the one place left to find
    /// it, whether the trigger is the initial snapshot or an applied refresh.
    /// Equipment rides along: one builder call per table.
    private void Build(WorldSnapshot s, BagContext ctx, DateTime nowLocal)
    {
        Rows = BagRow.From(s.Inventory);
        Equipment = s.Equipment;
        TableVersion++;
        _table = new BagTable(
            nowLocal,
            s.Utc,
            s.Revision,
            s.InventoryRequestId,
            Rows.Count,
            s.InventoryFree,
            s.InventoryCapacity,
            s.Character?.Name,
            ctx.SessionSinceUtc,
            ctx.WorkerPid);
    }

    /// True when table data is from the current session start, Worker process
    /// and character. Time and pid are only compared when both sides have them.
    private static bool SameSession(BagTable t, BagContext ctx)
    {
        // Table data older than the current session start belongs to an earlier session even when
        // the pid is unknown.
        if (ctx.SessionSinceUtc is { } sinceUtc && t.DataUtc < sinceUtc) return false;
        if (t.WorkerPid is { } tableWorkerPid && ctx.WorkerPid is { } workerPid && tableWorkerPid != workerPid) return false;
        return OtherCharacter(t, ctx) is null;
    }

    /// The table's character name when the current character is a different
    /// named one; otherwise null.
    private static string? OtherCharacter(BagTable t, BagContext ctx)
    {
        var a = t.Character;
        // An empty or missing name on either side never counts as a different character.
        if (a is { Length: > 0 } && ctx.Latest?.Character?.Name is { Length: > 0 } b
            && !string.Equals(a, b, StringComparison.Ordinal))
        {
            return a;
        }
        return null;
    }

    /// The table being looked at is current: live data belonging to this
    /// session, and data of the current character.
    /// False when there is no table.
    public bool IsCurrent(BagContext ctx) => _table is { } t && Live(ctx) && SameSession(t, ctx);

    /// Refresh button state. No live data means nothing to pull.
    public bool CanRefresh(BagContext ctx) => !Closed && !IsPending && Live(ctx);

    /// Live data is there but the table is from another session or character.
    /// True when there is no live data; false when there is no table.
    public bool IsStale(BagContext ctx) => !Live(ctx) || _table is { } t && !SameSession(t, ctx);

    /// Why there is no usable live data.
    private static string Problem(BagContext ctx)
    {
        if (!ctx.InGame)
        {
            var connection = ctx.Connection;
            // A connection text equal to the in-game wording would contradict InGame being false,
            // so the generic reason is used instead.
            return connection is { Length: > 0 } && connection != SessionStateText.ToTurkish(SessionState.InGame)
                ? connection
                : "Oturum oyunda değil";
        }
        // Only the no-connection prefix is reported; any rest of the warning text is dropped.
        if (ctx.Latest is { } latest &&
            latest.Warnings.Any(w => w.StartsWith(NoConnectionWarningPrefix, StringComparison.Ordinal)))
            return NoConnectionWarningPrefix;
        return "Worker'da canlı oyun verisi yok";
    }

    private static string Clock(DateTime utc, string format = "HH:mm:ss") =>
        utc.ToLocalTime().ToString(format, Tr);

    /// Which table the bag shows, which character it is from, and — when it is
    /// not live, not from the current character, or not from the current session —
    /// says so with the age of the table's data. A pending refresh is prefixed.
    public string StatusText(BagContext ctx)
    {
        var status = StatusCore(ctx);
        // The pending prefix is added to every status variant, including the empty-table ones.
        return IsPending ? "Yenileniyor… · " + status : status;

        string StatusCore(BagContext ctx)
        {
            // With no table but live data, the initial build has not happened yet, so the user is
            // pointed at Refresh.
            if (_table is not { } t) return Live(ctx)
                ? "Tablo henüz kurulmadı: Yenile'ye basın."
                : $"Canlı envanter verisi yok — {Problem(ctx)}.";

            var asOf = Clock(t.DataUtc);
            if (!Live(ctx)) return $"{Problem(ctx)} — tablo {asOf} verisi, güncel değil · {SummaryText}";
            // The character check comes before SameSession, because SameSession also fails for
            // another character and would otherwise show the less specific previous-session text.
            if (OtherCharacter(t, ctx) is { } foreignCharacter)
                return $"Başka karakterin verisi ({foreignCharacter}) — tablo {asOf}; Yenile'ye basın · {SummaryText}";
            if (!SameSession(t, ctx))
                return "Önceki oturumun verisi — tablo " + asOf + "; Yenile'ye basın · " + SummaryText;
            return "Son yenileme: " + asOf + " · Worker verisi · " + SummaryText;
        }
    }

    /// Where the rows come from and when, plus the current freshness.
    public string StatusTooltip(BagContext ctx)
    {
        var parts = new List<string>
        {
            "Tablo (ve üstteki kuşanılmış ekipman önizlemesi) yalnız ilk gösterimde ve Yenile ile kurulur; her anlık görüntüde değişmez."
        };
        if (_table is { } t)
        {
            parts.Add(
                $"Kaynak: Worker anlık görüntüsü {Clock(t.DataUtc, "HH:mm:ss.fff")} (Worker saati), revizyon {t.Revision}" +
                (t.RequestId is { } id ? ", Yenile komutu " + id.ToString().Substring(0, 8) + "."
                    : ", ilk gösterim."));
            parts.Add(Alrorex.Shared.Game.ActionTraceText.Join(
                "Manager'da kuruldu " + t.BuiltLocal.ToString("HH:mm:ss", Tr),
                t.Character is { Length: > 0 } ? "karakter " + t.Character : null,
                t.SessionSinceUtc is { } sinceUtc ? "oturum başlangıcı " + Clock(sinceUtc) : null,
                t.WorkerPid is { } workerPid ? $"Worker PID {workerPid}" : null));
            if (!IsCurrent(ctx))
            {
                var kind = !Live(ctx)
                    ? Problem(ctx)
                    : OtherCharacter(t, ctx) is { } foreign
                        ? $"tablo başka karakterin ({foreign})"
                        : $"tablo önceki oturumun (şimdiki oturum başlangıcı {(ctx.SessionSinceUtc is { } since ? Clock(since) : "bilinmiyor")})";
                parts.Add("Güncel değil: " + kind +
                    ". Eşya işleminde Worker yerdeki güncel eşyayı yeniden denetler; uymazsa hiçbir şey göndermez.");
            }
        }
        parts.Add($"Bağlantı: {(ctx.Connection is { Length: > 0 } connection ? connection : "bilinmiyor")}.");
        return string.Join(Environment.NewLine, parts);
    }

    /// Hover text for the Refresh button, naming the actual live source.
    public string RefreshTooltip(BagContext ctx)
    {
        if (Closed) return "Pencere kapandı.";
        if (IsPending) return $"Yenileme sürüyor; Worker yanıtı bekleniyor (en çok {Timeout.TotalSeconds:0} sn). İkinci istek gönderilmez.";
        if (!ctx.InGame) return $"Oturum oyunda değil ({Problem(ctx)}): yenilenecek canlı veri yok.";
        if (!IsLive(ctx.Latest)) return "Worker'da canlı oyun verisi yok (oturum dünyada değil).";
        return "Çanta tablosunu ve üstteki kuşanılmış ekipman önizlemesini Worker'daki güncel veriyle (aynı görüntüden) bir kez yeniden kurar; oyuna paket gönderilmez. Tablo ve önizleme kendiliğinden güncellenmez.";
    }

    /// The newest action with this command id whose correlation says it was
    /// never sent, or null.
    public static ActionView? FindNotSent(IReadOnlyList<ActionView> actions, Guid commandId)
    {
        // The list is scanned from the end so that the last matching entry is returned.
        for (var i = actions.Count - 1; i >= 0; i--)
            if (actions[i].CommandId == commandId &&
                actions[i].Correlation == ActionCorrelation.NotSent)
                return actions[i];
        return null;
    }
}
