/*
 * Drives the trade panel of the bot window: each trade command is gated by a fresh TradeUiState
 * snapshot that TradeOfferLogic turns into a block reason, or null when sending is allowed. The
 * same reasons feed the Can* flags and tooltips and are checked again at send time. Every command
 * flows through SendTrade and SendTradeCore, which may ask the user to confirm, record a pending
 * entry, forward the command through SendGame and write the status text. The nearby-player list is
 * built once automatically and afterwards only by Refresh; in between, only its request marks are
 * updated. The selection is kept as a uid, so rebuilding the list can drop it with a noted reason.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using TallaRa.Views;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    public string TradeResultText => _tradeResult;

    /// <summary>
    /// Counts the command kinds whose gate is closed; with every kind closed one combined message
    /// is shown, with some closed their count is shown, and with none closed the text is empty.
    /// </summary>
    public string TradeGateShort
    {
        get
        {
            var kinds = Enum.GetValues<TradeCommandKind>();
            var closed = kinds.Count(k => !TradeGateOpen(k));
            if (closed == kinds.Length)
                return "Gönderim kapalı: takas istek biçimleri ALROREX'da doğrulanmadı (ayrıntı ipucunda).";
            return closed > 0
                ? $"{closed} takas işlemi kapalı: biçimi ALROREX'da doğrulanmadı (ayrıntı düğme ipuçlarında)."
                : string.Empty;
        }
    }

    /// <summary>
    /// A test hook, when set, replaces the evidence lookup entirely, so tests can open or close
    /// single kinds.
    /// </summary>
    bool TradeGateOpen(TradeCommandKind kind) =>
        TradeGateForTests?.Invoke(kind) ?? TradeEvidence.For(kind).Sendable;

    /// <summary>
    /// Captures the current world, selection and inputs into one state object; a closed gate is
    /// expressed as its reason and an open one as null. Passing a target overrides the request that
    /// TargetRequest would pick.
    /// </summary>
    TradeUiState TradeUi(TradeRequestView? target = null)
    {
        var world = World;
        var player = SelectedTradePlayer;
        return new TradeUiState
        {
            Gate = k => TradeGateOpen(k) ? null : TradeEvidence.For(k).ClosedReason,
            Live = world?.Character is not null,
            Trade = DisplayedTrade,
            ShownRevision = _tradeShown?.Revision,
            PlayerName = player?.Name,
            PlayerVisible = player is not null && TradePlayerVisible(player),
            PlayerGoneName = TradePickedGone(),
            TargetRequest = target ?? TargetRequest(),
            PendingRequests = world?.TradeRequests.Count ?? 0,
            BagSelected = SelectedTradeBagChoice is not null,
            MyItemSelected = SelectedTradeMyItem is not null,
            GoldInput = TradeGoldInput,
            AvailableGold = world?.Character?.Gold,
        };
    }

    /// <summary>
    /// Null means the command may be sent; any other value is the human-readable reason it may not.
    /// A new state is built on every call, so the result reflects the moment of the call.
    /// </summary>
    internal string? TradeBlock(TradeCommandKind kind) => TradeOfferLogic.Block(kind, TradeUi());

    /// <summary>
    /// Example: block "pencere kapalı" with what "Kaldır" gives "Kaldır: pencere kapalı"; a null
    /// block leaves the plain description.
    /// </summary>
    static string TradeTip(string? block, string what) => block is null ? what : what + ": " + block;

    /// <summary>
    /// Each flag and its tip compute the block independently, so two bindings read in succession
    /// may see different world states.
    /// </summary>
    public bool CanTradeRequest => TradeBlock(TradeCommandKind.Request) is null;
    public string TradeRequestTip => TradeTip(TradeBlock(TradeCommandKind.Request),
        "Takas İste: seçili oyuncuya takas isteği gönderir (Worker, görülen ad/kimlik değiştiyse göndermez)");

    public bool CanTradeAccept => TradeBlock(TradeCommandKind.AcceptRequest) is null;
    public string TradeAcceptTip => TradeTip(TradeBlock(TradeCommandKind.AcceptRequest),
        "İsteği Kabul Et: seçili gelen takas isteğini kabul eder");

    public bool CanTradeDecline => TradeBlock(TradeCommandKind.DeclineRequest) is null;
    public string TradeDeclineTip => TradeTip(TradeBlock(TradeCommandKind.DeclineRequest),
        "İsteği Reddet: seçili gelen takas isteğini reddeder");

    public bool CanTradeDeclineAll => TradeOfferLogic.DeclineAllBlock(TradeUi()) is null;
    public string TradeDeclineAllTip => TradeTip(TradeOfferLogic.DeclineAllBlock(TradeUi()),
        "Tüm İstekleri Reddet: bekleyen her takas isteği için ayrı ret gönderir (önce sorulur)");

    public bool CanTradeCancel => TradeBlock(TradeCommandKind.Cancel) is null;
    public string TradeCancelTip => TradeTip(TradeBlock(TradeCommandKind.Cancel),
        "İptal Et: süren takası (ya da yanıt bekleyen isteğinizi) iptal eder");

    public bool CanTradeAdd => TradeBlock(TradeCommandKind.AddItem) is null;
    public string TradeAddTip => TradeTip(TradeBlock(TradeCommandKind.AddItem),
        "Teklife ekle: seçili çanta eşyasını (yığının tamamı) takasa koyar; Worker yerdeki eşyayı ve kuşanılmışlığı denetler");

    public bool CanTradeRemove => TradeBlock(TradeCommandKind.RemoveItem) is null;
    public string TradeRemoveTip => TradeTip(TradeBlock(TradeCommandKind.RemoveItem),
        "Kaldır: seçili eşyanızı tekliften geri alır");

    public bool CanTradeGold => TradeBlock(TradeCommandKind.SetGold) is null;
    public string TradeGoldTip => TradeTip(TradeBlock(TradeCommandKind.SetGold),
        "Altını belirle: altın teklifinizi kutudaki miktar yapar (karakterdeki altından fazlası verilmez)");

    public bool CanTradeConfirm => TradeBlock(TradeCommandKind.Lock) is null;
    public string TradeConfirmTip => TradeTip(TradeBlock(TradeCommandKind.Lock),
        "Kabul Et: iki tarafın teklifini kabul edip teklifinizi kilitler (ilk onay; ekrandaki teklif sürümüyle gider)");

    public bool CanTradeApprove => TradeBlock(TradeCommandKind.Approve) is null;
    public string TradeApproveTip => TradeTip(TradeBlock(TradeCommandKind.Approve),
        "Onayla: son onay (iki taraf kilitledikten sonra; ekrandaki teklif sürümüyle gider). 'Tamamlandı' yalnız sunucu bildirince");

    /// <summary>
    /// The gold box is editable only when the offer logic allows it for the current state; the tip
    /// below falls back to a generic reason when SetGold itself is not blocked.
    /// </summary>
    public bool TradeGoldEditable => TradeOfferLogic.GoldEditable(TradeUi());

    public string TradeGoldInputTip => TradeGoldEditable
        ? "Teklif edilecek altın (yalnız rakam; nokta/virgül yok sayılır). 'Altını belirle' ile gönderilir."
        : "Altın kutusu kapalı: " + (TradeBlock(TradeCommandKind.SetGold) ?? "teklif kilitli ya da pencere kapalı");

    /// <summary>Yenile: gelen takas isteklerinin listesini son Worker görüntüsüne göre günceller.</summary>
    [RelayCommand]
    private void RefreshTradeRequests()
    {
        // While this flag is set, the SelectedTradePlayer setter ignores writes, so selection
        // changes raised by the collection sync cannot overwrite the stored selection.
        _tradeSyncing = true;
        try
        {
            SyncTradeRequests(World);
        }
        finally
        {
            _tradeSyncing = false;
        }
        // Raised after the flag is cleared so listeners read the final state.
        RaiseTradeDetail();
    }

    void SyncTradeRequests(WorldSnapshot world)
    {
        // With request display turned off the list is synced to empty rather than left as it was.
        IReadOnlyList<TradeRequestRow> rows = Settings.Trade.ShowRequests ? BuildTradeRequests(world) : [];
        // Rows are matched by player uid plus request time, so a new request from the same player
        // becomes a distinct row.
        UiStats.List("takas-istekler", TradeRequestRows.Sync(rows, r => (r.PlayerUid, r.Utc)));
    }

    [RelayCommand]
    private Task TradeRequest()
    {
        var player = SelectedTradePlayer;
        // Without a selected player, the block reason from the gate is shown if there is one,
        // otherwise the plain fallback.
        if (player is null)
            return RefuseTrade("Takas isteği", TradeBlock(TradeCommandKind.Request) ?? "oyuncu seçilmedi");
        // The third argument is a confirmation question; the request is sent only if the user
        // agrees.
        return SendTrade(
            new TradeCommand(TradeCommandKind.Request) { TargetUid = player.UniqueId, TargetName = player.Name },
            "Takas isteği: " + player.Name,
            "'" + player.Name + "' oyuncusuna takas isteği gönderilecek (oyuncuya takas penceresi daveti gider). Gönderilsin mi?");
    }

    [RelayCommand]
    private Task TradeAccept()
    {
        var request = TargetRequest();
        if (request is null)
            return RefuseTrade("Takas isteğini kabul", TradeBlock(TradeCommandKind.AcceptRequest) ?? "bekleyen istek yok");
        // Accepting asks for confirmation first; declining below does not.
        return SendTrade(
            new TradeCommand(TradeCommandKind.AcceptRequest) { TargetUid = request.PlayerUid, TargetName = request.PlayerName },
            "Takas isteğini kabul: " + request.PlayerName,
            "'" + request.PlayerName + "' oyuncusunun takas isteği kabul edilecek. Devam edilsin mi?");
    }

    [RelayCommand]
    private Task TradeDecline()
    {
        var request = TargetRequest();
        if (request is null)
            return RefuseTrade("Takas isteğini ret", TradeBlock(TradeCommandKind.DeclineRequest) ?? "bekleyen istek yok");
        return SendTrade(
            new TradeCommand(TradeCommandKind.DeclineRequest) { TargetUid = request.PlayerUid, TargetName = request.PlayerName },
            "Takas isteğini ret: " + request.PlayerName);
    }

    [RelayCommand]
    private async Task TradeDeclineAll()
    {
        // The gate for declining all is checked once up front; each individual decline is still
        // gated again inside SendTrade.
        if (TradeOfferLogic.DeclineAllBlock(TradeUi()) is { } block)
        {
            await RefuseTrade("Bütün takas isteklerini ret", block);
            return;
        }
        // Her bekleyen istek ayrı bir ret komutudur; sonuçları eylem kaydından ayrı ayrı gelir.
        foreach (var request in World!.TradeRequests.ToList())
            await SendTrade(
                new TradeCommand(TradeCommandKind.DeclineRequest) { TargetUid = request.PlayerUid, TargetName = request.PlayerName },
                "Takas isteğini ret: " + request.PlayerName);
    }

    [RelayCommand]
    private Task TradeCancel()
    {
        // No null check is made here: a missing trade leaves the partner fields null and the label
        // "-", and any block reason stops it inside SendTrade.
        var trade = DisplayedTrade;
        return SendTrade(
            new TradeCommand(TradeCommandKind.Cancel) { TargetUid = trade?.PartnerUid, TargetName = trade?.PartnerName },
            "Takas iptali: " + (trade?.PartnerName ?? "-"));
    }

    [RelayCommand]
    private Task TradeAddItem()
    {
        var choice = SelectedTradeBagChoice;
        // The whole stack is offered: Amount is taken from the bag choice, and the expected item
        // id lets the receiver detect that the slot now holds something else.
        if (choice is null)
            return RefuseTrade("Teklife ekle", TradeBlock(TradeCommandKind.AddItem) ?? "eşya seçilmedi");
        var trade = DisplayedTrade;
        return SendTrade(
            new TradeCommand(TradeCommandKind.AddItem)
            {
                TargetUid = trade?.PartnerUid,
                TargetName = trade?.PartnerName,
                Slot = choice.Slot,
                ExpectedItemId = choice.ItemId,
                Amount = choice.Amount,
            },
            $"Teklife ekle: {choice.NameText} (yer {choice.Slot})");
    }

    [RelayCommand]
    private Task TradeRemoveItem()
    {
        // Items already in the offer are addressed by their trade slot, not their bag slot.
        var item = SelectedTradeMyItem;
        if (item is null)
            return RefuseTrade("Tekliften kaldır", TradeBlock(TradeCommandKind.RemoveItem) ?? "eşya seçilmedi");
        var trade = DisplayedTrade;
        return SendTrade(
            new TradeCommand(TradeCommandKind.RemoveItem)
            {
                TargetUid = trade?.PartnerUid,
                TargetName = trade?.PartnerName,
                TradeSlot = item.TradeSlot,
                ExpectedItemId = item.ItemId,
            },
            $"Tekliften kaldır: {item.NameText} (takas yeri {item.TradeSlot})");
    }

    [RelayCommand]
    private Task TradeSetGold()
    {
        // ParseTradeGold yields null for input it cannot read; the refusal then prefers the gate's
        // reason over the generic one.
        if (ParseTradeGold(TradeGoldInput) is not ulong gold)
            return RefuseTrade("Altını belirle", TradeBlock(TradeCommandKind.SetGold) ?? "altın miktarı geçersiz");
        var trade = DisplayedTrade;
        return SendTrade(
            new TradeCommand(TradeCommandKind.SetGold) { TargetUid = trade?.PartnerUid, TargetName = trade?.PartnerName, Gold = gold },
            "Altını belirle: " + TradeOfferLogic.Gold(gold));
    }

    [RelayCommand]
    private Task TradeLock()
    {
        // Uses the trade as last shown, not DisplayedTrade, so the command carries the revision
        // the user actually saw; with nothing shown the revision is null and the label reads
        // "sürüm ?".
        var shown = _tradeShown;
        var command = new TradeCommand(TradeCommandKind.Lock)
        {
            TargetUid = shown?.PartnerUid,
            TargetName = shown?.PartnerName,
            ExpectedRevision = shown?.Revision,
        };
        return SendTrade(command,
            "Kabul Et / kilit (sürüm " + (shown?.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + ")");
    }

    [RelayCommand]
    private Task TradeApprove()
    {
        var shown = _tradeShown;
        // With nothing shown the confirmation is empty, and SendTradeCore then skips the question
        // and relies on the gate alone.
        var confirm = shown is null
            ? string.Empty
            : $"Son onay: {shown.PartnerName} ile takas. Siz: {shown.MyItems.Count} eşya, {GoldText(shown.MyGold, shown.MyGoldKnown, false)} altın. Karşı taraf: {shown.TheirItems.Count} eşya, {GoldText(shown.TheirGold, shown.TheirGoldKnown, true)} altın (teklif sürümü {shown.Revision}). Son onay geri alınamaz. Devam edilsin mi?";
        var command = new TradeCommand(TradeCommandKind.Approve)
        {
            TargetUid = shown?.PartnerUid,
            TargetName = shown?.PartnerName,
            ExpectedRevision = shown?.Revision,
        };
        return SendTrade(command,
            "Onayla / son onay (sürüm " + (shown?.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + ")",
            confirm);
    }

    /// <summary>
    /// Only writes the status text and notifies; nothing is sent. The completed task lets command
    /// methods return it directly.
    /// </summary>
    Task RefuseTrade(string label, string why)
    {
        _tradeResult = label + ": gönderilmedi — " + why;
        RaiseTradeDetail();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The block is computed at send time from the command's kind, so a state change since the
    /// button was enabled still stops the send.
    /// </summary>
    Task SendTrade(TradeCommand command, string label, string? confirm = null) =>
        SendTradeCore(command, label, TradeBlock(command.Kind), confirm);

    /// <summary>
    /// Engel yoksa (ve gerekiyorsa kullanıcı onaylarsa) takas komutunu Worker'a iletir. "İletildi"
    /// yalnız Worker'ın kabulüdür; sunucu sonucu eylem kaydından beklenir.
    /// </summary>
    async Task<bool> SendTradeCore(TradeCommand command, string label, string? block, string? confirm = null)
    {
        if (block is not null)
        {
            await RefuseTrade(label, block);
            return false;
        }
        // A null or empty confirmation skips the question; a declined question is reported as the
        // user giving up.
        if (!string.IsNullOrEmpty(confirm) && !TradeAsk(confirm, "Takas"))
        {
            await RefuseTrade(label, "kullanıcı vazgeçti");
            return false;
        }
        LastTradeCommandForTests = command;
        var id = Guid.NewGuid();
        // The pending entry is keyed by a fresh id that is also passed to SendGame, so its outcome
        // can be matched to this send.
        _tradePending.Add((id, label, DateTime.UtcNow));
        _tradeResult = label + ": Worker'a iletiliyor…";
        RaiseTradeDetail();
        var result = await SendGame(GameAction.Trade, new GameActionArgs { Trade = command }, label, "Manager › Envanter › Takas", id);
        // The status is overwritten only if the entry is still pending; if it was removed while
        // awaiting, the text written meanwhile is kept.
        if (_tradePending.Any(p => p.Item1 == id))
        {
            _tradeResult = result.Accepted
                ? label + ": Worker'a iletildi; sunucu sonucu eylem kaydından bekleniyor (iletildi başarı değildir)."
                : label + ": iletilemedi — " + result.Message;
        }
        // Rejected sends leave the pending list here; accepted ones stay until they are removed
        // elsewhere.
        if (!result.Accepted)
            _tradePending.RemoveAll(p => p.Item1 == id);
        RaiseTradeDetail();
        return result.Accepted;
    }

    public SnapshotCollection<TradePlayerRow> TradePlayers { get; }
    internal int TradePlayersRefreshesForTests { get; private set; }

    void RefreshTradePlayerList(bool force)
    {
        // Before the first successful build the list is built automatically as soon as the
        // snapshot has no problem; after that it is never rebuilt here, and only the request marks
        // follow the world.
        if (_tradePlayersRefreshedUtc is null)
        {
            var problem = NearbyPlayersModel.SnapshotProblem(World);
            if (problem is null)
            {
                RebuildTradePlayers();
                OnPropertyChanged(nameof(TradePlayersRefreshedText));
            }

            return;
        }

        SyncTradeRequestMarks();
    }

    /// <summary>Yenile: dünyadaki görünür oyuncular anında uid, ad, guild, level ve uzaklıkla listeye yansır.</summary>
    [RelayCommand]
    private void RefreshTradePlayers()
    {
        _tradeSyncing = true;
        try
        {
            RebuildTradePlayers();
        }
        finally
        {
            _tradeSyncing = false;
        }
        RaiseTradeDetail();
        OnPropertyChanged(nameof(TradePlayersRefreshedText));
    }

    /// <summary>
    /// Oyuncu listesini son dünya görüntüsünden yeniden kurar (Yenile ve ilk kurulum). Seçili oyuncu
    /// yeni listede yoksa, adı değiştiyse ya da oturum değiştiyse seçim kaldırılır ve sebebi not edilir.
    /// </summary>
    void RebuildTradePlayers()
    {
        // On a snapshot problem only the note changes: rows, session, time and marks keep their
        // last values, and before the first build the list stays empty.
        var world = World;
        var problem = NearbyPlayersModel.SnapshotProblem(world);
        if (problem is not null)
        {
            _tradePlayersNote = (_tradePlayersRefreshedUtc is null
                ? "Yenile: " + problem + ", liste kurulamadı"
                : "Yenile: " + problem + ", liste güncellenmedi");
            return; // son denetimin sonucu kalır (ilk kurulumda boş); işaretler dokunulmaz.
        }
        var dump = NearbyPlayersModel.SessionKeyOf(world.Character!);
        // A session change is only detected against a known earlier session; the first build never
        // counts as one.
        var sessionChanged = _tradePlayersSession is not null
            && !string.Equals(dump, _tradePlayersSession, StringComparison.Ordinal);
        // The selected row is captured before Sync so its old name can be compared with the new
        // one.
        var before = _tradeSelectedUid is uint sel
            ? TradePlayers.FirstOrDefault(r => r.UniqueId == sel)
            : null;
        var rows = BuildTradePlayers(world);
        UiStats.List("takas-oyuncular", TradePlayers.Sync(rows, r => r.UniqueId));
        _tradePlayersSession = dump;
        _tradePlayersRefreshedUtc = world.Utc;
        // Marks are stored as a set of uids so SyncTradeRequestMarks can compare against them
        // without scanning the rows.
        _tradeRequestMarks = [.. rows.Where(r => r.HasRequest).Select(r => r.UniqueId)];
        TradePlayersRefreshesForTests++;
        _tradePlayersNote = string.Empty; // denetim artık geçerli: önceki sebep bayat kalmasın.
        if (_tradeSelectedUid is not uint uid)
            return;
        var after = TradePlayers.FirstOrDefault(r => r.UniqueId == uid);
        // The name for the note prefers the old row, then the new one, then the uid as eight hex
        // digits, e.g. uid 0x1A2B gives "00001A2B".
        var keptName = before?.Name ?? after?.Name ?? uid.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        // The selection is dropped on a session change, when the player vanished, or when the same
        // uid now carries another name; a selection missing from the old list but present in the
        // new one is kept.
        if (sessionChanged || after is null || (before is not null && !string.Equals(after.Name, before.Name, StringComparison.Ordinal)))
        {
            _tradeSelectedUid = null;
            _tradePlayersNote = sessionChanged
                ? "oturum değişti, seçim (" + keptName + ") kaldırıldı"
                : "seçili oyuncu (" + keptName + ") yeni listede yok, seçim kaldırıldı";
        }
    }

    /// <summary>
    /// Listeyi yeniden kurmadan satırlardaki "takas isteği var" işaretlerini son görüntüdeki isteklere
    /// göre günceller. Karakter yoksa ya da oturum listenin oturumundan farklıysa işaretler temizlenir.
    /// Değişen satırlar yerinde değiştirilir.
    /// </summary>
    void SyncTradeRequestMarks()
    {
        var w = World;
        var c = w?.Character;
        // When the character is gone or its session differs from the list's, the wanted set is
        // empty, which clears every mark.
        var freshRequests = c is not null && string.Equals(NearbyPlayersModel.SessionKeyOf(c), _tradePlayersSession, StringComparison.Ordinal)
            ? w!.TradeRequests.Select(r => r.PlayerUid).ToHashSet()
            : [];
        // Returns early when nothing changed; this relies on the marks having been set by an
        // earlier build, which is the only path that calls this method.
        if (freshRequests.SetEquals(_tradeRequestMarks!))
            return;
        _tradeRequestMarks = freshRequests;
        var changed = false;
        for (var i = 0; i < TradePlayers.Count; i++)
        {
            var row = TradePlayers[i];
            var has = freshRequests.Contains(row.UniqueId);
            if (row.HasRequest == has)
                continue;
            // Rows are replaced by copies with the flag changed, so the row position and selection
            // are kept without rebuilding the list.
            TradePlayers[i] = row with { HasRequest = has };
            changed = true;
        }
        if (changed)
            UiStats.List("takas-oyuncular-istek", ListSync.InPlace);
    }

    /// <summary>
    /// Yakındaki oyuncular tablosunun SAF çekirdeği (WPF'siz, ayrı test): dünyadaki oyuncu
    /// varlıkları uid'e tekilleştirilir, karakterin kendisi hariç tutulur ve sıralanır
    /// (uzaklık artan → ad artan → uid artan).
    /// </summary>
    internal static IReadOnlyList<TradePlayerRow> BuildTradePlayers(WorldSnapshot? w)
    {
        var me = w?.Character;
        if (me is null)
            return [];
        // Takas isteği olan oyuncuların uid kümesi: her varlık için istek listesi gezilmez.
        var requests = w!.TradeRequests.Select(r => r.PlayerUid).ToHashSet();
        // DistinctBy keeps the first entity for each uid. Distance is plain Euclidean on X and Y,
        // e.g. the character at (0,0) and a player at (3,4) gives 5.
        return w.Entities
            .Where(e => e.Kind == "Player" && e.UniqueId != me.UniqueId)
            .DistinctBy(e => e.UniqueId)
            .Select(e => new TradePlayerRow(e.UniqueId, e.Name, e.Guild ?? string.Empty, e.Level,
                Math.Sqrt(Math.Pow(e.X - me.X, 2) + Math.Pow(e.Y - me.Y, 2)), requests.Contains(e.UniqueId)))
            .OrderBy(r => r.Distance)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.UniqueId)
            .ToList();
    }

    public TradePlayerRow? SelectedTradePlayer
    {
        get
        {
            // The row is looked up in the current list on every read, so a uid no longer listed
            // reads as null even though it stays stored.
            if (_tradeSelectedUid is not uint uid)
                return null;
            return TradePlayers.FirstOrDefault(r => r.UniqueId == uid);
        }
        set
        {
            // Writes during a sync and writes of the same uid are ignored; null clears the
            // selection.
            if (_tradeSyncing || value?.UniqueId == _tradeSelectedUid)
                return;
            _tradeSelectedUid = value?.UniqueId;
            RaiseTradeDetail();
        }
    }

    /// <summary>
    /// Before the first build the text explains why no list exists yet, or that it is being built.
    /// </summary>
    public string TradePlayersInfo => _tradePlayersRefreshedUtc is null
        ? "Yakındaki oyuncular: " + (NearbyPlayersModel.SnapshotProblem(World) ?? "liste kuruluyor") + "."
        : $"Yakındaki oyuncular: {TradePlayers.Count}";
    /// <summary>
    /// The refresh time is the snapshot's UTC time shown as local HH:mm:ss; any note is appended
    /// after a middle dot.
    /// </summary>
    public string TradePlayersRefreshedText =>
        (_tradePlayersRefreshedUtc is DateTime u
            ? "Son yenileme: " + u.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            : "Liste henüz yenilenmedi.")
        + (_tradePlayersNote.Length > 0 ? " · " + _tradePlayersNote : string.Empty);

    /// <summary>
    /// Seçili oyuncunun son Worker görüntüsündeki durumu: seçim yok → null; görüntüde sorun var →
    /// o sorun; oturum değişmiş → oturum sebebi; oyuncu görünmüyor ya da bu kimlikte artık başka
    /// ad var → ilgili sebep; yoksa null.
    /// </summary>
    internal string? SelectedTradePlayerAbsence()
    {
        var p = SelectedTradePlayer;
        if (p is null)
            return null;
        var w = World;
        var problem = NearbyPlayersModel.SnapshotProblem(w);
        // The checks run in a fixed order, and the first failing one gives the reason.
        if (problem is not null) // satır listeden düşürülemediyse: kalan eski satır gerçek sebebe bağlanır.
            return problem;
        if (!string.Equals(NearbyPlayersModel.SessionKeyOf(w.Character!), _tradePlayersSession, StringComparison.Ordinal))
            return "oturum değişti; listeyi Yenile ile güncelleyin";
        // The player must still be present as a Player entity with the same uid; a name change
        // under that uid is reported separately from absence.
        var e = w.Entities.FirstOrDefault(e => e.UniqueId == p.UniqueId && e.Kind == "Player");
        if (e is null)
            return "'" + p.Name + "' son Worker görüntüsünde görünmüyor; listeyi Yenile ile güncelleyin";
        return string.Equals(e.Name, p.Name, StringComparison.Ordinal)
            ? null
            : "bu kimlikte artık '" + e.Name + "' var; listeyi Yenile ile güncelleyin";
    }

    /// <summary>Bir hedef noktasının denetim satırındaki kısa biçimi.</summary>
    internal static string SourceText(PointSource s) => s switch
    {
        PointSource.Live => "canlı",
        PointSource.MapClick => "haritadan",
        _ => "metinden",
    };

    /// <summary>
    /// Resolves the member by its name at run time, giving null when BotAction has no member called
    /// Walk.
    /// </summary>
    internal static BotAction? TrainingWalkAction =>
        Enum.TryParse("Walk", out BotAction action) ? action : null;
}
