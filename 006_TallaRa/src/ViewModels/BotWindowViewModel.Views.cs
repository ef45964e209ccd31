using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Bölüm görünümlerinin veri tarafı: guild/akademi metinleri, envanter alt sekmeleri (çanta,
/// depo, avatar, ekipman önizlemesi), şehir alım listesi ve eşya arama, küçük yardımcılar.
/// </summary>
partial class BotWindowViewModel
{
    // ------------------------------------------------------------------ guild ve akademi

    public string GuildMembershipText => GuildTexts.Membership(World, DateTime.UtcNow);
    public string GuildHeaderText => GuildTexts.Header(World?.Guild);
    public string GuildNoticeText => GuildTexts.Notice(World?.Guild);
    public string GuildSelfText => GuildTexts.Self(World?.Guild);
    public string GuildStorageText => GuildTexts.Storage(World?.Guild);
    public string GuildInvitesText => GuildTexts.Invites(World?.Guild?.Invites, Settings.Guild.ShowInvites, "guild");
    public string AcademyMembershipText => GuildTexts.Academy(World, DateTime.UtcNow);
    public SnapshotCollection<GuildMemberView> GuildMembers { get; } = [];
    public SnapshotCollection<SocialInviteView> GuildInvites { get; } = [];
    public SnapshotCollection<ItemView> GuildStorageItems { get; } = [];
    public SnapshotCollection<SocialInviteView> AcademyInvites { get; } = [];

    // ------------------------------------------------------------------ ekipman önizlemesi

    public EquipmentPreviewModel EquipmentPreview => _equipmentPreview;

    /// <summary>Önizleme çanta tablosuyla aynı Worker görüntüsünden gelir; tablo değişmedikçe yeniden çizilmez.</summary>
    private void PublishEquipmentPreview()
    {
        if (!_bag.Built)
        {
            _equipmentPreview.Clear(EquipmentPreviewNoDataReason);
            return;
        }
        if (_bag.TableVersion == _equipmentPreviewVersion && _equipmentPreview.HasData) return;
        _equipmentPreviewVersion = _bag.TableVersion;
        _equipmentPreview.Show(_bag.Equipment, _bag.TableVersion,
            $"Çanta tablosu ({_bag.TableLocal:HH:mm:ss} kuruldu)", EquipmentPreviewNoDataReason);
    }

    private void CloseEquipmentPreview()
    {
        _equipmentPreviewVersion = 0;
        _equipmentPreview.Clear(EquipmentPreviewNoDataReason);
    }

    private static EquipmentPreviewModel NewEquipmentPreview(Action<Action> post, IItemTooltipSources? tooltips) =>
        new(path => Task.Run<ImageSource?>(() => ItemIcons.Get(path)), post, tooltips);

    // ------------------------------------------------------------------ çanta, depo, avatar

    private void RefreshBagTab(bool force)
    {
        ShowInventoryBag();
        if (force) RaiseBagState();
    }

    /// <summary>Her anlık görüntüde: canlı depo verisi önbelleğe işlenir (sekme açık olmasa da).</summary>
    private void ObserveStorage(WorldSnapshot? value)
    {
        if (value is null) return;
        var ctx = InventoryTabCtx;
        if (ctx.LiveStorage && ctx.Key is { } key) StorageCache.Observe(key, value, ctx.Session);
        else StorageCache.ObserveNotLive();
    }

    private void RaiseStorageTable()
    {
        OnPropertyChanged(nameof(StorageRows));
        SelectedStorageRow = null;
    }

    private void RaiseStorageState(InventoryTabContext ctx, StorageCacheEntry? entry, bool onlyIfChanged)
    {
        var problem = ctx.Key is { } key ? StorageCache.ProblemFor(key) : null;
        var file = ctx.Key is { } k ? StorageCache.Store.PathFor(k) : null;
        var view = _storageTab.Describe(ctx, entry, problem, StorageCache.LastSaveError, file, DateTime.UtcNow);
        if (onlyIfChanged && view == _storageView && _storageTab.Message == _storageViewMessage) return;
        _storageView = view;
        _storageViewMessage = _storageTab.Message;
        foreach (var name in new[]
                 {
                     nameof(StorageStatusText), nameof(StorageDetailText), nameof(StorageTableText), nameof(StorageStatusWarn),
                     nameof(StorageTableCurrent), nameof(StorageStatusTooltip), nameof(StorageRefreshTooltip), nameof(StorageMessage),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>Depo sekmesindeki Yenile: tablo en yeni Worker görüntüsünden (yoksa önbellekten) kurulur; oyuna paket gitmez.</summary>
    [RelayCommand]
    private void RefreshStorage()
    {
        if (_detached) return;
        var ctx = InventoryTabCtx;
        var entry = ctx.Key is { } key ? StorageCache.EntryFor(key) : null;
        _storageTab.Refresh(ctx, entry, DateTime.Now, DateTime.UtcNow);
        RaiseStorageTable();
        RaiseStorageState(ctx, entry, false);
    }

    public IReadOnlyList<AvatarRow> AvatarRows => _avatarTab.Rows;
    public string AvatarStatusText => _avatarView?.Status ?? AvatarTabState.SourceNote;
    public string AvatarDetailText => SelectedAvatarRow is { } row
        ? $"{row.SlotTitle}: {row.Item.Name}{(row.PlusText.Length > 0 ? " " + row.PlusText : string.Empty)} · {row.TypeText}"
        : _avatarTab.Message.Length > 0 ? _avatarTab.Message : AvatarTabState.SourceNote;

    private static string AvatarText(string key) => ItemUiText.Fallback.GetValueOrDefault(key) ?? key;

    private void RefreshAvatarTab(bool force)
    {
        if (_detached) return;
        var ctx = InventoryTabCtx;
        if (_avatarTab.Show(ctx, DateTime.Now, AvatarText)) OnPropertyChanged(nameof(AvatarRows));
        RaiseAvatarState(!force);
    }

    [RelayCommand]
    private void RefreshAvatar()
    {
        if (_detached) return;
        if (_avatarTab.Refresh(InventoryTabCtx, DateTime.Now, DateTime.UtcNow, AvatarText))
        {
            SelectedAvatarRow = null;
            OnPropertyChanged(nameof(AvatarRows));
        }
        RaiseAvatarState(false);
    }

    private void RaiseAvatarState(bool onlyIfChanged)
    {
        var view = _avatarTab.Describe(InventoryTabCtx, DateTime.UtcNow);
        if (onlyIfChanged && view == _avatarView && _avatarTab.Message == _avatarViewMessage) return;
        _avatarView = view;
        _avatarViewMessage = _avatarTab.Message;
        OnPropertyChanged(nameof(AvatarStatusText));
        OnPropertyChanged(nameof(AvatarDetailText));
    }

    // ------------------------------------------------------------------ şehir: alım listesi

    /// <summary>Ayarın alım listesi (Settings.Town.BuyList) görünümü.</summary>
    public ObservableCollection<BuyItem> BuyList { get; } = [];

    public ObservableCollection<ItemChoice> ItemResults { get; } = [];

    [RelayCommand]
    private async Task SearchItems()
    {
        var text = ItemSearch.Trim();
        if (text.Length < 2) { ItemStatus = "Aramak için en az 2 karakter yazın."; return; }
        ItemStatus = "Eşya listesi Media.pk2'den okunuyor…";
        if (await RefsAsync() is not { } refs) { ItemStatus = "Media.pk2 referans verisi okunamadı; arama yapılamadı."; return; }
        if (_items.Count == 0) _items = await Task.Run(() => BuildChoices(refs));
        var matches = _items.Where(i => (i.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                          || i.CodeName.Contains(text, StringComparison.OrdinalIgnoreCase))
                                         && (!OnlyTownBuyable || i.TownBuyable))
            .OrderBy(i => i.Name, StringComparer.CurrentCulture).ToList();
        ItemResults.Clear();
        foreach (var m in matches.Take(300)) ItemResults.Add(m);
        SelectedSearchItem = ItemResults.FirstOrDefault();
        ItemStatus = $"{matches.Count} sonuç{(matches.Count > 300 ? " (ilk 300 gösteriliyor)" : string.Empty)}.";
    }

    [RelayCommand]
    private void AddBuyItem()
    {
        if (SelectedSearchItem is not { } item) { ItemStatus = "Önce arama sonucundan bir eşya seçin."; return; }
        if (BuyAmount < 1) { ItemStatus = "Adet en az 1 olmalı."; return; }
        if (Settings.Town.BuyList.Any(b => b.ItemId == item.Id)) { ItemStatus = $"{item.Name} zaten listede; satırı tablodan düzenleyin."; return; }
        // Kip sırası: 0 = stoka tamamla, 1 = her turda.
        Settings.Town.BuyList.Add(new BuyItem
        {
            Mode = BuyModeIndex == 1 ? BuyMode.PerVisit : BuyMode.TopUp,
            ItemId = item.Id, CodeName = item.CodeName, Name = item.Name, Level = item.ReqLevel,
            TargetAmount = BuyAmount, FromLevel = BuyFromLevel, Once = BuyOnce, Icon = item.Icon,
        });
        SyncMirror(BuyList, Settings.Town.BuyList);
        ItemStatus = $"{item.Name} ×{BuyAmount} alım listesine eklendi. Kalıcı olması için 'Ayarları Kaydet'.";
        RefreshTownPlan(force: true);
    }

    [RelayCommand]
    private void RemoveBuyItem()
    {
        if (SelectedBuyItem is not { } line || !SkillListLogic.RemoveSame(Settings.Town.BuyList, line)) return;
        SyncMirror(BuyList, Settings.Town.BuyList);
        ItemStatus = $"{line.Name} alım listesinden çıkarıldı. Kalıcı olması için 'Ayarları Kaydet'.";
        RefreshTownPlan(force: true);
    }

    /// <summary>Bütün eşyalar, satan NPC'lerle (şehir NPC'si satıyorsa şehirde alınabilir).</summary>
    private static IReadOnlyList<ItemChoice> BuildChoices(RefData refs)
    {
        var npcNames = refs.Chars.Values.GroupBy(c => c.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
        var sellers = new Dictionary<uint, List<string>>();
        foreach (var (npc, slots) in refs.ShopsByNpc)
            foreach (var slot in slots)
            {
                if (!sellers.TryGetValue(slot.Item.Id, out var list)) sellers[slot.Item.Id] = list = [];
                var name = npcNames.GetValueOrDefault(npc) ?? npc;
                if (!list.Contains(name)) list.Add(name);
            }
        return refs.Items.Values.Where(i => !i.IsGold)
            .Select(i => sellers.TryGetValue(i.Id, out var s)
                ? new ItemChoice(i.Id, i.Code, i.Name, i.ReqLevel1, i.Price, i.Icon, i.IsRare, string.Join(", ", s), true)
                : new ItemChoice(i.Id, i.Code, i.Name, i.ReqLevel1, i.Price, i.Icon, i.IsRare, string.Empty, false))
            .ToList();
    }

    /// <summary>Referans verisi gelince alım listesi satırlarının eksik simgeleri doldurulur.</summary>
    private void FillIcons()
    {
        if (_refs is not { } refs) return;
        var changed = false;
        foreach (var line in Settings.Town.BuyList.Where(b => b.Icon.Length == 0))
            if (refs.Item(line.ItemId) is { Icon.Length: > 0 } item) { line.Icon = item.Icon; changed = true; }
        if (changed) System.Windows.Data.CollectionViewSource.GetDefaultView(BuyList)?.Refresh();
    }

    // ------------------------------------------------------------------ yardımcılar

    /// <summary>CSV hücresi: ayraç, tırnak ya da satır sonu içeren değer tırnaklanır.</summary>
    private static string Cell(object? value)
    {
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        return text.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    /// <summary>Sunucunun yanıtlanmamış parti daveti (tür 2/3); yoksa null.</summary>
    private static PartyInviteView? PartyPendingInvite(WorldSnapshot w) =>
        w.PartyExtras.Invite is { IsParty: true } invite && w.PartyExtras.InviteExpiredUtc is null ? invite : null;

    private string _nearbyPlayersKey = string.Empty;

    /// <summary>Saldırı bölümündeki yakındaki oyuncu adları (canlandır/parti buff adayları) değiştiyse yenilenir.</summary>
    private void RefreshNearbyPlayersIfChanged()
    {
        var key = string.Join(',', NearbyNames());
        if (key == _nearbyPlayersKey) return;
        _nearbyPlayersKey = key;
        SkillListLogic.Sync(NearbyPlayerNames, NearbyNames(), string.Equals);
        RefreshPartyBuffLists();
    }

    public bool TradeGoldValid => ParseTradeGold(_tradeGoldInput) is not null;

    /// <summary>Elle yürüyüş komutu motorda var mı (BotAction.Walk).</summary>
    public bool TrainingWalkAvailable => TrainingWalkAction is not null;
}
