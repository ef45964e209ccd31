/*
 * Backs an account-panel tab that edits one account's pickup rules. It reads the stored
 * PickupSettings through ProfileBotSettingsAccess, keeps a cloned draft with a matching list of
 * PickupRuleRow view rows, and compares draft to base to drive HasChanges. Loading waits until the
 * tab is visible, and item data from the profile directory's Media.pk2 is parsed in the background
 * through a process-wide task cache; row details and summaries are refreshed once it arrives.
 * Edits come from row checkboxes, bulk column setting, removal, item search-and-add, and a
 * preview-then-apply import from other profiles or this account's settings history. Saving is
 * refused while an open bot window has unsaved changes, otherwise writes against the last known
 * stored JSON, and may then forward the saved settings to a running session depending on
 * ProfileBotSettingsAccess.Decide.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// "Toplama Filtresi" sekmesi: hesabın Ez Filter toplama kurallarını (<see cref="PickupSettings"/>) yönetir.
/// Eşya satırları (<see cref="PickupRuleRow"/>) Toplama/Pet/Sat/Depola/Guild alanlarıyla gösterilir; ekleme
/// Media.pk2'den okunan eşya listesinde aramayla yapılır. Kayıt <see cref="ProfileBotSettingsAccess"/> üzerinden
/// yapılır; oturum çalışıyorsa kayıtlı ayar çalışan oturuma da gönderilir.
/// </summary>
public sealed partial class AccountPickupFilterViewModel : ObservableObject, IAccountPanelTab, IAccountPanelSavable
{
    // tr-TR biçimlendirmenin tek kaynağı; sayım metinleri ve tarih gösterimi için kullanılır.
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // Aynı Media.pk2 dizini için tüm sekmeler tek ayrıştırma görevini paylaşır.
    private static readonly object RefsGate = new();
    /// <summary>
    /// Keys are compared case-insensitively, so directory paths that differ only in letter case
    /// share one parse task. Access is guarded by RefsGate, and an entry is removed again when its
    /// load ends with null.
    /// </summary>
    private static readonly Dictionary<string, Task<RefData?>> RefsByDirectory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Public constructor used by the panel: it wires the real open-bot-window probe and passes a
    /// null loader, which selects the shared Media.pk2 loader.
    /// </summary>
    public AccountPickupFilterViewModel(AccountPanelServices services)
        : this(services, OpenBotWindowsProbe.Instance, null)
    {
    }

    /// <summary>
    /// Accepts the window probe and the refs loader so both can be substituted; a null loader falls
    /// back to LoadRefsShared.
    /// </summary>
    internal AccountPickupFilterViewModel(AccountPanelServices services, IBotWindowSettingsProbe botWindows, Func<string, Task<RefData?>>? refsLoader)
    {
        Services = services;
        _access = new ProfileBotSettingsAccess(services.Db, services.Hub);
        _botWindows = botWindows;
        _refsLoader = refsLoader ?? LoadRefsShared;
        // Property initializers run before this body, so KindFilters, ActionFilters and
        // ImportModes are already filled here; each selection starts on the first entry, and
        // KindFilters[0] is the all-kinds entry.
        _selectedKind = KindFilters[0];
        _selectedAction = ActionFilters[0];
        _selectedImportMode = ImportModes[0];
    }

    public AccountPanelServices Services { get; }

    public string Header => "Toplama Filtresi";

    /// <summary>
    /// The panel host's dirty flag simply mirrors HasChanges.
    /// </summary>
    public bool IsDirty => HasChanges;

    /// <summary>Guild sütunu ve Guild eylem filtresi yalnız bot penceresinde Guild deposu kullanılabiliyorsa gösterilir
    /// (bkz. <see cref="BotWindowViewModel.PickupGuildStoreAvailable"/>).</summary>
    public static bool GuildColumnVisible => BotWindowViewModel.PickupGuildStoreAvailable;

    // ── durum ──────────────────────────────────────────────────────────
    private readonly ProfileBotSettingsAccess _access;
    private readonly IBotWindowSettingsProbe _botWindows;
    /// <summary>
    /// Called with a directory path; it yields null when the item data cannot be read.
    /// </summary>
    private readonly Func<string, Task<RefData?>> _refsLoader;
    private PickupSettings? _base;            // ekranın dayandığı kayıtlı (depodaki) içerik
    private string? _baseJson;                // kayıttaki içeriğin son bilinen metni (ezme kontrolü için)
    private PickupSettings? _draft;           // düzenlenen taslak
    // Satır özetleri için taslağı saran ayar nesnesi.
    private BotSettings _summarySettings = new();
    private readonly List<PickupRuleRow> _allRows = [];      // _draft.Rules ile aynı boyut ve sırada
    private RefData? _refs;
    private string? _refsDirectory;
    /// <summary>
    /// Picker entries built from every item in _refs on the first add search; reset to null
    /// whenever the refs directory changes.
    /// </summary>
    private IReadOnlyList<ItemChoice>? _choices;
    private bool _shown;                      // sekme görünür mü
    private bool _loadPending;                // hesap, sekme görünmeden seçildi → ilk görünmede yükle
    private int _bulk;                        // >0 iken checkbox düzenlemesi toplu işaretlemenin parçası: satır başına mesaj yazılmaz
    private PickupImportPlan? _plan;          // gösterilen içeri aktarım önizlemesi
    private PickupSettings? _planBase;        // önizlemenin üretildiği taslak kopyası; uygulanmadan değiştiyse önizleme yenilenir

    /// <summary>
    /// Set only through Load, which also moves the PropertyChanged subscription from the old
    /// account to the new one.
    /// </summary>
    [ObservableProperty] private AccountRowViewModel? _account;

    /// <summary>Ekrandaki içerik kayıtlı hâlden farklı.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private bool _hasChanges;

    /// <summary>Hesabın kayıtlı ayarı okunabildiyse düzenlenebilir (varsayılanın sessizce üzerine yazılmasın diye).</summary>
    [ObservableProperty] private bool _canEdit;

    /// <summary>
    /// True only while SaveCore awaits a live send; SaveCore and SaveForSwitch both refuse to start
    /// while it is set.
    /// </summary>
    [ObservableProperty] private bool _isSaving;

    /// <summary>Panel notu; <see cref="Notice"/> (tonu) ile birlikte set edilir.</summary>
    [ObservableProperty] private string _message = string.Empty;

    [ObservableProperty] private PickupPanelNotice _notice;

    /// <summary>Son Kaydet, açık ve kaydedilmemiş bot penceresi nedeniyle yazılmadı; sekmede bot
    /// penceresine git komutu gösterilir.</summary>
    [ObservableProperty] private bool _botWindowBlocked;

    /// <summary>Son Kaydet, kayıt başka yerde değiştiği için yazılmadı.</summary>
    [ObservableProperty] private bool _changedElsewhere;

    /// <summary>
    /// Describes where a save will go (stored settings only, or also the running session); rebuilt
    /// by UpdateLiveText from ProfileBotSettingsAccess.Decide.
    /// </summary>
    [ObservableProperty] private string _liveText = string.Empty;

    /// <summary>
    /// The currently visible subset of _allRows; ApplyFilter replaces the whole list instead of
    /// mutating it, so bindings always receive a new instance.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PickupRuleRow> _rows = Array.Empty<PickupRuleRow>();

    [ObservableProperty] private string _countText = string.Empty;

    /// <summary>Eşya dizini durumu: null yükleniyor, false okunamadı, true hazır.</summary>
    [ObservableProperty] private bool? _refsAvailable;

    /// <summary>Liste arama anahtarı (ad/kod); değiştikçe filtre yeniden uygulanır (bkz. <see cref="ApplyFilter"/>).</summary>
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Kind and action selections are combined with SearchText in ApplyFilter; a null value there
    /// falls back to the all-kinds entry and the All action.
    /// </summary>
    [ObservableProperty] private PickupSearchKind _selectedKind;
    [ObservableProperty] private PickupActionFilterOption _selectedAction;

    /// <summary>
    /// Each of the three filter inputs reapplies the filter immediately, unless AddItems has raised
    /// _filterSync while resetting them.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedKindChanged(PickupSearchKind value) => ApplyFilter();

    partial void OnSelectedActionChanged(PickupActionFilterOption value) => ApplyFilter();

    /// <summary>Arama, tür ve eylem birlikte sıfırlanırken filtrenin her birinde yeniden
    /// uygulanmasını önler.</summary>
    private int _filterSync;

    /// <summary>
    /// Order is the all-kinds entry, one entry per PickupGroups value, then accessory and ungrouped
    /// entries; the third argument is the Special mode, which ApplyFilter tests against zero and
    /// against PickupSearchKind.All.
    /// </summary>
    public IReadOnlyList<PickupSearchKind> KindFilters { get; } =
    [
        new PickupSearchKind("Tüm türler", null, PickupSearchKind.All),
        .. PickupGroups.All.Select(g => new PickupSearchKind(PickupGroupNames.Label(g), g, PickupSearchKind.OnlyGroup)),
        new PickupSearchKind("Aksesuar", null, PickupSearchKind.Accessory),
        new PickupSearchKind("Diğer (grupsuz)", null, PickupSearchKind.Other),
    ];

    /// <summary>
    /// The guild-store action option is dropped when GuildColumnVisible is false; the list is built
    /// once per instance.
    /// </summary>
    public IReadOnlyList<PickupActionFilterOption> ActionFilters { get; } =
        PickupPanelLogic.ActionFilters.Where(o => o.Value != PickupActionFilter.GuildStore || GuildColumnVisible).ToList();

    // Eşya seçici: ad/kod ile ara, seçip ekle — liste Media.pk2 dizinine dayanır.
    public const int MaxAddResults = 200;
    [ObservableProperty] private string _addSearchText = string.Empty;
    [ObservableProperty] private string _addStatus = string.Empty;
    public ObservableCollection<ItemChoice> AddResults { get; } = new();
    /// <summary>
    /// Expose the unfiltered row list and the draft inside the assembly without copying them.
    /// </summary>
    internal IReadOnlyList<PickupRuleRow> AllRows => _allRows;
    internal PickupSettings? Draft => _draft;

    /// <summary>Seçili hesabı bağlar; sekme görünürse hemen, değilse ilk görünmede yükler.</summary>
    public void Load(AccountRowViewModel? account)
    {
        // Önceki hesabın değişiklik bildiriminden ayrıl.
        if (Account is { } previous)
        {
            // Unsubscribing before Account is replaced keeps the previous account's changes from
            // refreshing this tab's live text.
            previous.PropertyChanged -= OnAccountChanged;
        }

        Account = account;
        if (account is not null)
        {
            account.PropertyChanged += OnAccountChanged;
        }

        // Everything tied to the previous account is reset before anything is read, so a deferred
        // or failed load never shows the old account's rules, and CanEdit=false blocks edits until
        // LoadNow succeeds.
        ClearTransient();
        _base = null;
        _draft = null;
        _baseJson = null;
        _allRows.Clear();
        CanEdit = false;
        ApplyFilter();
        UpdateDirty();
        // Import sources stay empty until a successful LoadNow rebuilds them.
        ImportSources = [];

        if (account is null)
        {
            _loadPending = false;
            LiveText = string.Empty;
            return;
        }

        // Reading the store is deferred while the tab is hidden; SetVisible performs the load on
        // the next show.
        if (_shown)
        {
            LoadNow();
        }
        else
        {
            _loadPending = true;
        }
    }

    [RelayCommand]
    public void Discard()
    {
        // Without a stored base (nothing loaded, or the read failed) there is nothing to revert
        // to.
        if (_base is null)
        {
            return;
        }

        // A clone is used so later draft edits cannot alter _base, which UpdateDirty compares
        // against.
        SetDraft(PickupPanelLogic.Clone(_base));
        ClearImport();
        BotWindowBlocked = ChangedElsewhere = false;
        Say("Kaydedilmemiş değişiklikler atıldı.", PickupPanelNotice.Info);
    }

    /// <summary>Sekme görünürlüğü: bekleyen yüklemeyi yapar; değişiklik yoksa ve kayıt başka yerde
    /// değiştiyse yeniden yükler.</summary>
    public void SetVisible(bool visible)
    {
        // _shown is recorded even when hiding, so a Load call made while hidden defers its read.
        _shown = visible;
        if (!visible || Account is null)
        {
            return;
        }

        if (_loadPending)
        {
            LoadNow();
        }
        else if (!HasChanges && _base is not null)
        {
            // Kayıtlı ayar başka bir yerde değiştiyse bayat taslak gösterilmesin ve sonraki Kaydet onu ezmesin.
            var stored = CurrentStoredPickupJson();
            // An unreadable stored value (null) does not trigger a reload.
            if (stored is not null && stored != _baseJson)
            {
                LoadNow();
            }
        }

        UpdateLiveText();
    }

    /// <summary>Sekme şu an görünür mü.</summary>
    public bool IsShown => _shown;

    /// <summary>Oturum/etkin-profil göstergesi hesap her değiştiğinde tazelenir.</summary>
    private void OnAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change on the account, such as session state, refreshes the live text, but
        // only while the tab is visible; SetVisible refreshes it on the next show.
        if (_shown)
        {
            UpdateLiveText();
        }
    }

    [RelayCommand]
    private void Reload()
    {
        if (Account is null)
        {
            return;
        }

        // LoadNow clears messages first, so this note is set afterwards and is not wiped.
        LoadNow();
        Say("Kayıtlı Toplama ayarı yeniden yüklendi.", PickupPanelNotice.Info);
    }

    private void LoadNow()
    {
        // Cleared first so a later SetVisible does not run a second load.
        _loadPending = false;
        if (Account is not { } row)
        {
            return;
        }

        ClearTransient();
        // ItemIcons is pointed at this profile's directory before any row is built.
        ItemIcons.Use(row.Profile.SilkroadDirectory);

        // ReadPickup returns either the settings or a problem text; the problem text is embedded
        // in the error message below.
        var (pickup, problem) = _access.ReadPickup(row.Id);
        if (pickup is null)
        {
            // All state is cleared the same way as in Load, so no stale draft remains editable
            // after a failed read.
            _base = null;
            _draft = null;
            _baseJson = null;
            _allRows.Clear();
            CanEdit = false;
            ApplyFilter();
            UpdateDirty();
            Say("Bu hesabın kayıtlı bot ayarı okunamadı (" + problem + "). Toplama Filtresi düzenlemeye kapalı (varsayılanla üzerine yazılmaz); bot penceresinde kontrol edin.", PickupPanelNotice.Error);
            UpdateLiveText();
            return;
        }

        _base = pickup;
        // _baseJson snapshots the stored content as text; SetVisible compares fresh reads against
        // it and SaveStored passes it as the expected stored value.
        _baseJson = PickupPanelLogic.Json(pickup);
        CanEdit = true;
        // The draft is a separate clone of the base, so edits count as changes only when
        // SameContent finds a difference.
        SetDraft(PickupPanelLogic.Clone(pickup));
        RebuildImportSources();
        UpdateLiveText();
        // Item data loads without being awaited: rows are first built without item info, and
        // EnsureRefsAsync refreshes them when parsing finishes.
        _ = EnsureRefsAsync(row.Profile.SilkroadDirectory);
    }

    /// <summary>Kayıttaki güncel toplama bölümü (okunamazsa null).</summary>
    private string? CurrentStoredPickupJson()
    {
        if (Account is not { } acc)
        {
            return null;
        }

        // Reads the store on every call, so the result reflects writes made elsewhere since the
        // last load.
        var (pickup, _) = _access.ReadPickup(acc.Id);
        return pickup is null ? null : PickupPanelLogic.Json(pickup);
    }

    private void SetDraft(PickupSettings draft)
    {
        _draft = draft;
        // Row summaries read options such as AllowAssetActions from _summarySettings, so it must
        // wrap the same draft object that the option setters write into.
        _summarySettings = new BotSettings { Pickup = draft };
        _allRows.Clear();
        // One row per rule in rule order, keeping _allRows index-aligned with _draft.Rules.
        foreach (var rule in draft.Rules)
        {
            _allRows.Add(NewRow(rule));
        }

        ApplyFilter();
        // The three option bindings read from the replaced draft, so they are notified explicitly.
        NotifyOptions();
        UpdateDirty();
    }

    private PickupRuleRow NewRow(PickupRule rule)
    {
        // _refs may still be null while loading; the row then starts without item details until
        // EnsureRefsAsync refreshes it. OnRowChanged is handed to the row as its change callback.
        var row = new PickupRuleRow(rule, _refs?.Item(rule.ItemId), OnRowChanged);
        row.SetSummary(PickupFilterPlan.Summary(_refs, _summarySettings, rule));
        return row;
    }

    private void OnRowChanged(PickupRuleRow row, string message)
    {
        // The summary is refreshed even during bulk edits; only the message and the dirty check
        // wait for SetColumn, which calls UpdateDirty once at the end.
        row.SetSummary(PickupFilterPlan.Summary(_refs, _summarySettings, row.Rule));
        if (_bulk > 0)
        {
            return;
        }

        // An empty message means the row change needs no panel note.
        if (message.Length > 0)
        {
            Say(message, PickupPanelNotice.Info);
        }

        UpdateDirty();
    }

    /// <summary>
    /// False when either side is missing, so an unloaded or unreadable account never counts as
    /// dirty, and SaveForSwitch returns null for it.
    /// </summary>
    private void UpdateDirty() => HasChanges = _draft is not null && _base is not null && !PickupPanelLogic.SameContent(_draft, _base);

    private void ClearTransient()
    {
        Message = string.Empty;
        Notice = PickupPanelNotice.None;
        BotWindowBlocked = ChangedElsewhere = false;
        // Any import preview is dropped because it was computed against the previous draft.
        ClearImport();
        AddResults.Clear();
        AddStatus = string.Empty;
    }

    private void Say(string text, PickupPanelNotice notice)
    {
        Message = text;
        Notice = notice;
    }

    // ── UI bağları ─────────────────────────────────────────────────────
    public bool PickupEnabled { get => _draft?.Enabled ?? false; set => SetOption(_draft?.Enabled, value, d => d.Enabled = value); }
    public bool PickupGold { get => _draft?.PickupGold ?? false; set => SetOption(_draft?.PickupGold, value, d => d.PickupGold = value); }

    public bool AllowAssetActions
    {
        get => _draft?.AllowAssetActions ?? false;
        set
        {
            // Ana izin değişince satır özetleri yeniden üretilir.
            if (!SetOption(_draft?.AllowAssetActions, value, d => d.AllowAssetActions = value))
            {
                return;
            }

            // Every row summary depends on this permission, including rows hidden by the current
            // filter, so all of _allRows are refreshed, not only Rows.
            foreach (var row in _allRows)
            {
                row.SetSummary(PickupFilterPlan.Summary(_refs, _summarySettings, row.Rule));
            }

            // The warning is shown only when the permission is turned on; turning it off leaves
            // the current message.
            if (value)
            {
                Say("Sat/Depola/Guilde aktar/Yere at kuralları kaydedildikten sonra şehir turunda uygulanır (SOX ve kuşanılmış eşya hiçbir zaman).", PickupPanelNotice.Warning);
            }
        }
    }

    /// <summary>Bool seçeneği taslağa yazar; değişiklik olduysa true döner.</summary>
    private bool SetOption(bool? current, bool value, Action<PickupSettings> apply, [CallerMemberName] string name = "")
    {
        // [CallerMemberName] fills name with the calling property, e.g. PickupGold, so the
        // matching binding is notified on both paths.
        if (_draft is null || !CanEdit || current == value)
        {
            OnPropertyChanged(name);
            return false;
        }

        apply(_draft);
        OnPropertyChanged(name);
        UpdateDirty();
        return true;
    }

    private void NotifyOptions()
    {
        OnPropertyChanged(nameof(PickupEnabled));
        OnPropertyChanged(nameof(PickupGold));
        OnPropertyChanged(nameof(AllowAssetActions));
    }

    // ── liste & filtre ─────────────────────────────────────────────────
    private void ApplyFilter()
    {
        // AddItems raises this counter while resetting the three filter inputs, then calls
        // ApplyFilter once itself.
        if (_filterSync > 0)
        {
            return;
        }

        // Fallbacks cover null selections from the bindings; when text, kind and action are all at
        // their defaults, every row is copied without matching.
        var kind = SelectedKind ?? KindFilters[0];
        var action = SelectedAction?.Value ?? PickupActionFilter.All;
        var text = SearchText?.Trim() ?? string.Empty;
        // A new list is built on both paths, so Rows always receives a fresh instance.
        Rows = text.Length == 0 && kind.Special == 0 && action == PickupActionFilter.All
            ? [.. _allRows]
            : [.. _allRows.Where(r => PickupPanelLogic.Matches(r.Rule, r.Ref, text, kind, action))];

        // Formatting with the tr-TR culture groups counts the Turkish way, e.g. 1234 becomes
        // "1.234".
        var countText = string.Create(
            Tr,
            $"{Rows.Count:N0} / {_allRows.Count:N0} kural gösteriliyor");
        // Only kind filters depend on item data; text and action filters still work while it
        // loads.
        if (kind.Special != PickupSearchKind.All && RefsAvailable != true)
        {
            // Tür filtreleri Media.pk2 dizinine dayanır; okunamadıysa satırlar bilinmiyor diye dışarıda
            // kaldığı için boş liste "eşleşme yok" gibi okunmasın.
            countText += RefsAvailable is null ? " · tür bilgisi yükleniyor" : " · tür bilgisi yok (Media.pk2 okunamadı)";
        }

        CountText = countText;
    }

    /// <summary>Tabloda seçili satırları taslaktan çıkarır; seçim yoksa yalnız uyarı verir.</summary>
    public void RemoveRows(IEnumerable<PickupRuleRow> rows)
    {
        // Distinct drops a row selected twice, so the reported count matches the rows removed.
        var targets = rows.Distinct().ToList();
        if (_draft is null || !CanEdit)
        {
            return;
        }

        if (targets.Count == 0)
        {
            Say("Önce tablodan satır seçin (Ctrl/Shift ile birden çok).", PickupPanelNotice.Info);
            return;
        }

        // Rules are matched by reference, not by content, so two rules with equal content stay
        // distinct and only the selected objects leave the draft.
        var ruleSet = new HashSet<PickupRule>(targets.Select(r => r.Rule), ReferenceEqualityComparer.Instance);
        _draft.Rules.RemoveAll(ruleSet.Contains);
        var rowSet = new HashSet<PickupRuleRow>(targets);
        // Both lists are filtered by the same selection, keeping _allRows aligned with
        // _draft.Rules.
        _allRows.RemoveAll(rowSet.Contains);
        ApplyFilter();
        UpdateDirty();
        Say($"{targets.Count} satır kaldırıldı (kaydedilmedi).", PickupPanelNotice.Info);
    }

    /// <summary>Seçili satırların tek sütununu toplu ayarlar (Topla/Pet/Sat/Depola/Guild). Satır seçimi
    /// olmadan hiçbir şey değişmez.</summary>
    public void SetColumn(IEnumerable<PickupRuleRow> rows, string column, bool value)
    {
        // Materialized once because the selection is enumerated for the loop and again for the SOX
        // count.
        var targets = rows.ToList();
        if (_draft is null || !CanEdit)
        {
            return;
        }

        if (targets.Count == 0)
        {
            Say("Önce tablodan satır seçin (Ctrl/Shift ile birden çok).", PickupPanelNotice.Info);
            return;
        }

        var changed = 0;
        // Raising _bulk makes each row's change callback only refresh its summary; the finally
        // keeps the counter balanced if a setter throws.
        _bulk++;
        try
        {
            foreach (var row in targets)
            {
                // Comparing the flag before and after counts real changes; a row setter may leave
                // the value as it was, so changed can be less than the number of targets.
                var before = Flag(row, column);
                switch (column)
                {
                    case "Pickup":
                        row.Pickup = value;
                        break;
                    case "Pet":
                        row.Pet = value;
                        break;
                    case "Sell":
                        row.Sell = value;
                        break;
                    case "Store":
                        row.Store = value;
                        break;
                    case "GuildStore":
                        // When the guild column is hidden the method leaves without a message or
                        // dirty update.
                        if (!GuildColumnVisible)
                        {
                            return;
                        }
                        row.GuildStore = value;
                        break;
                    // An unknown column name also returns right away; Flag yields false for such
                    // names.
                    default:
                        return;
                }

                if (Flag(row, column) != before)
                {
                    changed++;
                }
            }
        }
        finally
        {
            _bulk--;
        }

        UpdateDirty();
        // Counts SOX rows among the targets only when turning Sell, Store or GuildStore on; "is"
        // binds tighter than &&, so the or-pattern applies to column alone.
        var soxSkipped = targets.Count(r => r.IsSox && value && column is "Sell" or "Store" or "GuildStore");
        Say(
            $"{targets.Count} satırda '{PickupRuleRow.ColumnText(column)}' = {(value ? "Evet" : "Hayır")} ({changed} değişti"
            + (soxSkipped > 0 ? $"; {soxSkipped} SOX satırı değişmedi" : string.Empty)
            + "; kaydedilmedi).",
            PickupPanelNotice.Info);
    }

    private static bool Flag(PickupRuleRow row, string column) => column switch
    {
        "Pickup" => row.Pickup,
        "Pet" => row.Pet,
        "Sell" => row.Sell,
        "Store" => row.Store,
        "GuildStore" => row.GuildStore,
        _ => false,
    };

    // ── eşya ekleme ────────────────────────────────────────────────────
    [RelayCommand]
    private async Task SearchAdd()
    {
        // Requires an account and an editable draft; the search itself does not touch the draft.
        if (Account is not { } row || !CanEdit)
        {
            return;
        }

        var text = AddSearchText.Trim();
        // Fewer than two characters after trimming, e.g. "a", only sets a hint and does not
        // search.
        if (text.Length < 2)
        {
            AddStatus = "Aramak için en az 2 karakter yazın (eşya adı ya da kod adı).";
            return;
        }

        AddStatus = "Eşya listesi Media.pk2'den okunuyor…";
        // Uses the same cache as the background load, so a search started during parsing waits for
        // that parse instead of starting another.
        var refs = await RefsForAsync(row.Profile.SilkroadDirectory);
        if (refs is null)
        {
            AddStatus = $"Media.pk2 okunamadı ({row.Profile.SilkroadDirectory}); eşya aranamadı.";
            return;
        }

        // Tam eşya listesi bir kez arka planda seçici satırlarına dönüştürülür; dizin değişince sıfırlanır.
        _choices ??= await Task.Run(() => refs.Items.Values.Select(PickupPanelLogic.Choice).ToList());
        // Matching uses the all-kinds entry, so the add search is independent of the table's kind
        // filter.
        var matches = BotWindowViewModel.SearchPickupChoices(_choices, refs, text, KindFilters[0], 0).ToList();
        // Earlier results are replaced, and at most MaxAddResults entries are added.
        AddResults.Clear();
        foreach (var choice in matches.Take(MaxAddResults))
        {
            AddResults.Add(choice);
        }

        AddStatus = string.Create(
            Tr,
            $"{matches.Count:N0} sonuç{(matches.Count > MaxAddResults ? $" (ilk {MaxAddResults})" : string.Empty)}. Seçip 'Ekle' ya da çift tıklayın; filtrede olan eşya eklenmez.");
    }

    [RelayCommand]
    private void ClearAdd()
    {
        AddSearchText = string.Empty;
        AddResults.Clear();
        AddStatus = string.Empty;
    }

    /// <summary>Seçilen eşyaları taslağa Pickup-alanı açık kuralları olarak ekler (zaten filtrede olanlar atlanır).</summary>
    public void AddItems(IEnumerable<ItemChoice> choices)
    {
        if (_draft is null || !CanEdit)
        {
            return;
        }

        // Materialized once because it is read by NewRules and again for the SOX count.
        var list = choices.ToList();
        // The returned rules are appended below to both the draft and the row list, in that order.
        var added = PickupPanelLogic.NewRules(_draft, list);
        if (added.Count == 0)
        {
            Say("Eklenecek yeni eşya yok (seçim boş ya da hepsi zaten filtrede).", PickupPanelNotice.Info);
            return;
        }

        var hidden = false;
        foreach (var rule in added)
        {
            _draft.Rules.Add(rule);
            var row = NewRow(rule);
            _allRows.Add(row);
            // hidden becomes true if any new rule would fail the current text, kind or action
            // filter.
            hidden |= !PickupPanelLogic.Matches(rule, row.Ref, SearchText, SelectedKind, SelectedAction.Value);
        }

        if (hidden)
        {
            // Eklenen eşya mevcut filtrede görünmeyecekse arama, tür ve eylem sıfırlanır; filtre
            // sonunda tek kez uygulanır.
            _filterSync++;
            try
            {
                SearchText = string.Empty;
                SelectedKind = KindFilters[0];
                SelectedAction = ActionFilters[0];
            }
            finally
            {
                _filterSync--;
            }
        }

        // Runs once here whether or not the filters were reset, so the new rows appear.
        ApplyFilter();
        UpdateDirty();
        // Uses the ids of chosen items flagged IsSox, counted only among rules actually added, so
        // a SOX item already in the filter is not counted.
        var soxIds = list.Where(c => c.IsSox).Select(c => c.Id).ToHashSet();
        var soxCount = added.Count(r => soxIds.Contains(r.ItemId));
        // At most five names are listed, with an ellipsis when more were added.
        Say($"{added.Count} eşya eklendi (Topla işaretli; kaydedilmedi): {string.Join(", ", added.Take(5).Select(r => r.Name))}{(added.Count > 5 ? " …" : string.Empty)}."
            + (soxCount > 0 ? $" SOX olarak tanınan {soxCount} eşyaya satış/depolama/atma hiçbir zaman uygulanmaz." : string.Empty), PickupPanelNotice.Info);
    }

    // ── kaydet ─────────────────────────────────────────────────────────
    [RelayCommand]
    private Task Save() => SaveCore(overwrite: false);

    /// <summary>
    /// Overwrite passes null as the expected stored JSON, so SavePickup writes without comparing
    /// against _baseJson.
    /// </summary>
    [RelayCommand]
    private Task Overwrite() => SaveCore(overwrite: true);

    /// <summary>
    /// Returned as the failure reason to SaveForSwitch callers when an open bot window holds
    /// unsaved changes.
    /// </summary>
    public const string BotWindowBlockedReason = "bu hesabın bot penceresi açık ve kaydedilmemiş değişiklikleri var; çakışmayı önlemek için buradan yazılmadı (değişikliği bot penceresinde yapın ya da oradaki değişiklikleri kaydedin/atın)";

    /// <summary>
    /// Returns either a failure reason, or the saved settings with message parts that callers
    /// extend with live-send notes.
    /// </summary>
    private (string? Fail, BotSettings? Saved, List<string> Parts) SaveStored(AccountRowViewModel row, bool overwrite)
    {
        BotWindowBlocked = ChangedElsewhere = false;
        // The probe gets the currently stored JSON along with the account id; its result says
        // whether a window is open and whether it has unsaved changes.
        var window = _botWindows.StateOf(row.Id, Services.Db.GetBotSettingsJson(row.Id));
        if (window.Unsaved)
        {
            // Açık ve kaydedilmemiş bot penceresi varken buradan yazmak, pencerenin sonraki kaydıyla
            // bu değişikliğin kaybolmasına yol açar.
            BotWindowBlocked = true;
            Say("Kaydedilmedi: bu hesabın bot penceresi açık ve kaydedilmemiş değişiklikleri var; çakışmayı önlemek için buradan yazılmadı (değişikliği bot penceresinde yapın ya da oradaki değişiklikleri kaydedin/atın). ('Bot penceresine git')", PickupPanelNotice.Warning);
            return (BotWindowBlockedReason, null, []);
        }

        // Without overwrite, _baseJson is the expected stored content, so a write made elsewhere
        // since the last load makes the save fail.
        var save = _access.SavePickup(row.Id, _draft!, overwrite ? null : _baseJson);
        if (!save.Ok)
        {
            // Only the ChangedElsewhere status sets this flag; Invalid gets the error tone, any
            // other failure the warning tone.
            ChangedElsewhere = save.Status == PickupSaveStatus.ChangedElsewhere;
            Say(save.Message, save.Status == PickupSaveStatus.Invalid ? PickupPanelNotice.Error : PickupPanelNotice.Warning);
            return (Reason(save.Message), null, []);
        }

        // After a successful write the base becomes a clone of the draft, so HasChanges drops to
        // false and the next save expects this content.
        _base = PickupPanelLogic.Clone(_draft!);
        _baseJson = PickupPanelLogic.Json(_base);
        UpdateDirty();
        var parts = new List<string>
        {
            string.Create(Tr, $"Kaydedildi ({DateTime.Now:HH:mm:ss}): {_draft!.Rules.Count:N0} kural, {_draft.Groups.Count} Ez Filter grubu; önceki hâl ayar geçmişine yedeklendi."),
        };

        // Reached only when no window has unsaved changes; an open window is asked to reload, and
        // the note is added only when Reload returns true.
        if (window.Open && _botWindows.Reload(row.Id))
        {
            parts.Add("Açık bot penceresi kayıtlı ayardan yeniden yüklendi.");
        }

        return (null, save.Saved, parts);
    }

    /// <summary>
    /// Ordinal prefix match: "Kaydedilmedi: x" returns "x", and a message with neither prefix is
    /// returned unchanged.
    /// </summary>
    private static string? Reason(string message)
    {
        // Kayıt mesajının "Kaydedilmedi" önekini at; yalnız sebep döner.
        foreach (var prefix in new[] { "Kaydedilmedi — ", "Kaydedilmedi: " })
        {
            if (message.StartsWith(prefix, StringComparison.Ordinal))
            {
                return message[prefix.Length..];
            }
        }

        return message;
    }

    /// <summary>Hesap değiştirmeden önce bekleyen düzenlemeyi kaydeder ve gerekirse çalışan oturuma
    /// arka planda gönderir; panelin durumunu yeniden çizmez. Başarısızsa sebebi döner.</summary>
    public string? SaveForSwitch()
    {
        // Nothing to save, so switching may proceed.
        if (!HasChanges)
        {
            return null;
        }

        if (Account is not { } row || _draft is null || !CanEdit)
        {
            return "Toplama Filtresi düzenlenebilir değil (kayıtlı ayar okunamadı)";
        }

        // A live send started by SaveCore is still being awaited; saving again would overlap it.
        if (IsSaving)
        {
            return "önceki kayıt sürüyor (çalışan oturuma gönderim bekleniyor); bitince yeniden deneyin";
        }

        // Message parts are discarded because this path does not update the panel's message.
        var (fail, saved, _) = SaveStored(row, overwrite: false);
        if (fail is not null)
        {
            return fail;
        }

        RebuildImportSources();
        // Send starts a background send and ActiveProfileDiffers posts a hub warning; any other
        // decision needs no action here.
        switch (ProfileBotSettingsAccess.Decide(row))
        {
            case LiveSendDecision.Send:
                // Not awaited, so the switch is not delayed; the outcome is reported through hub
                // notifications.
                _ = SendInBackgroundAsync(row, saved!);
                break;
            case LiveSendDecision.ActiveProfileDiffers:
                Services.Hub.NotifyLocal(
                    LogLevel.Warning,
                    row.ProfileName,
                    $"Toplama Filtresi (hesap paneli, 'Kaydet ve geç'): kaydedildi; Worker'da koşulla uygulanan '{row.Status?.ActiveConfigProfile}' profili etkin olduğu için çalışan oturuma gönderilmedi.");
                break;
        }

        return null;
    }

    private async Task SendInBackgroundAsync(AccountRowViewModel row, BotSettings saved)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the calling context; afterwards
            // only Services.Hub and row values are used.
            var result = await _access.SendLiveAsync(row.Profile, saved).ConfigureAwait(false);
            Services.Hub.NotifyLocal(
                result.Accepted ? LogLevel.Info : LogLevel.Warning,
                row.ProfileName,
                result.Accepted
                    ? "Toplama Filtresi (hesap paneli, 'Kaydet ve geç'): kayıtlı ayar çalışan oturuma iletildi (Agent onayı; uygulama sonucu bot günlüğünde)."
                    : "Toplama Filtresi (hesap paneli, 'Kaydet ve geç'): kaydedildi ama çalışan oturuma iletilemedi — " + result.Message);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // IO and invalid-operation failures are turned into a warning notice instead of being
            // thrown.
            Services.Hub.NotifyLocal(LogLevel.Warning, row.ProfileName, $"Toplama Filtresi (hesap paneli): çalışan oturuma gönderim hatası — {ex.Message}");
        }
    }

    internal async Task SaveCore(bool overwrite)
    {
        // The IsSaving check keeps a second save from starting while a live send is awaited.
        if (Account is not { } row || _draft is null || !CanEdit || IsSaving)
        {
            return;
        }

        // On failure SaveStored has already set the message and flags, so nothing more is said
        // here.
        var (fail, saved, parts) = SaveStored(row, overwrite);
        if (fail is not null)
        {
            return;
        }

        // NotRunning and ActiveProfileDiffers only add a note; every other decision sends to the
        // running session.
        switch (ProfileBotSettingsAccess.Decide(row))
        {
            case LiveSendDecision.NotRunning:
                parts.Add("Oturum çalışmıyor: ayar bir sonraki girişte Worker'a gider.");
                break;
            case LiveSendDecision.ActiveProfileDiffers:
                parts.Add($"Worker'da koşulla uygulanan '{row.Status?.ActiveConfigProfile}' profili etkin: o profili ezmemek için çalışan oturuma gönderilmedi (gerekirse bot penceresinden 'Ayarları Kaydet').");
                break;
            default:
                // IsSaving covers only the awaited send, so bindings can show progress and
                // SaveForSwitch refuses meanwhile.
                IsSaving = true;
                try
                {
                    var result = await _access.SendLiveAsync(row.Profile, saved!);
                    parts.Add(result.Accepted
                        ? "Çalışan oturuma iletildi (Agent onayı; Worker'daki uygulama sonucu bot günlüğünde)."
                        : "Çalışan oturuma iletilemedi: " + result.Message);
                }
                finally
                {
                    IsSaving = false;
                }

                break;
        }

        // All parts are joined into one info message, e.g. the saved note followed by the session
        // note.
        Say(string.Join(" ", parts), PickupPanelNotice.Info);
        // Rebuilt after saving so the history entries listed as import sources are current.
        RebuildImportSources();
    }

    /// <summary>Açık bot penceresini öne getirir.</summary>
    [RelayCommand]
    private void ShowBotWindow()
    {
        // The note is shown only when an account is selected and Show returns false.
        if (Account is not null && !_botWindows.Show(Account.Id))
        {
            Say("Bu hesabın bot penceresi açık değil.", PickupPanelNotice.Info);
        }
    }

    private void UpdateLiveText()
    {
        if (Account is not { } row)
        {
            LiveText = string.Empty;
            return;
        }

        // For Send, a verified in-game session gets its own text; otherwise the session state is
        // translated, with "—" when there is no state or no translation.
        LiveText = ProfileBotSettingsAccess.Decide(row) switch
        {
            LiveSendDecision.Send => row.IsInGameVerified
                ? "Oturum: Oyunda — kayıttan sonra çalışan oturuma da gönderilir (bot penceresinin 'Ayarları Kaydet' yolu)."
                : "Oturum: " + ((row.State is { } state ? SessionStateText.ToTurkish(state) : null) ?? "—") + " — kayıttan sonra çalışan Worker'a gönderilir.",
            LiveSendDecision.ActiveProfileDiffers => "Worker'da koşulla uygulanan '" + row.Status?.ActiveConfigProfile + "' profili etkin: kayıt yalnız kayıtlı ayara yazılır.",
            _ => "Oturum kapalı — yalnız kayıtlı ayar güncellenir; bir sonraki girişte Worker'a gider.",
        };
    }

    // ── içeri aktarma ──────────────────────────────────────────────────

    public IReadOnlyList<PickupImportModeOption> ImportModes { get; } = PickupPanelLogic.ImportModes;

    [ObservableProperty] private IReadOnlyList<PickupImportSource> _importSources = Array.Empty<PickupImportSource>();

    /// <summary>Kaynak listesi: önce diğer hesaplar, sonra bu hesabın ayar geçmişindeki kayıtlar.</summary>
    private void RebuildImportSources()
    {
        if (Account is not { } row)
        {
            ImportSources = Array.Empty<PickupImportSource>();
            return;
        }

        // The current selection is remembered and restored after the rebuild; if nothing in the
        // new list equals it, the selection becomes null.
        var selected = SelectedImportSource;
        var sources = new List<PickupImportSource>();
        // Other profiles are sorted by name case-insensitively in the current culture; labels add
        // character and server when present, e.g. "Profil: A (C @ S)".
        foreach (var other in Services.Db.GetProfiles().Where(p => p.Id != row.Id).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var extra = other.CharacterName.Length > 0
                ? " (" + other.CharacterName + (other.ServerName.Length > 0 ? " @ " + other.ServerName : string.Empty) + ")"
                : string.Empty;
            sources.Add(new PickupImportSource("Profil: " + other.Name + extra, other.Id));
        }

        foreach (var h in _access.History(row.Id))
        {
            // History entries carry a HistoryId, which makes PreviewImport read them with
            // HistoryPickup instead of ReadPickup; timestamps are shown in local time.
            sources.Add(new PickupImportSource("Bu hesabın önceki kaydı: " + h.SavedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", Tr), row.Id, h.Id));
        }

        ImportSources = sources;
        SelectedImportSource = sources.FirstOrDefault(s => s == selected);
    }

    [ObservableProperty]
    private PickupImportSource? _selectedImportSource;

    [ObservableProperty]
    private PickupImportModeOption _selectedImportMode;

    [ObservableProperty] private IReadOnlyList<PickupDiffLine> _importPreview = Array.Empty<PickupDiffLine>();
    [ObservableProperty] private string _importSummary = string.Empty;
    [ObservableProperty] private bool _hasImportPreview;

    /// <summary>
    /// Changing source or mode discards the preview, because it was built for the previous choice.
    /// </summary>
    partial void OnSelectedImportSourceChanged(PickupImportSource? value) => ClearImport();

    partial void OnSelectedImportModeChanged(PickupImportModeOption value) => ClearImport();

    [RelayCommand]
    private void PreviewImport()
    {
        if (_draft is null || !CanEdit)
        {
            return;
        }

        if (SelectedImportSource is not { } source)
        {
            ImportSummary = "Önce aktarılacak kaynağı seçin.";
            return;
        }

        // History entries are read from this account's history, other sources from the stored
        // settings of the chosen profile.
        var (source2, problem) = source.HistoryId is { } id
            ? _access.HistoryPickup(source.ProfileId, id)
            : _access.ReadPickup(source.ProfileId);
        if (source2 is null)
        {
            ClearImport();
            ImportSummary = "Kaynak okunamadı: " + problem;
            return;
        }

        // A clone of the draft is kept with the plan, letting ApplyImport detect edits made after
        // the preview.
        _planBase = PickupPanelLogic.Clone(_draft);
        // The item lookup is passed only when item data is loaded; otherwise null is given.
        _plan = PickupPanelLogic.PlanImport(_draft, source2, SelectedImportMode.Value, _refs is null ? null : _refs.Item);
        ImportPreview = _plan.Lines;
        HasImportPreview = true;
        ImportSummary = $"{source.Label} → bu hesap ({SelectedImportMode.Label}): {_plan.SummaryText} Yalnız Toplama bölümü aktarılır; parola, proxy ve diğer ayarlar aktarılmaz.";
    }

    [RelayCommand]
    private void ApplyImport()
    {
        if (_draft is null || _plan is null || !CanEdit)
        {
            return;
        }

        // Taslak önizlemeden sonra değiştiyse eski önizleme uygulanmaz; önizleme yenilenir ve
        // kullanıcıdan yeniden onay beklenir.
        if (_planBase is null || !PickupPanelLogic.SameContent(_planBase, _draft))
        {
            PreviewImport();
            Say("Taslak önizlemeden sonra değişti: önizleme yenilendi, kontrol edip yeniden 'Uygula'ya basın.", PickupPanelNotice.Warning);
            return;
        }

        var plan = _plan;
        // An empty plan clears the preview and leaves the draft untouched.
        if (plan.Empty)
        {
            ClearImport();
            Say("Aktarılacak fark yok.", PickupPanelNotice.Info);
            return;
        }

        // The result is cloned before use so the draft does not share objects with the plan;
        // SetDraft rebuilds rows and the dirty state.
        SetDraft(PickupPanelLogic.Clone(plan.Result));
        ClearImport();
        // When the plan kept this account's asset-action permission, the message says it stayed
        // off.
        Say("Aktarıldı (kaydedilmedi): " + plan.SummaryText + " Kontrol edip 'Kaydet'e basın; vazgeçmek için 'Değişiklikleri at'." + (plan.AssetPermissionKept ? " 'Sat/Depola/Guild izni' bu hesapta kapalı kaldı." : string.Empty), PickupPanelNotice.Info);
    }

    [RelayCommand]
    private void CancelImport() => ClearImport();

    private void ClearImport(bool keepSummary = false)
    {
        // Dropping _planBase together with _plan means ApplyImport cannot run until a new preview
        // exists.
        _plan = null;
        _planBase = null;
        ImportPreview = Array.Empty<PickupDiffLine>();
        HasImportPreview = false;
        if (!keepSummary)
        {
            ImportSummary = string.Empty;
        }
    }

    // ── eşya listesi hazırlığı ─────────────────────────────────────────
    private async Task EnsureRefsAsync(string directory)
    {
        // Data already loaded for this directory needs no refresh.
        if (_refs is not null && string.Equals(_refsDirectory, directory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var refs = await RefsForAsync(directory);
        // Stops when loading failed, or when _refs no longer matches because the account changed
        // during parsing, since the rows then belong to another account.
        if (refs is null || refs != _refs)
        {
            return;
        }

        // Media.pk2 okuma geç gelirse satırların eşya bilgisi ve özetleri burada yenilenir.
        foreach (var row in _allRows)
        {
            // Each row gets its item entry and a summary recomputed with the loaded data.
            row.Refresh(refs.Item(row.ItemId), PickupFilterPlan.Summary(refs, _summarySettings, row.Rule));
        }

        ApplyFilter();
    }

    private async Task<RefData?> RefsForAsync(string directory)
    {
        if (_refs is not null && string.Equals(_refsDirectory, directory, StringComparison.OrdinalIgnoreCase))
        {
            return _refs;
        }

        // Switching directory drops the old data and picker list before loading; _refsDirectory is
        // set first so a superseded load can be recognised after the await.
        if (!string.Equals(_refsDirectory, directory, StringComparison.OrdinalIgnoreCase))
        {
            _refs = null;
            _choices = null; // seçici listesi sonraki aramada yeni dizinden kurulur
            _refsDirectory = directory;
        }

        // Null marks item data as loading for the count text.
        RefsAvailable = null;
        var loaded = await _refsLoader(directory);
        if (!string.Equals(_refsDirectory, directory, StringComparison.OrdinalIgnoreCase))
        {
            return null; // ayrıştırma sürerken hesap değişti
        }

        // With the same directory but no data, e.g. after a failed read, the loader is called
        // again, and LoadRefsShared will have dropped the failed task so parsing is retried.
        _refs = loaded;
        RefsAvailable = loaded is not null;
        return loaded;
    }

    private static Task<RefData?> LoadRefsShared(string directory)
    {
        // The lock makes check-and-insert one step, so concurrent callers for one directory get
        // the same task.
        lock (RefsGate)
        {
            if (RefsByDirectory.TryGetValue(directory, out var existing))
            {
                return existing;
            }

            // Başarısız yükleme önbellekte kalmaz: sonraki çağrı yeniden dener.
            var task = Task.Run(() =>
            {
                try
                {
                    // Parsing runs on the thread pool; read, format, access and argument failures
                    // become null instead of a faulted task.
                    return RefDataLoader.Load(directory, AppPaths.Cache, null);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                {
                    return null;
                }
            });
            // Stored before it finishes, so callers arriving while parsing share the running task.
            RefsByDirectory[directory] = task;
            // The continuation runs as a separate task after completion and takes RefsGate itself;
            // successful results stay cached for the life of the process.
            _ = task.ContinueWith(t =>
            {
                if (t.Result is null)
                {
                    lock (RefsGate)
                    {
                        RefsByDirectory.Remove(directory);
                    }
                }
            }, TaskScheduler.Default);

            return task;
        }
    }
}
