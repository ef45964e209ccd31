/*
 * Keeps the world's single current trade session. It records state changes in a bounded event log,
 * builds copied views for readers and applies the outcome of trade commands sent to the server.
 * Public and internal entry points take the _gate lock; the helpers they call, including those
 * ending in "Locked", expect the caller to already hold it. Offer changes draw a fresh number from
 * _tradeRevisionSeq, so a lock or approval reply can be checked against the offer it was sent for.
 * Entry points bump _revision after changing state.
 */
using Alrorex.Protocol;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    /// <summary>
    /// Teklifi geçersiz sayar: yeni bir sürüm numarası verir, iki tarafın kilit ve onaylarını sıfırlar.
    /// Dönüş değeri: sıfırlanan bir kilit ya da onay olup olmadığı.
    /// </summary>
    private bool InvalidateOffer(TradeSession t)
    {
        // Computed before the reset below, so the result reflects what was set before
        // invalidation.
        var changed = t.MyLocked || t.TheirLocked || t.MyApproved || t.TheirApproved;
        // Shares one counter across all sessions. A Lock or Approve reply whose ctx.Revision
        // predates this number is rejected in ApplyTradeResult.
        t.Revision = ++_tradeRevisionSeq;
        t.MyLocked = t.TheirLocked = t.MyApproved = t.TheirApproved = false;
        return changed;
    }

    /// <summary>
    /// Bitiş durumu + bitiş zamanı + geçmiş satırı.
    /// Çağıran kilitlidir — içeride ikinci bir kilit almayız.
    /// </summary>
    private void FinishTrade(TradeSession t, TradeState state, string text)
    {
        // Once Final is set, StateOf returns it instead of deriving a state from the window and
        // lock flags.
        t.Final = state; t.EndedUtc = DateTime.UtcNow; TradeEvent(t, text);
    }

    private static void TradeEvent(TradeSession t, string text)
    {
        t.LastEvent = text;
        // Log lines use local time, while StartedUtc and EndedUtc are UTC. Oldest entries are
        // dropped once the count exceeds MaxTradeEvents.
        t.Events.Add($"{DateTime.Now:HH:mm:ss} {text}");
        while (t.Events.Count > MaxTradeEvents) t.Events.RemoveAt(0);
    }

    private string TradePartnerName(uint uid, string? fallback = null)
    {
        // A known entity with a non-empty name wins over the stored name. With neither, the uid is
        // shown as eight hex digits, e.g. 0x1A2B gives "#00001A2B".
        if (_entities.TryGetValue(uid, out var e) && e.Name.Length > 0) return e.Name;
        return fallback ?? $"#{uid:X8}";
    }

    /// <summary>
    /// Checks run in order: a final state, then an unopened window, then the locks. For example, an
    /// open window with only MyLocked set gives OneLocked.
    /// </summary>
    private static TradeState StateOf(TradeSession t) => t.Final ?? (!t.WindowOpen
        ? TradeState.RequestSent
        : t.MyLocked && t.TheirLocked
            ? TradeState.BothLocked
            : t.MyLocked || t.TheirLocked
                ? TradeState.OneLocked
                : TradeState.WindowOpen);

    /// <summary>
    /// Unrecognised values fall back to the same text as None.
    /// </summary>
    public static string TradeStateName(TradeState state) => state switch
    {
        TradeState.None => "yok",
        TradeState.RequestSent => "istek gönderildi",
        TradeState.WindowOpen => "açık",
        TradeState.OneLocked => "bir taraf kilitli",
        TradeState.BothLocked => "iki taraf kilitli",
        TradeState.Completed => "tamamlandı",
        TradeState.Cancelled => "iptal",
        TradeState.Failed => "başarısız",
        _ => "yok",
    };

    private string TradeStateTextLocked() =>
        _trade is { } t ? $"{TradeStateName(StateOf(t))} · {t.PartnerName} · sürüm {t.Revision}" : "takas yok";

    /// <summary>
    /// Public wrapper; TradeStateTextLocked itself assumes _gate is held.
    /// </summary>
    internal string TradeStateText() { lock (_gate) return TradeStateTextLocked(); }

    private string TradeEvidenceText()
    {
        // The format set is read once, so the notice check and the reference comparison below see
        // the same object.
        var actual = TradeFormats;
        var fallback = "Pencere, eşya listesi, tamamlandı ve iptal: OasisBot biçimi (ALROREX'da doğrulanmadı). "
            + "Karşı tarafın altın/kilit/son onay bildirimi: "
            + (actual.Notices.Count == 0 ? "kaynak yok (bilinmiyor)." : $"biçim takımından ({actual.Name}).");
        // The production set adds no name suffix; any other set is named so readers know which one
        // is active.
        return ReferenceEquals(actual, TradeWireFormats.Production)
            ? fallback
            : fallback + $" Biçim takımı: {actual.Name}.";
    }

    private TradeView? TradeViewLocked()
    {
        if (_trade is not { } t) return null;
        // The item, gold and event lists are copied with ToList, so the view does not change when
        // the session is updated later.
        return new TradeView(StateOf(t), t.PartnerUid, TradePartnerName(t.PartnerUid, t.PartnerName), t.StartedUtc,
            t.Revision)
        {
            MyItems = t.Mine.ToList(), TheirItems = t.Theirs.ToList(), MyGold = t.MyGold, TheirGold = t.TheirGold,
            MyLocked = t.MyLocked, TheirLocked = t.TheirLocked, MyApproved = t.MyApproved, TheirApproved = t.TheirApproved,
            LastEvent = t.LastEvent, EndedUtc = t.EndedUtc, MyGoldKnown = t.MyGoldKnown, TheirGoldKnown = t.TheirGoldKnown,
            TheirLockKnown = TradeFormats.Reads(TradeNoticeKind.PartnerLocked),
            MyOfferProblem = t.MyProblem, TheirOfferProblem = t.TheirProblem,
            Events = t.Events.ToList(), Evidence = TradeEvidenceText(),
        };
    }

    private IReadOnlyList<TradeRequestView> TradeRequestsLocked()
    {
        // Reading prunes requests older than TradeRequestHorizon, which mutates the list; this is
        // why callers must hold the lock.
        var cutoff = DateTime.UtcNow - TradeRequestHorizon;
        _tradeRequests.RemoveAll(r => r.Utc < cutoff);
        return _tradeRequests.ToList();
    }

    internal (TradeView? View, IReadOnlyList<TradeRequestView> Requests) TradeForTests()
    { lock (_gate) { return (TradeViewLocked(), TradeRequestsLocked()); } }

    internal (bool Handled, int Position) TradePacketProbeForTests(Packet p)
    {
        // Rewinds before handling so the same packet can be probed repeatedly. The returned
        // Position shows how far the handler read.
        lock (_gate) { p.Seek(0); return (OnTradePacket(p, (_, _, _, _) => { }), p.Position); }
    }

    internal (bool Handled, int Position) TradeOperationProbeForTests(Packet p)
    {
        lock (_gate)
        {
            // Consumes the first byte and the operation byte, leaving the packet where
            // OnTradeOperation expects to start.
            p.Seek(0); p.ReadByte(); var operation = p.ReadByte();
            return (OnTradeOperation(operation, p, (_, _, _, _) => { }), p.Position);
        }
    }

    /// <summary>
    /// Açık bir takas oturumu varken bağlantı koparsa, sonucu artık sunucudan öğrenilemeyeceği için
    /// oturum <see cref="TradeState.Failed"/> ile bitirilir.
    /// </summary>
    public void MarkTradeConnectionLost(string reason)
    {
        lock (_gate)
        {
            // Does nothing when there is no session or it has already finished, so a recorded
            // final state is never overwritten.
            if (_trade is not { } t || !t.Active) return;
            FinishTrade(t, TradeState.Failed,
                $"Bağlantı koptu ({reason}): takas sonucu sunucudan alınamadı, tamamlanmadı sayılır.");
            _revision++;
        }
    }

    internal void BeginTradeRequest(uint uid, string name)
    {
        lock (_gate)
        {
            // A previous session still active is closed as Failed before it is replaced.
            if (_trade is { Active: true } prev) FinishTrade(prev, TradeState.Failed, "Yeni takas isteğiyle kapandı sayıldı.");
            // The fresh revision from the shared counter never equals any earlier session's
            // revision.
            var trade = new TradeSession
            {
                PartnerUid = uid, PartnerName = name, StartedUtc = DateTime.UtcNow,
                Revision = ++_tradeRevisionSeq,
            };
            _trade = trade;
            TradeEvent(trade, "Takas isteği gönderiliyor: " + name + ".");
            _revision++;
        }
    }

    /// <summary>
    /// Aktif bir takas oturumunu iptal istenmiş olarak işaretler.
    /// </summary>
    internal void NoteTradeCancelRequested()
    {
        lock (_gate)
        {
            if (_trade is { Active: true } t) t.CancelRequested = true;
            // _revision is bumped even when no active session was marked.
            _revision++;
        }
    }

    /// <summary>
    /// Bir takas komutunun sonucunu aktif oturuma uygular ve gösterilecek durum metnini döndürür.
    /// </summary>
    internal string ApplyTradeResult(TradeCommandKind kind, TradeRequestContext ctx, TradeResultKind result,
        int? code)
    {
        lock (_gate)
        {
            // Null when there is no session or it has already finished.
            var active = _trade is { Active: true } current ? current : null;
            // Closed is handled before the command kind and fails the session with the same
            // wording as MarkTradeConnectionLost.
            if (result == TradeResultKind.Closed)
            {
                var closedText = "Oyun oturumu kapandı: takas sonucu alınamadı.";
                if (active is { } closed) FinishTrade(closed, TradeState.Failed,
                    "Bağlantı koptu (oyun oturumu kapandı): takas sonucu sunucudan alınamadı, tamamlanmadı sayılır.");
                _revision++; return closedText;
            }
            var ok = result == TradeResultKind.Accepted;
            var label = GameActions.TradeLabel(kind);
            string text;
            switch (kind)
            {
                case TradeCommandKind.Request:
                {
                    // Only a session with the same partner whose window has not opened yet can be
                    // failed by this request's outcome.
                    var window = active is { WindowOpen: false } && active.PartnerUid == ctx.PartnerUid ? active : null;
                    // These results leave the session running; the text only reports whether the
                    // window notice has arrived.
                    if (result is TradeResultKind.SentNoReply or TradeResultKind.Unmatched or TradeResultKind.Accepted)
                    {
                        text = active is { WindowOpen: true } ? "Takas penceresi açık." : "Pencere bildirimi bekleniyor.";
                        break;
                    }
                    text = result == TradeResultKind.NotSent
                        ? "İstek gönderilemedi (oyun oturumu kapalı)."
                        : result == TradeResultKind.Rejected
                            ? $"Sunucu takas isteğini reddetti{(code is { } c ? $" (kod 0x{c:X})" : string.Empty)}."
                            : "Takas isteğine yanıt alınamadı (süre doldu; karşı taraf yanıtlamamış olabilir).";
                    // Rejection, no send or a timeout ends a session still waiting for its window;
                    // an already open window is left alone.
                    if (window is not null) FinishTrade(window, TradeState.Failed, text);
                }
                    break;
                case TradeCommandKind.AcceptRequest:
                    text = ok ? "Takas penceresi açıldı." : "Kabul sonucu alınamadı; istek listede kalır.";
                    break;
                case TradeCommandKind.DeclineRequest:
                    if (result == TradeResultKind.NotSent) { text = "Ret gönderilemedi."; break; }
                    // Every request from that uid is removed for any result except NotSent,
                    // including rejections and missing replies.
                    _tradeRequests.RemoveAll(r => r.PlayerUid == ctx.PartnerUid);
                    text = "İstek listeden kaldırıldı (ret gönderildi).";
                    break;
                case TradeCommandKind.Cancel:
                    if (ok)
                    {
                        // Reads _trade rather than active because a session already finished as
                        // Cancelled is no longer active.
                        text = _trade?.Final == TradeState.Cancelled ? "Takas iptal edildi." : "İptal yanıtı geldi; iptal bildirimi bekleniyor.";
                        break;
                    }
                    text = "İptal isteğine sunucu sonucu alınamadı ya da reddedildi; takas durumu sunucudan bekleniyor.";
                    if (active is null) break;
                    // Clears the cancel flag so the session goes back to waiting for the server's
                    // state.
                    active.CancelRequested = false;
                    TradeEvent(active, text);
                    break;
                case TradeCommandKind.SetGold:
                    // Gold is recorded only when accepted, the window is open, our side is
                    // unlocked and the request carried an amount. Otherwise the generic text
                    // applies.
                    if (ok && active is { WindowOpen: true, MyLocked: false } && ctx.Gold is { } gold)
                    {
                        active.MyGold = gold;
                        active.MyGoldKnown = true;
                        text = $"Altın teklifimiz sunucuca kabul edildi: {gold:N0} (tutar istekten; yanıt içeriği okunmaz).";
                        TradeEvent(active, text);
                        break;
                    }
                    goto default;
                case TradeCommandKind.Lock:
                    if (ok && active is { WindowOpen: true })
                    {
                        // If the offer was invalidated between send and reply, for example
                        // ctx.Revision 5 and active.Revision 6, the lock is not set.
                        if (active.Revision == ctx.Revision)
                            { active.MyLocked = true; text = $"Teklifimiz kilitlendi (sunucu kabul etti; sürüm {active.Revision})."; }
                        else text = $"Kilit yanıtı geldi ama teklif bu arada değişti (sürüm {ctx.Revision} → {active.Revision}): kilit geçersiz sayıldı.";
                        TradeEvent(active, text);
                        break;
                    }
                    goto default;
                case TradeCommandKind.Approve:
                    if (ok && active is { WindowOpen: true })
                    {
                        // Approval also requires both sides to still be locked at the same
                        // revision.
                        if (active.Revision == ctx.Revision && active.MyLocked && active.TheirLocked)
                            { active.MyApproved = true; text = "Son onayımız sunucuca kabul edildi; takasın tamamlanması için sunucu bildirimi (0x3087) bekleniyor."; }
                        else text = $"Son onay yanıtı geldi ama teklif/kilit bu arada değişti (sürüm {ctx.Revision} → {active.Revision}): onay geçersiz sayıldı.";
                        TradeEvent(active, text);
                        break;
                    }
                    goto default;
                default:
                    // Used for other kinds and for failed SetGold/Lock/Approve results. Only
                    // failures are written to the event log.
                    text = result switch
                    {
                        TradeResultKind.Accepted => "Sunucu kabul etti; teklif listesi sunucunun 0x308C güncellemesiyle değişir.",
                        TradeResultKind.Rejected => $"Sunucu reddetti{(code is { } c ? $" (kod 0x{c:X})" : string.Empty)}.",
                        TradeResultKind.Unmatched => "Yanıt bu isteğe tekil bağlanamadı.",
                        TradeResultKind.NotSent => "Gönderilemedi (oyun oturumu kapalı).",
                        TradeResultKind.SentNoReply => "Gönderildi; ayrı yanıt yok.",
                        _ => "Yanıt alınamadı.",
                    };
                    if (active is not null && !ok)
                        TradeEvent(active, label + ": " + text);
                    break;
            }
            // Bumped for every non-closed result, even when no session changed.
            _revision++;
            return text;
        }
    }
}
