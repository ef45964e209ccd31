/*
 * Backs the pickup-filter screen and the pet lists of the bot window. A row view-model collection
 * mirrors PickupRules; it is wired lazily on first read and then appended to or rebuilt as that
 * collection changes. Catalog search, bulk row edits, record refresh and reset read or write
 * Settings.Pickup directly and report through PickupStatus. The Ez Filter keeps a draft of group
 * rows that reach Settings.Pickup.Groups only when ApplyEzFilter validates them, with the _ezSync
 * counter muting row callbacks during bulk changes. Ground items are listed from the current World
 * snapshot once reference data is loaded.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.GameData;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Re-raises the pet properties and syncs each pet list from the current World snapshot,
    /// handing every sync and its key to UiStats.List under a label.
    /// </summary>
    private void RaisePetProperties()
    {
        OnPropertyChanged(nameof(GrowthPet));
        OnPropertyChanged(nameof(GrowthPetText));
        // A null World yields an empty source here, so the transport and pick-pet filters below
        // run over nothing instead of throwing.
        IReadOnlyList<CosView> pets = World?.Pets ?? [];
        UiStats.List("binek", TransportPets.Sync(
            pets.Where(p => p.T4 is 1 or 2).ToList(),
            p => p.UniqueId));
        UiStats.List("toplama-peti", PickPets.Sync(
            pets.Where(p => p.T4 is 4 or 9).ToList(),
            p => p.UniqueId));
        UiStats.List("pet-esya", PetItems.Sync(World?.PetItems ?? [], p => p.Slot));
        var details = PetDetailsOf(World);
        UiStats.List("aktif-pet", ActivePets.Sync(details, p => p.UniqueId, PetRowComparer.Instance));
        UiStats.List("binek-ayrinti", TransportDetails.Sync(
            details.Where(p => p.IsTransport).ToList(),
            p => p.UniqueId, PetRowComparer.Instance));
        UiStats.List("toplama-envanter", PickPetInventory.Sync(
            details.FirstOrDefault(p => p.IsPickPet)?.Inventory ?? [],
            i => i.Slot));
        // Events are passed in reverse of World.PetEvents order, keyed by the (Utc, UniqueId,
        // Kind) tuple, so two events equal in all three share one key.
        UiStats.List("pet-olay", PetEvents.Sync(
            (World?.PetEvents ?? []).Reverse().ToList(),
            e => (e.Utc, e.UniqueId, e.Kind)));
        OnPropertyChanged(nameof(AttackPetStatus));
        OnPropertyChanged(nameof(PickPetStatus));
        OnPropertyChanged(nameof(PickPetText));
        OnPropertyChanged(nameof(ActivePetsSummary));
        OnPropertyChanged(nameof(ReadyPickPetItem));
    }

    public static bool PickupGuildStoreAvailable => true;

    public ObservableCollection<PickupRuleRow> PickupRuleRows
    {
        // Reading the collection is what first hooks it up, so a view bound to it always gets a
        // populated mirror.
        get { EnsurePickupMirror(); return _pickupRuleRows; }
    }

    private void EnsurePickupMirror()
    {
        // The flag keeps the handler from being subscribed twice; without it every read would add
        // another handler and rebuild the rows again.
        if (_pickupMirror) return;
        _pickupMirror = true;
        PickupRules.CollectionChanged += OnPickupRulesChanged;
        RebuildPickupRows();
    }

    private void RebuildPickupRows()
    {
        // Full rebuild: every row is recreated from PickupRules, so per-row view state is not
        // kept.
        _pickupRuleRows.Clear();
        foreach (var rule in PickupRules) _pickupRuleRows.Add(NewPickupRow(rule));
        // Settings nesnesi değiştiyse tercih görünümü ve Ez taslağı yeniden yüklenir.
        if (_pickupRowsFor != Settings)
        {
            _pickupRowsFor = Settings;
            NotifyPickupSettings();
            LoadEzDraft();
        }
        // Katalog henüz yüklenmediyse satırlar katalog gelince yerinde güncellenir.
        if (_refs is null && _pickupRuleRows.Count > 0) _ = RefreshPickupRowsWhenRefsReady();
    }

    private async Task RefreshPickupRowsWhenRefsReady()
    {
        // If RefsAsync returns null the rows stay as built; otherwise the rows present after the
        // await are refreshed, including ones from a later rebuild.
        var refs = await RefsAsync();
        if (refs is null) return;
        foreach (var row in _pickupRuleRows)
            row.Refresh(refs.Item(row.ItemId), PickupFilterPlan.Summary(refs, Settings, row.Rule));
    }

    private void OnPickupRulesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only an append at the end takes the fast path. With 3 rows, a rule added at index 3 is
        // appended, while an insert at index 1, a removal or a reset falls through to a full
        // rebuild.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is { } added &&
            e.NewStartingIndex == _pickupRuleRows.Count)
        {
            foreach (PickupRule rule in added) _pickupRuleRows.Add(NewPickupRow(rule));
            return;
        }
        RebuildPickupRows();
    }

    private PickupRuleRow NewPickupRow(PickupRule rule)
    {
        // Each row gets OnPickupRowChanged as its callback, so edits made in the grid recompute
        // that row's summary.
        var row = new PickupRuleRow(rule, _refs?.Item(rule.ItemId), OnPickupRowChanged);
        row.SetSummary(PickupFilterPlan.Summary(_refs, Settings, rule));
        return row;
    }

    private void OnPickupRowChanged(PickupRuleRow row, string message)
    {
        row.SetSummary(PickupFilterPlan.Summary(_refs, Settings, row.Rule));
        // An empty message leaves the current status text untouched.
        if (message.Length > 0) PickupStatus = message;
    }

    private void NotifyPickupSettings()
    {
        OnPropertyChanged(nameof(PickupEnabled));
        OnPropertyChanged(nameof(PickupStopped));
        OnPropertyChanged(nameof(PickOtherPlayersItems));
        OnPropertyChanged(nameof(PickOnlyVerified));
    }

    public bool PickupEnabled
    {
        get => Settings.Pickup.Enabled;
        set
        {
            // Equal values return early, so no change notifications fire; PickupStopped is also
            // raised because it is the inverse of this flag.
            if (Settings.Pickup.Enabled == value) return;
            Settings.Pickup.Enabled = value;
            OnPropertyChanged(nameof(PickupEnabled));
            OnPropertyChanged(nameof(PickupStopped));
        }
    }

    public bool PickupStopped
    {
        get => !Settings.Pickup.Enabled;
        set => PickupEnabled = !value;
    }

    public bool PickOtherPlayersItems
    {
        get => !Settings.Pickup.OnlyMine;
        // Routing through PickOnlyVerified lets that setter raise both properties.
        set => PickOnlyVerified = !value;
    }

    public bool PickOnlyVerified
    {
        get => Settings.Pickup.OnlyMine;
        set
        {
            if (Settings.Pickup.OnlyMine == value) return;
            Settings.Pickup.OnlyMine = value;
            OnPropertyChanged(nameof(PickOnlyVerified));
            OnPropertyChanged(nameof(PickOtherPlayersItems));
        }
    }

    public IReadOnlyList<PickupSearchKind> PickupSearchKinds { get; }

    public IReadOnlyList<int> PickupSearchDegrees { get; }

    public PickupSearchKind PickupSearchType
    {
        // Falls back to the first kind lazily, and a null assignment does the same, so
        // PickupSearchKinds must hold at least one entry.
        get => _pickupSearchType ??= PickupSearchKinds[0];
        set => SetProperty(ref _pickupSearchType, value ?? PickupSearchKinds[0]);
    }

    public ObservableCollection<ItemChoice> PickupSearchResults { get; }

    [RelayCommand]
    private async Task SearchPickupItems()
    {
        var kind = PickupSearchType;
        var text = PickupSearchText.Trim();
        // The search is refused only when all three are empty. "a" with Special 0 and degree 0 is
        // refused, while "a" with degree 5 goes ahead and still filters by that text.
        if (text.Length < 2 && kind.Special == 0 && PickupSearchDegree == 0)
        {
            PickupStatus = "Aramak için en az 2 karakter yazın ya da bir tür/derece seçin.";
            return;
        }
        PickupStatus = "Eşya listesi Media.pk2'den okunuyor…";
        List<ItemChoice> matches;
        if (await RefsAsync() is not { } refs)
        {
            PickupStatus = "Media.pk2 referans verisi okunamadı; arama yapılamadı.";
            return;
        }
        // The choice list is built once on the thread pool and cached in _items; an empty cache
        // triggers the build.
        if (_items.Count == 0) _items = await Task.Run(() => BuildChoices(refs));
        matches = SearchPickupChoices(_items, refs, text, kind, PickupSearchDegree).ToList();
        PickupSearchResults.Clear();
        // At most 300 results are shown, while the status reports the full match count.
        foreach (var m in matches.Take(300)) PickupSearchResults.Add(m);
        PickupStatus = $"{matches.Count} sonuç{(matches.Count > 300 ? " (ilk 300 gösteriliyor)" : "")}. Seçip 'Filtreye ekle' ya da çift tıklayın.";
    }

    /// <summary>
    /// Empty text matches every item; names compare culture-aware and code names ordinally, both
    /// ignoring case. Items unknown to refs or marked gold are dropped, degree 0 means any degree,
    /// and results are sorted by name in the current culture.
    /// </summary>
    internal static IEnumerable<ItemChoice> SearchPickupChoices(
        IEnumerable<ItemChoice> items, RefData refs, string text, PickupSearchKind kind, int degree)
        => items.Where(i =>
                (text.Length == 0 || i.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
                    i.CodeName.Contains(text, StringComparison.OrdinalIgnoreCase)) &&
                refs.Item(i.Id) is { IsGold: false } item &&
                kind.Matches(item) &&
                (degree == 0 || item.Degree == degree))
            .OrderBy(i => i.Name, StringComparer.CurrentCulture);

    [RelayCommand]
    private void ClearPickupSearch()
    {
        PickupSearchText = string.Empty;
        PickupSearchResults.Clear();
        PickupStatus = "Arama listesi temizlendi (filtre kuralları değişmedi).";
    }

    public void AddPickupItems(IEnumerable<ItemChoice> choices)
    {
        var added = new List<string>();
        var guildHints = new List<string>();
        foreach (var item in choices)
        {
            // The rule is added before the next choice is checked, so a duplicate inside the same
            // selection is also skipped.
            if (Settings.Pickup.Rules.Any(r => r.ItemId == item.Id)) continue; // Aynı eşya zaten filtrede
            Settings.Pickup.Rules.Add(new PickupRule
            {
                ItemId = item.Id,
                CodeName = item.CodeName,
                Name = item.Name,
                Level = item.ReqLevel,
                Pickup = true,
                Icon = item.Icon,
            });
            added.Add(item.Name);
            // IsSox items are counted so the status can add a note about them.
            if (item.IsSox) guildHints.Add(item.Name);
        }
        if (added.Count == 0)
        {
            PickupStatus = "Eklenecek yeni eşya yok (seçim boş ya da hepsi zaten filtrede).";
            return;
        }
        RefreshLists();
        // Up to five names are listed, followed by an ellipsis if more were added.
        PickupStatus = $"{added.Count} eşya filtreye eklendi (Topla işaretli): {string.Join(", ", added.Take(5))}{(added.Count > 5 ? " …" : "")}." +
            (guildHints.Count > 0
                ? $" SOX olarak tanınan {guildHints.Count} eşyaya satış/depolama/atma hiçbir zaman uygulanmaz."
                : "") +
            " Kalıcı olması için 'Ayarları Kaydet'.";
    }

    public void RemovePickupRows(IEnumerable<PickupRuleRow> rows)
    {
        var selected = rows.ToList();
        if (selected.Count == 0)
        {
            PickupStatus = "Önce tablodan satır seçin.";
            return;
        }
        // Removal goes by rule reference, so each row takes out exactly its own rule object.
        foreach (var row in selected) Settings.Pickup.Rules.Remove(row.Rule);
        RefreshLists();
        PickupStatus = $"{selected.Count} satır kaldırıldı. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    public void SetPickupColumn(IEnumerable<PickupRuleRow> rows, string column, bool value)
    {
        var selected = rows.ToList();
        if (selected.Count == 0)
        {
            PickupStatus = "Önce tablodan satır seçin (Ctrl/Shift ile birden çok).";
            return;
        }
        var changed = 0;
        foreach (var row in selected)
        {
            // Flags are read before and after the set, because the count reports only rows whose
            // value actually changed.
            var before = Flag(row, column);
            switch (column)
            {
                case "Pickup": row.Pickup = value; break;
                case "Pet": row.Pet = value; break;
                case "Sell": row.Sell = value; break;
                case "Store": row.Store = value; break;
                case "Withdraw": row.Withdraw = value; break;
                case "Drop": row.Drop = value; break;
                case "Sound": row.Sound = value; break;
                // An unknown column returns on the first row without any status update.
                default: return;
            }
            if (Flag(row, column) != before) changed++;
        }
        // Counts IsSox rows when Sell, Store or Drop is being turned on, which the status reports
        // as unchanged.
        var sox = selected.Count(r => r.IsSox && value && column is "Sell" or "Store" or "Drop");
        PickupStatus = $"{selected.Count} satırda '{PickupRuleRow.ColumnText(column)}' = {(value ? "Evet" : "Hayır")} ({changed} değişti" +
                       (sox > 0 ? $"; {sox} SOX satırı değişmedi" : "") + "). Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// <summary>
    /// Any unrecognized column reads as false.
    /// </summary>
    private static bool Flag(PickupRuleRow row, string column) => column switch
    {
        "Pickup" => row.Pickup,
        "Pet" => row.Pet,
        "Sell" => row.Sell,
        "Store" => row.Store,
        "Withdraw" => row.Withdraw,
        "Drop" => row.Drop,
        "Sound" => row.Sound,
        _ => false,
    };

    public void SetPickupPriority(IEnumerable<PickupRuleRow> rows, int priority)
    {
        var selected = rows.ToList();
        foreach (var row in selected) row.Priority = priority;
        // The status shows the value clamped to 0–9, so a priority of 12 is reported as 9.
        PickupStatus = selected.Count == 0
            ? "Önce tablodan satır seçin."
            : $"{selected.Count} satırın önceliği {Math.Clamp(priority, 0, 9)}. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    [RelayCommand]
    private async Task UpdatePickupRecords()
    {
        if (await RefsAsync() is not { } refs)
        {
            PickupStatus = "Media.pk2 referans verisi okunamadı; kayıtlar güncellenmedi.";
            return;
        }
        int updated = 0;
        var missing = new List<string>();
        foreach (var rule in Settings.Pickup.Rules)
        {
            // Rules whose item is missing from refs are reported by name, or by their
            // invariant-culture id when the name is empty, and are left as they are.
            if (refs.Item(rule.ItemId) is not { } ri) { missing.Add(rule.Name.Length > 0 ? rule.Name : rule.ItemId.ToString(System.Globalization.CultureInfo.InvariantCulture)); continue; }
            // The level comes from ReqLevel1 only when ReqLevelType1 is not -1; otherwise it
            // becomes 0.
            var newLevel = ri.ReqLevelType1 != -1 ? ri.ReqLevel1 : 0;
            // Only name, code name, level and icon are rewritten; the action flags of the rule are
            // kept.
            if (rule.Name != ri.Name || rule.CodeName != ri.Code || rule.Level != newLevel || rule.Icon != ri.Icon)
            {
                rule.Name = ri.Name;
                rule.CodeName = ri.Code;
                rule.Level = newLevel;
                rule.Icon = ri.Icon;
                updated++;
            }
        }
        RefreshLists();
        PickupStatus = $"Kayıtlar güncellendi: {updated} satırın adı/seviyesi/simgesi yenilendi, kurallar korundu." +
                       (missing.Count > 0 ? $" Referans verisinde bulunmayan {missing.Count} satır: {string.Join(", ", missing.Take(5))}." : "");
    }

    [RelayCommand]
    private void ResetPickupFilter()
    {
        // No is the default button, and any answer other than Yes aborts.
        if (MessageBox.Show(
                "Toplama Filtresi'nin bütün ayarları (kural tablosu, Ez Filter ve Ayarlar sekmesi) varsayılana döndürülecek. Emin misiniz?",
                "Toplama Filtresi › Sıfırla", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        ResetPickupFilterConfirmed();
    }

    /// <summary>
    /// Separate from the dialog so the reset can run without a MessageBox; the whole Pickup object
    /// is replaced and nothing is saved.
    /// </summary>
    internal void ResetPickupFilterConfirmed()
    {
        Settings.Pickup = new();
        RefreshLists();
        // Property notifications and the Ez draft are refreshed because both read from the
        // replaced object.
        NotifyPickupSettings();
        LoadEzDraft();
        PickupStatus = "Toplama Filtresi varsayılana döndü (kaydedilmedi).";
    }

    // ---- Ez Filter ----

    public ObservableCollection<PickupEzRow> PickupEzRows
    {
        get { if (!_ezLoaded) LoadEzDraft(); return _pickupEzRows; }
    }

    private void LoadEzDraft()
    {
        // Marked loaded first so the PickupEzRows getter cannot re-enter this method.
        _ezLoaded = true;
        // Raising _ezSync mutes OnEzRowChanged while rows are created; the finally block restores
        // it even if building a row throws.
        _ezSync++;
        try
        {
            _pickupEzRows.Clear();
            foreach (var g in PickupGroups.All)
                _pickupEzRows.Add(new PickupEzRow(
                    g,
                    Settings.Pickup.Groups.FirstOrDefault(x => x.Group == g),
                    OnEzRowChanged));
        }
        finally { _ezSync--; }
        // The count reflects applied group rules in Settings, not the draft.
        var count = Settings.Pickup.Groups.Count(g => g.AnyAction);
        PickupEzStatus = count == 0
            ? "Uygulanan grup kuralı yok. Kutuları işaretleyip 'Onayla'ya basın."
            : $"Uygulanan grup kuralı: {count}.";
        OnEzAllChanged();
    }

    /// <summary>Taslak değişti — ayarlara dokunmaz; uygulamak yalnız 'Onayla' ile.</summary>
    private void OnEzRowChanged()
    {
        // Ignored while any bulk operation holds _ezSync above zero.
        if (_ezSync > 0) return;
        PickupEzStatus = "Taslak değişti; uygulamak için 'Onayla' (kalıcı olması için sonra 'Ayarları Kaydet').";
        OnEzAllChanged();
    }

    private void OnEzAllChanged()
    {
        OnPropertyChanged(nameof(EzAllPickup));
        OnPropertyChanged(nameof(EzAllPet));
        OnPropertyChanged(nameof(EzAllSell));
        OnPropertyChanged(nameof(EzAllStore));
    }

    public bool EzAllPickup
    {
        // All over an empty collection is true, so with no rows the header box reads as checked.
        get => PickupEzRows.All(r => r.Pickup);
        set => SetEzColumn(r => r.Pickup = value);
    }

    public bool EzAllPet
    {
        get => PickupEzRows.All(r => r.Pet);
        set => SetEzColumn(r => r.Pet = value);
    }

    public bool EzAllSell
    {
        get => PickupEzRows.All(r => r.Sell);
        set => SetEzColumn(r => r.Sell = value);
    }

    public bool EzAllStore
    {
        // Only rows with StoreAllowed decide this value, while the setter is applied to every row.
        get => PickupEzRows.Where(r => r.StoreAllowed).All(r => r.Store);
        set => SetEzColumn(r => r.Store = value);
    }

    private void SetEzColumn(Action<PickupEzRow> apply)
    {
        // Per-row callbacks are muted during the loop, then a single OnEzRowChanged runs
        // afterwards.
        _ezSync++;
        try { foreach (var r in PickupEzRows) apply(r); }
        finally { _ezSync--; }
        OnEzRowChanged();
    }

    [RelayCommand]
    private void ApplyEzFilter()
    {
        // Only rows with some action become group rules.
        var proposed = PickupEzRows.Where(r => r.AnyAction).Select(r => r.ToRule()).ToList();
        // Validation runs on a separate settings object built with AllowAssetActions true instead
        // of the live value; any message Validate adds blocks the apply.
        var ghost = new PickupSettings { AllowAssetActions = true, Groups = proposed };
        var review = new List<string>();
        ghost.Validate(review);
        if (review.Count > 0)
        {
            PickupEzStatus = "Uygulanmadı: " + string.Join(" ", review);
            return;
        }
        Settings.Pickup.Groups = proposed;
        // Row summaries depend on Settings, so they are recomputed after the groups change.
        foreach (var row in _pickupRuleRows) row.SetSummary(PickupFilterPlan.Summary(_refs, Settings, row.Rule));
        // GuildStore counts as an asset action here, alongside Sell and Store.
        var hasAssetEffect = proposed.Any(r => r.Sell || r.Store || r.GuildStore);
        PickupEzStatus =
            $"Ez Filter uygulandı: {proposed.Count} grup kuralı. Eşyanın kendi satırı varsa grup kuralı ona uygulanmaz." +
            (hasAssetEffect && !Settings.Pickup.AllowAssetActions
                ? " Sat/Depola için Toplama Filtresi'nde 'satış/depo/guild aktarımına izin ver' de açılmalı."
                : "") +
            " Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// <summary>Taslağı boşaltır; uygulanmış grup kuralları 'Onayla'ya basılana kadar kalır.</summary>
    [RelayCommand]
    private void ClearEzFilter()
    {
        _ezSync++;
        // Only the draft rows are cleared; Settings.Pickup.Groups stays as it is until the next
        // apply.
        try { foreach (var r in PickupEzRows) r.ClearAll(); }
        finally { _ezSync--; }
        OnEzAllChanged();
        PickupEzStatus = "Taslak temizlendi; uygulanmış grup kurallarını kaldırmak için 'Onayla'.";
    }

    public ObservableCollection<PickupGroundRow> PickupGroundRows { get; }

    [RelayCommand]
    public void RefreshPickupGround()
    {
        // Cleared first so stale rows also disappear on the early returns below.
        PickupGroundRows.Clear();
        // Requires a World snapshot with a non-null Character.
        if (World is not { Character: not null } snap)
        {
            PickupGroundStatus = "Canlı veri yok: oturum dünyada değil.";
            return;
        }
        if (_refs is not { } refs)
        {
            PickupGroundStatus = "Media.pk2 referans verisi yükleniyor; birazdan 'Yenile'.";
            // Starts loading the reference data without awaiting it; the user has to refresh again
            // to see rows.
            _ = RefsAsync();
            return;
        }
        foreach (var row in PickupGroundRowsOf(Settings.Pickup, refs, snap))
            PickupGroundRows.Add(row);
        // Ownership counts as known when the snapshot has a PlayerJid or any PickupGround entries.
        bool ownersKnown = snap.PlayerJid is not null || snap.PickupGround.Count > 0;
        PickupGroundStatus =
            $"{snap.Utc.ToLocalTime():HH:mm:ss} görüntüsü: yerde {PickupGroundRows.Count} eşya, alınacak {PickupGroundRows.Count(r => r.Wanted)}." +
            (ownersKnown ? "" : " Bu görüntüde sahip kimliği yok (Worker yaması bekleniyor): sahiplik 'bilinmiyor' gösterilir.");
    }
}
