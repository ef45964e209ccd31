/*
 * Turns each Worker snapshot's trade into the text, flags, banners and tips that the trade tab
 * binds to, and keeps the tab's selections stable across list refreshes. ObserveTrade runs per
 * snapshot: it settles which trade to show, turning a live trade whose observation vanished into a
 * failed copy. It then logs new requests and state changes and matches pending gestures to the
 * Worker's action log by command id. UpdateTradeChangeBanner stores offer changes as banners, and
 * RaiseTradeDetail re-raises every dependent binding together. The selection properties store keys
 * such as uid or slot rather than row objects, look the row up on read, and ignore reads and
 * writes while _tradeSyncing is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using WpfClipboard = System.Windows.Clipboard;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfTextDataFormat = System.Windows.TextDataFormat;
using WpfTabControl = System.Windows.Controls.TabControl;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Compares the trade currently shown (_tradeShown) with the incoming one and files the diff
    /// under the side that changed. A diff with both Theirs and Mine set fills both fields. When
    /// Diff returns null, both stored changes are kept, so an earlier unacknowledged change stays
    /// on screen.
    /// </summary>
    private void UpdateTradeChangeBanner(TradeView trade)
    {
        // A different trade, or one that is no longer active: stale banners go.
        if (trade == null || !TradeOfferLogic.SameTrade(_tradeShown, trade) || !IsActiveTrade(trade.State))
        {
            _tradeTheirChange = null;
            _tradeMyChange = null;
            return;
        }
        var diff = TradeOfferLogic.Diff(_tradeShown, trade);
        if (diff == null)
            return;
        // An unattributed change is warned like the other side's.
        if (diff.Theirs || diff.Unattributed)
            _tradeTheirChange = diff;
        if (diff.Mine)
            _tradeMyChange = diff;
    }

    // Every trade-tab binding must move in one shot so the Kabul Et / Onayla tips
    // stay on the Worker-side versions the button will actually send.
    private void RaiseTradeDetail()
    {
        // Remember the picked partner so a later refresh that drops it can name it.
        var picked = SelectedTradePlayer;
        // Only a non-null pick overwrites _tradePicked, so a refresh that nulls
        // SelectedTradePlayer leaves the earlier uid and name for TradePickedGone to report.
        if (picked != null)
            _tradePicked = (picked.UniqueId, picked.Name);
        // A new trade-tab property that depends on trade, selection or world state must be added
        // to this list, or its binding keeps showing the old value.
        foreach (var name in new[]
        {
            nameof(SelectedTradePlayer), nameof(TradePlayerPick), nameof(SelectedTradeRequest),
            nameof(SelectedTradeMyItem), nameof(SelectedTradeBagChoice), nameof(TradePlayersInfo),
            nameof(TradePlayersRefreshedText), nameof(TradeHeaderText), nameof(TradePlayerNote),
            nameof(TradeRequestsVisible), nameof(TradeRequestsInfo), nameof(TradeTargetRequestText),
            nameof(TradeStatusText), nameof(TradeLastEventText), nameof(TradeEventsTip),
            nameof(TradeFlagsText), nameof(TradeChangeBanner), nameof(TradeChangeVisible),
            nameof(TradeMyChangeBanner), nameof(TradeMyChangeVisible),
            nameof(TradeMyFlags), nameof(TradeTheirFlags), nameof(TradeMyTip), nameof(TradeTheirTip),
            nameof(TradeMyProblem), nameof(TradeTheirProblem),
            nameof(TradeMyGoldText), nameof(TradeTheirGoldText), nameof(TradeAvailableGoldText),
            nameof(TradeBagInfo), nameof(TradeBagEmptyText), nameof(TradeMyEmptyText), nameof(TradeTheirEmptyText),
            nameof(TradeResultText), nameof(TradeGateShort),
            nameof(TradeGoldValid), nameof(TradeGoldEditable), nameof(TradeGoldInputTip),
            nameof(CanTradeRequest), nameof(TradeRequestTip),
            nameof(CanTradeAccept), nameof(TradeAcceptTip),
            nameof(CanTradeDecline), nameof(TradeDeclineTip),
            nameof(CanTradeDeclineAll), nameof(TradeDeclineAllTip),
            nameof(CanTradeCancel), nameof(TradeCancelTip),
            nameof(CanTradeAdd), nameof(TradeAddTip),
            nameof(CanTradeRemove), nameof(TradeRemoveTip),
            nameof(CanTradeGold), nameof(TradeGoldTip),
            nameof(CanTradeConfirm), nameof(TradeConfirmTip),
            nameof(CanTradeApprove), nameof(TradeApproveTip),
        })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Order matters here. The shown trade is settled first; logging then compares it with
    /// _tradeLogged; _tradeObserved and _tradeLogged are updated; stale request keys are pruned;
    /// and pending gestures are resolved last. Example: a trade in OneLocked followed by a snapshot
    /// with no trade yields a Failed copy that is logged once as a warning.
    /// </summary>
    private void ObserveTrade(WorldSnapshot value)
    {
        // Hold the last observed trade so its ending stays visible.
        TradeView observed = value.Trade;
        // A present trade clears the lost marker, so a real observation always replaces the
        // synthetic failed copy.
        if (observed != null)
        {
            _tradeLast = observed;
            _tradeLost = null;
        }
        else if (_tradeLast is { } was && IsActiveTrade(was.State))
        {
            // The observation was lost while the trade was still live — never drop it silently.
            // The result was never confirmed, so it is marked failed.
            var reason = value.Character == null
                ? "Bağlantı koptu: takas sonucu sunucudan alınamadı (tamamlandı sayılmaz)."
                : "Oyun oturumu yenilendi: önceki takasın sonucu sunucudan alınamadı (tamamlandı sayılmaz).";
            // The record copy keeps partner, offers and StartedUtc, so ShouldLogTrade sees the
            // same trade moving into Failed and logs it. The event line carries local time like
            // the other entries.
            _tradeLost = was with
            {
                State = TradeState.Failed,
                LastEvent = reason,
                EndedUtc = DateTime.UtcNow,
                Events = [.. was.Events.Append($"{DateTime.Now:HH:mm:ss} {reason}")],
            };
            // Storing the failed copy as the last trade makes it inactive, so later empty
            // snapshots do not build another copy. _tradeLost stays set, so the failed trade keeps
            // showing until a trade is observed again.
            _tradeLast = _tradeLost;
        }
        var shown = _tradeLost ?? observed;
        // The first observation only seeds the dedup sets (no log flood on a manager
        // restart mid-trade); later new requests and state changes are logged here.
        if (_tradeObserved)
        {
            // Requests are keyed by (PlayerUid, Utc); HashSet.Add returns false for a key already
            // present, so each request is logged once.
            foreach (var request in value.TradeRequests)
                if (_tradeRequestsSeen.Add((request.PlayerUid, request.Utc)))
                    _main.AddManagerLog(LogLevel.Info, Row.ProfileName,
                        $"Takas isteği geldi: {request.PlayerName} — yanıt gönderilmez (takas isteği biçimleri ALROREX'da doğrulanmadı).");
            // Failed endings are logged as warnings; every other logged state is logged as info.
            if (shown != null && ShouldLogTrade(_tradeLogged, shown))
                _main.AddManagerLog(shown.State == TradeState.Failed ? LogLevel.Warning : LogLevel.Info,
                    Row.ProfileName,
                    $"Takas ({shown.PartnerName}): {TradeStateText(shown.State)} — {shown.LastEvent}");
        }
        else
            foreach (var request in value.TradeRequests)
                _tradeRequestsSeen.Add((request.PlayerUid, request.Utc));
        // This also runs on the first snapshot, so a restart in the middle of a trade records the
        // current state as already logged.
        _tradeObserved = true;
        if (shown != null)
            _tradeLogged = (shown.StartedUtc, shown.State);
        // Drop request keys that left the Worker's list, so a recurring
        // sender is a fresh request to the log again.
        if (_tradeRequestsSeen.Count > AttackLogShown)
            _tradeRequestsSeen.RemoveWhere(k => !value.TradeRequests.Any(r =>
                r.PlayerUid == k.PlayerUid && r.Utc == k.Utc));
        // Resolve pending gestures through their action id in the Worker's action log;
        // give up after 60 s.
        if (_tradePending.Count > 0)
        {
            var resolved = new List<string>();
            // Iterates over a copy so entries can be removed from _tradePending inside the loop.
            foreach (var pending in _tradePending.ToList())
            {
                // LastOrDefault takes the newest action-log row carrying this gesture's command
                // id.
                var row = value.RecentActions.LastOrDefault(a => a.CommandId == pending.CommandId);
                if (row != null)
                {
                    resolved.Add($"{pending.Gesture}: {ActionTraceText.Correlation(row.Correlation)} — {row.Result} (eylem kaydı #{row.Id})");
                    _tradePending.Remove(pending);
                }
                else if (DateTime.UtcNow - pending.Utc > TimeSpan.FromSeconds(60))
                {
                    // The 60 s are measured from pending.Utc; once given up, a row that arrives
                    // later is no longer matched to the gesture.
                    resolved.Add($"{pending.Gesture}: 60 sn içinde Worker eylem kaydında sonuç yok (gitmemiş de olabilir, sunucu almış da).");
                    _tradePending.Remove(pending);
                }
            }
            // _tradeResult is replaced only when at least one gesture resolved. Two gestures
            // resolving in the same snapshot appear together, joined by " · ".
            if (resolved.Count > 0)
                _tradeResult = string.Join(" · ", resolved);
        }
    }

    // On the same trade start only a change into an ending is logged; a new trade
    // logs its ending or an open/locked state. Revision bumps are never logged.
    internal static bool ShouldLogTrade(
        (DateTime Started, TradeState State)? logged, TradeView shown)
    {
        var ended = shown.State is TradeState.Completed or TradeState.Cancelled or TradeState.Failed;
        // Example: logged (t0, WindowOpen) and shown (t0, OneLocked) gives false; shown (t0,
        // Completed) gives true; a repeat of (t0, Completed) gives false. With nothing logged or a
        // different start, RequestSent gives false and WindowOpen gives true.
        if (logged is { } l && l.Started == shown.StartedUtc)
            return ended && l.State != shown.State;
        return ended || shown.State is TradeState.WindowOpen or TradeState.OneLocked or TradeState.BothLocked;
    }

    // Typed get/set — a ComboBox must not be data-bound to SelectedTradePlayer: ItemsSource
    // (the live player list) sets it to null whenever the list refresh drops the player,
    // which would wipe the selection the trade targets use.
    public TradePlayerRow TradePlayerPick
    {
        // Returning null and ignoring writes while syncing is what swallows the null that
        // ItemsSource pushes during a list rebuild.
        get => _tradeSyncing ? null : SelectedTradePlayer;
        set { if (!_tradeSyncing) SelectedTradePlayer = value; }
    }

    /// <summary>
    /// Stores the sender uid rather than the row, and the getter finds the matching row in the
    /// current TradeRequestRows, so rebuilt row objects stay selected. If the uid has left the
    /// list, the getter returns null but the key is kept.
    /// </summary>
    public TradeRequestRow SelectedTradeRequest
    {
        get
        {
            if (_tradeSyncing || _tradeSelectedRequestUid is not { } uid)
                return null;
            return TradeRequestRows.FirstOrDefault(r => r.PlayerUid == uid);
        }
        set
        {
            // Equal keys return early, including null to null, so re-setting the same row does not
            // raise the whole detail set again.
            if (_tradeSyncing || value?.PlayerUid == _tradeSelectedRequestUid)
                return;
            _tradeSelectedRequestUid = value?.PlayerUid;
            // Picking a request selects its sender as the trade partner.
            if (value != null)
            {
                // If the sender is not in TradePlayers, the partner selection is left unchanged.
                var p = TradePlayers.FirstOrDefault(r => r.UniqueId == value.PlayerUid);
                if (p != null)
                    SelectedTradePlayer = p;
            }
            RaiseTradeDetail();
        }
    }

    /// <summary>
    /// Keyed by TradeSlot in the same way as the request selection, so a rebuilt TradeMyItems list
    /// keeps the pick while that slot is still offered.
    /// </summary>
    public TradeItemRow SelectedTradeMyItem
    {
        get
        {
            if (_tradeSyncing || _tradeSelectedMySlot is not { } s)
                return null;
            return TradeMyItems.FirstOrDefault(r => r.TradeSlot == s);
        }
        set
        {
            if (_tradeSyncing || value?.TradeSlot == _tradeSelectedMySlot)
                return;
            _tradeSelectedMySlot = value?.TradeSlot;
            RaiseTradeDetail();
        }
    }

    /// <summary>
    /// Keyed by bag Slot; if the search filter hides the slot, the getter returns null but the key
    /// remains and reselects when the slot reappears.
    /// </summary>
    public TradeBagChoice SelectedTradeBagChoice
    {
        get
        {
            if (_tradeSyncing || _tradeSelectedBagSlot is not { } s)
                return null;
            return TradeBagChoices.FirstOrDefault(r => r.Slot == s);
        }
        set
        {
            if (_tradeSyncing || value?.Slot == _tradeSelectedBagSlot)
                return;
            _tradeSelectedBagSlot = value?.Slot;
            RaiseTradeDetail();
        }
    }

    public string TradeBagSearch
    {
        get => _tradeBagSearch;
        set
        {
            // Null is normalised to empty, so clearing the box from null to "" does not count as a
            // change.
            if ((value ?? string.Empty) == _tradeBagSearch)
                return;
            _tradeBagSearch = value ?? string.Empty;
            OnPropertyChanged(nameof(TradeBagSearch));
            // When the trade tab is not on screen, the new search text is only stored.
            if (TradeTabOnScreen)
                SyncTradeBag();
        }
    }

    public string TradeGoldInput
    {
        get => _tradeGoldInput;
        set
        {
            if (_tradeGoldInput == value)
                return;
            _tradeGoldInput = value;
            // Only the bindings that read the gold box are raised, not the full RaiseTradeDetail
            // set.
            OnPropertyChanged(nameof(TradeGoldInput));
            OnPropertyChanged(nameof(TradeGoldValid));
            OnPropertyChanged(nameof(CanTradeGold));
            OnPropertyChanged(nameof(TradeGoldTip));
        }
    }

    // One parse everywhere the box is read, delegated to the shared TradeOfferLogic.
    internal static ulong? ParseTradeGold(string text) => TradeOfferLogic.ParseGold(text);

    // The picked partner is named if it is gone — never silently
    // repoint the gesture at whoever the list's top slot now holds.
    private string TradePickedGone() =>
        SelectedTradePlayer == null &&
        _tradePicked is { } picked &&
        TradePlayers.All(r => r.UniqueId != picked.Uid)
            ? picked.Name
            : null;

    // Only a player present in the live entity list is a trade target.
    private bool TradePlayerVisible(TradePlayerRow p) =>
        World is { } w && w.Entities.Any(e => e.UniqueId == p.UniqueId && e.Kind == "Player");

    /// <summary>
    /// Three cases in order: a selected partner, with a note when its Mark is non-empty; a
    /// previously picked partner that left the list, named so the user re-picks; otherwise a prompt
    /// to choose. The last two append TradePlayersInfo.
    /// </summary>
    public string TradeHeaderText
    {
        get
        {
            var p = SelectedTradePlayer;
            if (p != null)
                return $"{p.Name} · {p.GuildText} · Sv {p.LevelText}{(p.Mark.Length > 0 ? " · bu oyuncudan bekleyen takas isteği var" : string.Empty)}";
            if (TradePickedGone() is { } gone)
                return $"Seçili oyuncu ({gone}) listede yok: yeniden oyuncu seçin. {TradePlayersInfo}";
            return $"Takas için üstten bir oyuncu seçin (açılır liste: Nick | Guild; ✉ = bu oyuncudan bekleyen takas isteği). {TradePlayersInfo}";
        }
    }

    /// <summary>
    /// Empty when there is no live character, so a lost connection is not reported as the partner
    /// leaving view.
    /// </summary>
    public string TradePlayerNote =>
        SelectedTradePlayer is { } p && World?.Character != null && !TradePlayerVisible(p)
            ? $"Seçili oyuncu ({p.Name}) artık görüş alanında değil: takas isteği gönderilmez. Yenile ile listeyi güncelleyin."
            : string.Empty;

    public bool TradeRequestsVisible => Settings.Trade.ShowRequests;

    /// <summary>
    /// Counts every incoming request, not just those from the selected partner; with no World it
    /// reads as zero.
    /// </summary>
    public string TradeRequestsInfo
    {
        get
        {
            var n = World?.TradeRequests.Count ?? 0;
            return n > 0
                ? $"Gelen takas istekleri: {n}"
                : "Gelen takas isteği yok.";
        }
    }

    public static string TradeRequestsTip =>
        "Gelen istekler sunucunun 0x3080 [tür 1] bildiriminden (G13 varsayımı; ALROREX kayıtlarında örnek yok). " +
        "Yanıt yalnız sizin komutunuzla gider; bu sürümde gönderilmez (kabul/ret biçimi ALROREX'da doğrulanmadı). " +
        "Sunucudaki geçerlilik süresi bilinmiyor; liste 5 dk sonra temizlenir.";

    /// <summary>
    /// A picked request wins only when requests are shown and that uid still has one. Otherwise the
    /// selected partner's newest request is used, or null if neither applies. Example: the picked
    /// request expired while its sender is still the partner, so the partner lookup finds any newer
    /// request from that sender.
    /// </summary>
    private TradeRequestView TargetRequest()
    {
        var requests = World?.TradeRequests ?? [];
        if (Settings.Trade.ShowRequests && _tradeSelectedRequestUid is { } uid)
        {
            var ours = requests.LastOrDefault(x => x.PlayerUid == uid);
            if (ours != null)
                return ours;
        }
        return SelectedTradePlayer is { } p ? requests.LastOrDefault(x => x.PlayerUid == p.UniqueId) : null;
    }

    public string TradeTargetRequestText
    {
        get
        {
            var m = TargetRequest();
            return m == null
                ? "Listeden bir istek seçin."
                : $"Gelen istek: {m.PlayerName} — {m.Utc.ToLocalTime():HH:mm:ss}";
        }
    }

    /// <summary>
    /// Any state not listed reads as no trade.
    /// </summary>
    public static string TradeStateText(TradeState s) => s switch
    {
        TradeState.RequestSent => "istek gönderildi, yanıt bekleniyor",
        TradeState.WindowOpen => "takas penceresi açık",
        TradeState.OneLocked => "bir taraf kilitledi",
        TradeState.BothLocked => "iki taraf kilitledi, son onay bekleniyor",
        TradeState.Completed => "TAMAMLANDI (sunucu doğruladı)",
        TradeState.Cancelled => "iptal edildi",
        TradeState.Failed => "başarısız",
        _ => "takas yok",
    };

    /// <summary>
    /// The end time is appended only once EndedUtc is set.
    /// </summary>
    public string TradeStatusText
    {
        get
        {
            var t = DisplayedTrade;
            if (t == null)
                return "takas yok.";
            return $"{t.PartnerName} — {TradeStateText(t.State)} · teklif sürümü {t.Revision} · başladı {t.StartedUtc.ToLocalTime():HH:mm:ss}" +
                   (t.EndedUtc is { } e ? $" · bitti {e.ToLocalTime():HH:mm:ss}" : string.Empty);
        }
    }

    public string TradeLastEventText => DisplayedTrade?.LastEvent ?? string.Empty;

    /// <summary>
    /// Events are appended oldest first (as ObserveTrade does), so the list is reversed to put the
    /// newest at the top.
    /// </summary>
    public string TradeEventsTip
    {
        get
        {
            var t = DisplayedTrade;
            return t == null || t.Events.Count == 0
                ? "Takas olayı yok."
                : "Takas olayları (en yeni üstte):" + Environment.NewLine + string.Join(Environment.NewLine, t.Events.Reverse());
        }
    }

    private static string Mark(bool value) => value ? "✔" : "—";

    // A not-known gold value must never print as a confident 0.
    private string GoldText(ulong gold, bool known, bool theirs) => known
        ? TradeOfferLogic.Gold(gold)
        : (theirs ? "bilinmiyor (bildirim biçimi kaynakta yok)" : "bilinmiyor");

    // Their lock reads as known once set, once reported, or after the trade ended.
    private static bool TheirLockReadable(TradeView t) =>
        t.TheirLocked || t.TheirLockKnown || !IsActiveTrade(t.State);

    /// <summary>
    /// Own lock and approval are always printed as known values.
    /// </summary>
    public string TradeMyFlags => DisplayedTrade is { } t
        ? $"kilit {Mark(t.MyLocked)} · son onay {Mark(t.MyApproved)}"
        : string.Empty;

    /// <summary>
    /// Their lock prints as unknown while the trade is active and the lock is neither set nor
    /// reported; see TheirLockReadable.
    /// </summary>
    public string TradeTheirFlags => DisplayedTrade is { } t
        ? $"kilit {(TheirLockReadable(t) ? Mark(t.TheirLocked) : "bilinmiyor")} · son onay {Mark(t.TheirApproved)}"
        : string.Empty;

    // No flags while the request still awaits a response.
    public string TradeFlagsText =>
        DisplayedTrade is { } f && f.State != TradeState.RequestSent
            ? $"Siz: {TradeMyFlags}   │   Karşı taraf: {TradeTheirFlags}"
            : string.Empty;

    /// <summary>
    /// The item count comes from MyItems, and gold goes through GoldText so an unknown value is
    /// never shown as 0.
    /// </summary>
    public string TradeMyTip => DisplayedTrade is { } t
        ? $"Teklifiniz: {t.MyItems.Count} eşya, altın {GoldText(t.MyGold, t.MyGoldKnown, theirs: false)}; kilit {Mark(t.MyLocked)}, son onay {Mark(t.MyApproved)}. " +
          "Liste sunucunun 0x308C bildiriminden (OasisBot biçimi, ALROREX'da doğrulanmadı); altın yalnız sunucu kabul edince yazılır."
        : "Teklifiniz: takas penceresi açılınca sunucunun 0x308C listesinden gösterilir.";

    /// <summary>
    /// The longer unknown wording is used for their lock and gold.
    /// </summary>
    public string TradeTheirTip => DisplayedTrade is { } t
        ? $"Karşı taraf: {t.TheirItems.Count} eşya, altın {GoldText(t.TheirGold, t.TheirGoldKnown, theirs: true)}; " +
          $"kilit {(TheirLockReadable(t) ? Mark(t.TheirLocked) : "bilinmiyor (bildirim biçimi kaynakta yok)")}, " +
          $"son onay {Mark(t.TheirApproved)} (yalnız sunucunun 0x3087 tamamlanma bildirimiyle). Liste 0x308C (OasisBot biçimi, ALROREX'da doğrulanmadı)."
        : "Karşı tarafın teklifi: takas penceresi açılınca sunucunun 0x308C listesinden gösterilir.";

    /// <summary>
    /// Empty when the offer was parsed, so the bound line collapses.
    /// </summary>
    public string TradeMyProblem => DisplayedTrade?.MyOfferProblem is { } p ? $"Teklifiniz okunamadı: {p}" : string.Empty;

    public string TradeTheirProblem => DisplayedTrade?.TheirOfferProblem is { } p ? $"Karşı tarafın teklifi okunamadı: {p}" : string.Empty;

    /// <summary>
    /// Shown only while the trade is active and Acknowledged reports the change as not yet taken
    /// up. Ending the trade hides the banner without clearing _tradeTheirChange.
    /// </summary>
    public string TradeChangeBanner =>
        _tradeTheirChange is { } c && DisplayedTrade is { } t && IsActiveTrade(t.State) &&
        !TradeOfferLogic.Acknowledged(c, t)
            ? TradeOfferLogic.TheirBanner(c)
            : string.Empty;

    /// <summary>
    /// Visibility follows the banner text, so both always agree.
    /// </summary>
    public bool TradeChangeVisible => TradeChangeBanner.Length > 0;

    /// <summary>
    /// Same rule as the other side's banner, reading _tradeMyChange and formatting it with
    /// MyBanner.
    /// </summary>
    public string TradeMyChangeBanner =>
        _tradeMyChange is { } c && DisplayedTrade is { } t && IsActiveTrade(t.State) &&
        !TradeOfferLogic.Acknowledged(c, t)
            ? TradeOfferLogic.MyBanner(c)
            : string.Empty;

    public bool TradeMyChangeVisible => TradeMyChangeBanner.Length > 0;

    public static string TradeChangeTip =>
        "Teklif sürümü (Worker) iki taraftan birinin eşya/altın teklifi her değiştiğinde artar; " +
        "motor iki tarafın kilidini ve son onayını düşürür. Kabul Et / Onayla ekranda gösterilen " +
        "sürümle gider: Worker'daki sürüm farklıysa gönderilmez. Şerit, yeni sürümü kilitleyince (Kabul Et) kalkar.";

    // Offered-gold rows stay empty before the window opens, instead of a false
    // "Teklifteki altın: 0".
    private bool TradeHasOffer(TradeView t) => t != null && t.State != TradeState.RequestSent;

    /// <summary>
    /// A dash is shown until the window opens, through TradeHasOffer.
    /// </summary>
    public string TradeMyGoldText => DisplayedTrade is { } t && TradeHasOffer(t)
        ? $"Teklifteki altın: {GoldText(t.MyGold, t.MyGoldKnown, theirs: false)}"
        : "Teklifteki altın: —";

    public string TradeTheirGoldText => DisplayedTrade is { } t && TradeHasOffer(t)
        ? $"Teklifteki altın: {GoldText(t.TheirGold, t.TheirGoldKnown, theirs: false)}"
        : "Teklifteki altın: —";

    /// <summary>
    /// Reads the character's current gold, independent of any trade.
    /// </summary>
    public string TradeAvailableGoldText =>
        World?.Character is { } c ? $"Kullanılabilir altın: {TradeOfferLogic.Gold(c.Gold)}" : "Kullanılabilir altın: bilinmiyor (canlı veri yok)";

    // Bag summary: items in the bag, how many are offered, search filter and read-only note.
    public string TradeBagInfo
    {
        // Builds the summary from parts joined with " · " plus a period. Example: 12 items at or
        // above FirstBagSlot, 3 offered, no search and the window closed yields four parts. Slots
        // below FirstBagSlot are not counted.
        get
        {
            var w = World;
            if (w?.Character == null)
                return "Çanta verisi yok (canlı oyun verisi yok).";
            var trade = DisplayedTrade;
            var parts = new List<string>
            {
                $"Çantada {w.Inventory.Count(i => i.Slot >= TradeOfferLogic.FirstBagSlot)} eşya",
            };
            var offered = TradeOfferLogic.OfferedBagSlots(trade).Count;
            if (offered > 0)
                parts.Add($"{offered} tanesi teklifte");
            if (!string.IsNullOrWhiteSpace(_tradeBagSearch))
                parts.Add($"aramayla {TradeBagChoices.Count} gösteriliyor");
            // When the window is not open, the bag is marked as view-only.
            if (!WindowOpen(trade))
                parts.Add("salt görüntü (takas penceresi açık değil)");
            return string.Join(" · ", parts) + ".";
        }
    }

    /// <summary>
    /// Checks run in order: a non-empty list shows nothing; no trade, a pending request, then open
    /// versus closed window choose the text. The who prefix is used only while the window is open.
    /// </summary>
    private string OfferEmptyText(int count, string who)
    {
        if (count > 0)
            return string.Empty;
        var t = DisplayedTrade;
        if (t == null)
            return "Takas penceresi açık değil.";
        if (t.State == TradeState.RequestSent)
            return "İstek yanıt bekliyor; pencere açılmadı.";
        return WindowOpen(t)
            ? $"{who} eşya yok."
            : "Eşya yok.";
    }

    public string TradeBagEmptyText
    {
        get
        {
            // Any visible choice hides the empty text. Otherwise it distinguishes missing live
            // data, an empty bag, and a search with no match.
            if (TradeBagChoices.Count > 0)
                return string.Empty;
            if (World?.Character == null)
                return "Canlı oyun verisi yok.";
            return string.IsNullOrWhiteSpace(_tradeBagSearch)
                ? "Çantada takasa konabilecek eşya yok."
                : "Aramayla eşleşen eşya yok.";
        }
    }

    /// <summary>
    /// When the offer could not be read, the empty text is suppressed so only TradeMyProblem
    /// explains the blank list.
    /// </summary>
    public string TradeMyEmptyText =>
        DisplayedTrade?.MyOfferProblem != null ? string.Empty : OfferEmptyText(TradeMyItems.Count, "Teklifinizde");

    /// <summary>
    /// Same rule for the other side's offer, paired with TradeTheirProblem.
    /// </summary>
    public string TradeTheirEmptyText =>
        DisplayedTrade?.TheirOfferProblem != null ? string.Empty : OfferEmptyText(TradeTheirItems.Count, "Karşı tarafın teklifinde");
}
