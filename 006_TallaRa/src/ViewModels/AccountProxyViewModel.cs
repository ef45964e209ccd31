/*
 * Drives the account panel's proxy tab: choosing which proxy the selected account uses, keeping a
 * library of proxies (add, edit, delete, import), and testing a proxy connection. Reload is the
 * central refresh step. It reads the library and its effective assignments from the store, builds
 * sorted entry items, applies the filter, derives the account texts and the saved choice key, then
 * rebuilds the choice list. A pending choice becomes dirty in UpdatePending by comparing it with
 * that saved key. Saving writes through the store, pushes the returned profile to the account row
 * and reloads. The editor keeps a baseline snapshot for dirty checks. Tests read the gateway off
 * the UI thread, run the tester and can store the result on a library entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>
/// Hesap panelindeki "Proxy" sekmesinin ViewModel'i: seçili hesabın proxy ataması,
/// proxy kütüphanesi (ekle/düzenle/sil/içe aktar) ve proxy bağlantı testi.
/// Hesap çalışırken yapılan proxy değişikliği oturum yeniden başlatılınca uygulanır.
/// </summary>
public sealed partial class AccountProxyViewModel : ObservableObject, IAccountPanelTab, IAccountPanelSavable
{
    /// <summary>
    /// Performs the network check in RunTestAsync. The setter lets a different tester instance be
    /// placed here before a test runs.
    /// </summary>
    internal ProxyTester Tester { get; set; } = new(null);

    /// <summary>Hesabın gateway adresini oyun klasöründeki Media.pk2'den okur.</summary>
    internal Func<ProfileRecord, GatewayTarget> GatewayProvider { get; set; } =
        profile => ProxyTester.ReadGateway(profile.SilkroadDirectory, profile.DivisionIndex);

    /// <summary>
    /// Built in the constructor from the panel's database. Every library read and write in this
    /// class goes through it.
    /// </summary>
    private readonly ProxyLibraryStore _store;

    /// <summary>
    /// The account row whose PropertyChanged is subscribed. Observe swaps the subscription, so at
    /// most one row is watched at a time.
    /// </summary>
    private AccountRowViewModel? _observed;
    /// <summary>
    /// The last profile instance seen for the observed row. OnAccountPropertyChanged ignores
    /// notifications that carry this same instance. ApplyProfile sets it before pushing a written
    /// profile, so the tab's own writes do not trigger a second reload.
    /// </summary>
    private ProfileRecord? _observedProfile;
    /// <summary>
    /// How the current profile relates to the library, as reported by the store's LinkOf. It is
    /// null when no account is selected.
    /// </summary>
    private ProxyLink? _link;
    /// <summary>
    /// Key of the choice that matches what is already saved. It is the marker "keep" for custom or
    /// diverged proxies and null with no account. UpdatePending compares the selected choice
    /// against it.
    /// </summary>
    private string? _savedKey;
    /// <summary>
    /// True while the selection is being reset programmatically. OnSelectedChoiceChanged then skips
    /// UpdatePending for intermediate selections, and the caller runs UpdatePending once at the
    /// end.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// The editor password typed in the view, held only in this field and never exposed as a
    /// bindable property. Any non-empty value counts as an editor change.
    /// </summary>
    private string _editorPassword = string.Empty;

    public AccountPanelServices Services { get; }

    /// <summary>
    /// Constructed with no account, so the first Reload builds the library list but leaves Choices
    /// empty and shows the no-account texts.
    /// </summary>
    public AccountProxyViewModel(AccountPanelServices services)
    {
        Services = services;
        _store = new ProxyLibraryStore(services.Db);
        // Default profile-refresh behaviour after editor saves. The property is internal and
        // settable, so it can be replaced.
        ReloadProfilesHook = DefaultReloadProfiles;
        Reload(resetChoice: true);
    }

    /// <summary>Sekme başlığı.</summary>
    public string Header => "Proxy";

    public ProxyLibraryStore Store => _store;

    /// <summary>
    /// Changing the account refreshes HasAccount and re-evaluates the account-test and
    /// select-for-account commands, whose CanExecute both depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAccount))]
    [NotifyCanExecuteChangedFor(nameof(TestAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectForAccountCommand))]
    private AccountRowViewModel? _account;

    [ObservableProperty]
    private string _accountTitle = "Hesap seçili değil.";

    /// <summary>
    /// CurrentText, CurrentNote and CurrentTone describe the saved proxy of the account and are set
    /// only in UpdateAccountTexts.
    /// </summary>
    [ObservableProperty]
    private string _currentText = string.Empty;

    [ObservableProperty]
    private string _currentNote = string.Empty;

    [ObservableProperty]
    private ProxyTone _currentTone = ProxyTone.Neutral;

    /// <summary>
    /// Enabled only for custom or diverged links whose profile actually has a proxy kind other than
    /// None.
    /// </summary>
    [ObservableProperty]
    private bool _canLinkProfileProxy;

    [ObservableProperty]
    private string _linkProfileProxyText = "Kütüphaneye ekle";

    /// <summary>
    /// Enabled only for a diverged link whose library entry's protocol can be used for login.
    /// </summary>
    [ObservableProperty]
    private bool _canReapply;

    [ObservableProperty]
    private string _reapplyText = string.Empty;

    /// <summary>
    /// Rebuilt by RebuildChoices in this order: an optional "keep current" item, login-capable
    /// library entries in name order, then Direct last.
    /// </summary>
    public ObservableCollection<ProxyChoiceItem> Choices { get; } = new();

    /// <summary>
    /// Every change runs OnSelectedChoiceChanged, which recomputes the pending state unless a
    /// rebuild is in progress.
    /// </summary>
    [ObservableProperty]
    private ProxyChoiceItem? _selectedChoice;

    /// <summary>
    /// Set only by UpdatePending. It gates the Save and Revert assignment commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveAssignmentCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertAssignmentCommand))]
    private bool _isAssignmentDirty;

    [ObservableProperty]
    private string _pendingText = string.Empty;

    [ObservableProperty]
    private ProxyTone _pendingTone = ProxyTone.Warning;

    /// <summary>Kütüphanede seçili kayıt — düzenleme/silme/test ATAMADAN bağımsızdır
    /// (seçimi bu proxy yapmak için ayrı "Seçili hesaba ata").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedEntry))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectForAccountCommand))]
    private ProxyEntryItem? _selectedEntry;

    /// <summary>
    /// The full library list sorted by name. VisibleEntries holds the subset that passes
    /// FilterText.
    /// </summary>
    private List<ProxyEntryItem> _entries = new();
    public ObservableCollection<ProxyEntryItem> VisibleEntries { get; } = new();

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private bool _hasEntries;

    [ObservableProperty]
    private string _librarySummary = string.Empty;

    /// <summary>
    /// While the editor is open, TestSelected tests the editor's unsaved values instead of the
    /// selected entry.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestSelectedCommand))]
    private bool _isEditorOpen;

    /// <summary>
    /// Null means the editor is creating a new entry; otherwise it holds the id of the entry being
    /// edited.
    /// </summary>
    [ObservableProperty]
    private Guid? _editingId;

    [ObservableProperty]
    private string _editorTitle = string.Empty;

    [ObservableProperty]
    private string _editorName = string.Empty;

    /// <summary>
    /// Filled on each OpenEditor call from the editor protocol list, plus the edited entry's own
    /// protocol if that one is missing.
    /// </summary>
    public ObservableCollection<ProxyProtocolOption> EditorProtocols { get; } = new();

    [ObservableProperty]
    private ProxyProtocolOption? _editorProtocol;

    [ObservableProperty]
    private string _editorHost = string.Empty;

    [ObservableProperty]
    private string _editorPort = string.Empty;

    [ObservableProperty]
    private string _editorUser = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorCredentialsEnabled))]
    private bool _editorClearCredentials;

    /// <summary>
    /// True when the edited entry already stores credentials. It drives the view's hints and
    /// options.
    /// </summary>
    [ObservableProperty]
    private bool _editorHasStoredCredentials;

    /// <summary>
    /// Derived from the private password field. SetEditorPassword and ResetEditorPassword raise its
    /// change notification by hand.
    /// </summary>
    public bool EditorHasPassword => _editorPassword.Length > 0;

    [ObservableProperty]
    private string _editorUserHint = string.Empty;

    [ObservableProperty]
    private string _editorPasswordHint = string.Empty;

    [ObservableProperty]
    private string _editorError = string.Empty;

    [ObservableProperty]
    private string _editorNote = string.Empty;

    public string ProtocolHint =>
        "Giriş motoru (Worker) bu sürümde yalnız SOCKS5 ile bağlanır; SOCKS4 ve HTTP CONNECT motor desteği gelince listede görünür.";

    /// <summary>
    /// Gates both test commands and enables CancelTest only while a test is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelTestCommand))]
    private bool _isTesting;

    [ObservableProperty]
    private bool _hasTestResult;

    [ObservableProperty]
    private string _testTitle = string.Empty;

    [ObservableProperty]
    private ProxyTone _testTone = ProxyTone.Neutral;

    /// <summary>
    /// Filled by ShowResult from the result's steps. A new test run clears it first.
    /// </summary>
    public ObservableCollection<ProxyTestStepItem> TestSteps { get; } = new();

    [ObservableProperty]
    private string _testSummary = string.Empty;

    [ObservableProperty]
    private string _testTotalText = string.Empty;

    [ObservableProperty]
    private string _testErrorKindText = string.Empty;

    [ObservableProperty]
    private string _testNote = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private ProxyTone _statusTone = ProxyTone.Neutral;

    public bool HasAccount => Account is not null;

    public bool HasSelectedEntry => SelectedEntry is not null;

    public bool EditorCredentialsEnabled => !EditorClearCredentials;

    /// <summary>Son gösterilen test sonucu.</summary>
    internal ProxyTestResult? LastResult { get; private set; }

    /// <summary>
    /// A computed property. UpdatePending, OpenEditor, CloseEditor, SetEditorPassword and the
    /// editor field hooks raise its change notification by hand.
    /// </summary>
    public bool IsDirty => IsAssignmentDirty || IsEditorDirty;

    /// <summary>Düzenleyici açıkken yazılmış bir parola ya da açılıştaki değerlerden
    /// farklı bir alan düzenleyiciyi kirli sayar.</summary>
    public bool IsEditorDirty =>
        IsEditorOpen && (_editorPassword.Length > 0 || !Equals(EditorState(), _editorBaseline));

    /// <summary>
    /// Subscribes to the row before it becomes Account. Reload with resetChoice true then drops any
    /// pending choice carried over from the previous account.
    /// </summary>
    public void Load(AccountRowViewModel account)
    {
        Observe(account);
        Account = account;
        Reload(resetChoice: true);
    }

    /// <summary>
    /// Closes any open editor without saving, restores the choice that matches the saved key, then
    /// recomputes the pending state once.
    /// </summary>
    public void Discard()
    {
        if (IsEditorOpen)
        {
            CloseEditor();
        }

        _rebuilding = true;
        // With no account, _savedKey is null and no choice matches, so the selection becomes null.
        SelectedChoice = Choices.FirstOrDefault(c => c.Key == _savedKey);
        _rebuilding = false;
        UpdatePending();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the previous row to the new one and records the
    /// new row's profile instance.
    /// </summary>
    private void Observe(AccountRowViewModel? account)
    {
        // Re-observing the same row returns early, which prevents a second handler from being
        // attached.
        if (ReferenceEquals(_observed, account))
        {
            return;
        }

        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnAccountPropertyChanged;
        }

        _observed = account;
        _observedProfile = account?.Profile;
        if (account is not null)
        {
            account.PropertyChanged += OnAccountPropertyChanged;
        }
    }

    /// <summary>
    /// Reacts only when the Profile property now holds a different instance than the one last
    /// recorded.
    /// </summary>
    private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AccountRowViewModel.Profile) ||
            sender is not AccountRowViewModel account ||
            ReferenceEquals(account.Profile, _observedProfile))
        {
            return;
        }

        _observedProfile = account.Profile;
        // A dirty choice is kept across the reload. For example, if entry X was picked but not
        // saved and the profile changes elsewhere, RebuildChoices keeps X if it still exists.
        Reload(resetChoice: !IsAssignmentDirty);
    }

    /// <summary>
    /// Runs a full refresh. The library, the effective assignments and the link are read fresh from
    /// the store on each call.
    /// </summary>
    internal void Reload(bool resetChoice)
    {
        var profile = Account?.Profile;
        var library = _store.List();
        // Maps each entry id to the profile ids that effectively use that entry.
        var effective = _store.EffectiveAssignments(Services.Db.GetProfiles(), library);
        _link = profile is null ? null : _store.LinkOf(profile);
        var currentId = Account?.Id;

        _entries = library
            .Select(e =>
            {
                // An entry with no assignments gets an empty list, which gives an assigned count
                // of zero and marks it as not used by this account.
                var assigned = effective.TryGetValue(e.Id, out var ids) ? ids : Array.Empty<Guid>();
                return new ProxyEntryItem(e, assigned.Count, currentId is { } id && assigned.Contains(id));
            })
            .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Runs after _entries is replaced, so VisibleEntries and the selected entry point at the
        // new item instances.
        ApplyFilter();

        // Counts entries used by at least one account. For example, 5 entries with 2 of them in
        // use produce the summary "5 proxy · 2 …".
        var assignedTotal = _entries.Count(e => e.AssignedCount > 0);
        HasEntries = _entries.Count > 0;
        LibrarySummary = _entries.Count == 0
            ? "Kütüphanede proxy yok. \"+ Ekle\" ya da \"Toplu ekle…\" ile ekleyin."
            : $"{_entries.Count.ToString(CultureInfo.InvariantCulture)} proxy · {assignedTotal.ToString(CultureInfo.InvariantCulture)} tanesi hesaplara atanmış";

        // Must run before RebuildChoices, because it sets _savedKey, which RebuildChoices uses to
        // pick and add choices.
        UpdateAccountTexts(profile);
        RebuildChoices(resetChoice);
    }

    /// <summary>
    /// Rebuilds the visible list from the current filter and re-selects the previous entry by id.
    /// If that entry is now hidden or gone, the selection becomes null and edit, delete and test
    /// are disabled.
    /// </summary>
    private void ApplyFilter()
    {
        var selected = SelectedEntry?.Id;
        VisibleEntries.Clear();
        foreach (var item in _entries.Where(e => e.Matches(FilterText)))
        {
            VisibleEntries.Add(item);
        }

        // Matching by Id is required because Reload creates new item instances each time.
        SelectedEntry = VisibleEntries.FirstOrDefault(e => e.Id == selected);
    }

    /// <summary>
    /// Derives the account header, the current-proxy text, tone and note, and the saved choice key
    /// from the profile and _link.
    /// </summary>
    private void UpdateAccountTexts(ProfileRecord? profile)
    {
        // Both action flags are cleared first so that only the matching link case below turns one
        // on.
        CanLinkProfileProxy = false;
        CanReapply = false;
        if (profile is null || _link is null)
        {
            AccountTitle = "Hesap seçili değil.";
            CurrentText = string.Empty;
            CurrentNote = string.Empty;
            CurrentTone = ProxyTone.Neutral;
            _savedKey = null;
            return;
        }

        AccountTitle = $"{profile.Name} · {profile.CharacterName}"
            + (string.IsNullOrWhiteSpace(profile.ServerName) ? string.Empty : $" [{profile.ServerName}]");
        // Uses the password-free view of the profile's proxy for display.
        var display = profile.ProxyWithoutPassword.Display;

        switch (_link.Kind)
        {
            case ProxyLinkKind.Linked:
                CurrentText = $"Kütüphaneden: {_link.Entry!.Name} — {_link.Entry.Display}";
                CurrentTone = ProxyTone.Good;
                // A linked profile's saved key is the key of that entry's choice, so selecting the
                // same entry is not dirty.
                _savedKey = ProxyChoiceItem.ForEntry(_link.Entry).Key;
                break;
            case ProxyLinkKind.Direct:
                CurrentText = "Doğrudan bağlantı (proxy yok): bu hesap bu bilgisayarın IP adresiyle bağlanır.";
                CurrentTone = ProxyTone.Warning;
                _savedKey = ProxyChoiceItem.Direct.Key;
                break;
            case ProxyLinkKind.Diverged:
                CurrentText = $"Profildeki proxy, kütüphanedeki '{_link.Entry!.Name}' kaydından farklı (başka bir pencereden değiştirilmiş): {display}";
                CurrentTone = ProxyTone.Warning;
                // RebuildChoices adds the "keep current" item only when _savedKey holds this
                // marker.
                _savedKey = "keep";
                CanReapply = ProxyCapabilities.CanLogin(_link.Entry.Protocol);
                ReapplyText = $"'{_link.Entry.Name}' kaydını yeniden uygula";
                break;
            default:
                CurrentText = $"Profile özel proxy (kütüphanede kayıtlı değil): {display}";
                CurrentTone = ProxyTone.Neutral;
                _savedKey = "keep";
                break;
        }

        // Offered only when the profile's proxy is outside the library or differs from it, and the
        // profile has a proxy at all.
        if ((_link.Kind == ProxyLinkKind.Custom || _link.Kind == ProxyLinkKind.Diverged) &&
            profile.ProxyKind != ProxyKind.None)
        {
            CanLinkProfileProxy = true;
            // A custom link that still names an entry means an equal entry already exists, so the
            // button offers to link to it instead of adding a new one.
            LinkProfileProxyText = _link.Kind == ProxyLinkKind.Custom && _link.Entry is { } same
                ? $"Kütüphanedeki '{same.Name}' kaydına bağla"
                : "Kütüphaneye ekle";
        }

        // Notes are collected and joined with newlines, so any combination of the three warnings
        // can appear.
        var notes = new List<string>();
        var profileProtocol = ProxyCapabilities.FromProfileKind(profile.ProxyKind);
        if (profileProtocol is { } protocol && !ProxyCapabilities.CanLogin(protocol))
        {
            notes.Add($"Profildeki {ProxyCapabilities.Display(protocol)} proxy ile oturum başlamaz: giriş motoru bu sürümde yalnız SOCKS5 kullanır.");
            // Overrides the tone set by the switch: a profile protocol that cannot log in is
            // always shown as Bad.
            CurrentTone = ProxyTone.Bad;
        }

        if (Account?.IsActive == true)
        {
            notes.Add("Hesap şu an çalışıyor: proxy değişikliği oturum yeniden başlatılınca uygulanır (çalışan oturum başladığı proxy ile sürer).");
        }

        // The computer record comes from the hub. The remote note appears only when the account
        // runs on a remote computer.
        var state = Services.Hub.Computer(profile.ComputerId);
        if (state?.Kind == Data.ComputerKind.Remote)
        {
            notes.Add($"Hesap '{state.Name}' bilgisayarında çalışır; Test bu bilgisayardan (Manager) yapılır, sonuç o bilgisayarın ağını yansıtmayabilir.");
        }

        CurrentNote = string.Join(Environment.NewLine, notes);
    }

    /// <summary>
    /// Rebuilds Choices for the current account and restores a selection. Pending state is
    /// recomputed once after the rebuild.
    /// </summary>
    private void RebuildChoices(bool resetChoice)
    {
        // With resetChoice the saved key wins. Otherwise the user's current choice is kept,
        // falling back to the saved key when nothing is selected.
        var keep = resetChoice ? _savedKey : SelectedChoice?.Key ?? _savedKey;
        _rebuilding = true;
        try
        {
            Choices.Clear();
            var profile = Account?.Profile;
            if (profile is not null)
            {
                // The "keep current" item exists only when the profile's proxy is not a clean
                // library link.
                if (_savedKey == "keep")
                {
                    Choices.Add(ProxyChoiceItem.Keep($"Değiştirme — profildeki mevcut proxy ({profile.ProxyWithoutPassword.Display})"));
                }

                foreach (var e in _entries)
                {
                    // Entries that cannot be used for login are left out, so they cannot be
                    // assigned from this list.
                    if (e.CanLogin)
                    {
                        Choices.Add(ProxyChoiceItem.ForEntry(e.Entry));
                    }
                }

                // Direct is always offered as the last option whenever an account is selected.
                Choices.Add(ProxyChoiceItem.Direct);
            }

            // If the kept key no longer exists, for example because its entry was deleted, the
            // saved key is used. If that is also missing, the selection is null.
            SelectedChoice = Choices.FirstOrDefault(c => c.Key == keep)
                ?? Choices.FirstOrDefault(c => c.Key == _savedKey);
        }
        finally
        {
            // Cleared in finally so a throwing selection handler cannot leave change notifications
            // suppressed.
            _rebuilding = false;
        }

        UpdatePending();
    }

    /// <summary>
    /// Computes the dirty flag and the warning text for the pending choice.
    /// </summary>
    private void UpdatePending()
    {
        var choice = SelectedChoice;
        // Dirty requires an account, a choice and a saved key, with differing keys. For example, a
        // saved entry A with Direct selected is dirty and shows the Bad warning.
        IsAssignmentDirty = Account is not null && choice is not null && _savedKey is not null && choice.Key != _savedKey;
        if (!IsAssignmentDirty)
        {
            PendingText = string.Empty;
        }
        else if (choice!.Kind == ProxyChoiceKind.Direct)
        {
            PendingText = "Kaydedilmedi: doğrudan bağlantı seçildi. Kaydedilirse bu hesap proxy KULLANMADAN, bu bilgisayarın IP adresiyle bağlanır.";
            PendingTone = ProxyTone.Bad;
        }
        else
        {
            // Prefers the library entry's name and falls back to the choice's own text if the
            // entry is not found.
            var name = _entries.FirstOrDefault(e => e.Id == choice.EntryId)?.Name ?? choice.Text;
            PendingText = $"Kaydedilmedi: '{name}' seçildi. \"Kaydet\" bu hesabın proxy alanlarını bu kayıtla doldurur.";
            PendingTone = ProxyTone.Warning;
        }
        // IsDirty is computed, so its change notification must be raised here.
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand(CanExecute = nameof(IsAssignmentDirty))]
    private void SaveAssignment()
    {
        var account = Account;
        var choice = SelectedChoice;
        // The checks repeat the CanExecute condition because the command can still be invoked
        // directly.
        if (account is null || choice is null || !IsAssignmentDirty)
        {
            return;
        }

        // Switching to Direct needs confirmation. With no ConfirmHandler set, Confirm returns true
        // and the save proceeds.
        if (choice.Kind == ProxyChoiceKind.Direct && !ConfirmDirect(account))
        {
            Status("Kaydedilmedi: doğrudan bağlantı onaylanmadı.", ProxyTone.Warning);
            return;
        }

        // WriteAssignment reports success itself. Only a failure message comes back here.
        var message = WriteAssignment(account, choice);
        if (message is not null)
        {
            Status("Kaydedilmedi: " + message, ProxyTone.Bad);
        }
    }

    private bool ConfirmDirect(AccountRowViewModel account) =>
        Confirm($"{account.ProfileName} proxy KULLANMADAN, bu bilgisayarın IP adresiyle (doğrudan) bağlanacak. Kaydedilsin mi?");

    /// <summary>Seçimi profile yazar. Hata mesajı döner (null: tamam).</summary>
    private string? WriteAssignment(AccountRowViewModel account, ProxyChoiceItem choice)
    {
        // Only Direct and an Entry with an id write anything. The "keep current" item and any
        // other case fall to default.
        ProxyAssignResult result;
        switch (choice.Kind)
        {
            case ProxyChoiceKind.Direct:
                result = _store.AssignDirect(account.Id);
                break;
            case ProxyChoiceKind.Entry when choice.EntryId is { } entryId:
                result = _store.Assign(account.Id, entryId);
                break;
            default:
                // Nothing is written. Returning null means "no error", so callers treat this as
                // success.
                Status("Değişiklik yok.", ProxyTone.Neutral);
                return null;
        }

        if (!result.Ok)
        {
            return result.Error;
        }

        // The returned profile is pushed to the row and recorded as observed before the reload
        // rebuilds from it.
        ApplyProfile(account, result.Profile!);
        // resetChoice true makes the just-saved choice the new baseline, which clears the dirty
        // state.
        Reload(resetChoice: true);
        Status(
            $"Kaydedildi ({DateTime.Now:HH:mm:ss}): {account.ProfileName} → {choice.Text}."
            + (account.IsActive
                ? " Çalışan oturum başladığı proxy ile sürer; yeni proxy yeniden başlatınca uygulanır."
                : string.Empty),
            ProxyTone.Good);
        return null;
    }

    /// <summary>Bekleyen düzenleyici ve atama değişikliklerini yazar. Önce her ikisi de
    /// doğrulanır; doğrulama başarısızsa hiçbir şey yazılmadan hata metni döner.
    /// Null: kaydedilecek bir şey yoktu ya da her şey kaydedildi.</summary>
    public string? SaveForSwitch()
    {
        // Validates everything first and writes only afterwards, so a validation error leaves both
        // the editor and the assignment unwritten.
        if (!IsDirty)
        {
            return null;
        }

        // Both decisions are fixed up front, because SaveEditor below changes the editor state.
        var savesEditor = IsEditorDirty;
        var savesAssignment = IsAssignmentDirty && Account is not null && SelectedChoice is not null;

        if (savesEditor)
        {
            // When editing, the stored entry must still exist. A missing entry means it was
            // deleted in the meantime.
            var existingEditEntry = EditingId is { } eid ? _store.Get(eid) : null;
            if (EditingId is not null && existingEditEntry is null)
            {
                return "Düzenlenen proxy kaydı artık yok (silinmiş); hiçbir şey yazılmadı.";
            }

            // Build validates the draft against the existing entry without writing; a null entry
            // means the errors list explains why.
            var (validated, errors) = ProxyLibraryStore.Build(EditorDraft(), existingEditEntry);
            if (validated is null)
            {
                EditorError = string.Join(" ", errors);
                return "Proxy düzenleyicisinde hata: " + EditorError + " Hiçbir şey yazılmadı.";
            }

            // An empty validated name falls back to the existing entry's name. A new entry with an
            // empty name skips the duplicate check.
            var name = validated.Name.Length == 0 ? existingEditEntry?.Name : validated.Name;
            // The name comparison ignores case and excludes the entry being edited. For example,
            // renaming to "alpha" fails when another entry named "Alpha" exists.
            if (name is not null && _store.List().Any(e =>
                    (EditingId is not { } editing || e.Id != editing) &&
                    string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return $"Bu adla başka bir proxy var: '{name}'. Hiçbir şey yazılmadı.";
            }

            if (existingEditEntry is not null && !ProxyCapabilities.CanLogin(validated.Protocol))
            {
                // Hesaplara atanmış bir kayıt girişte kullanılamayan bir protokole çevrilemez.
                var assignedEdit = _entries.FirstOrDefault(e => e.Id == existingEditEntry.Id)?.AssignedCount ?? 0;
                // An entry used by any account may not be switched to a protocol that cannot log
                // in.
                if (assignedEdit > 0)
                {
                    return $"Bu proxy hesaplara atanmış; {ProxyCapabilities.Display(validated.Protocol)} türüne çevrilemez. Hiçbir şey yazılmadı.";
                }
            }
        }

        if (savesAssignment)
        {
            var savedAccount = Account!;
            var savedChoice = SelectedChoice!;
            // The account's profile must still be in the database before anything is assigned to
            // it.
            if (Services.Db.GetProfiles().All(p => p.Id != savedAccount.Id))
            {
                return "Hesap profili bulunamadı (silinmiş olabilir); hiçbir şey yazılmadı.";
            }

            // A chosen entry must still exist and its protocol must be able to log in.
            if (savedChoice.Kind == ProxyChoiceKind.Entry)
            {
                if (savedChoice.EntryId is not { } entryId ||
                    _store.Get(entryId) is not { } gateCheckEntry ||
                    !ProxyCapabilities.CanLogin(gateCheckEntry.Protocol))
                {
                    return "Seçilen proxy kaydı bulunamadı ya da girişte kullanılamıyor; hiçbir şey yazılmadı.";
                }
            }
            else if (savedChoice.Kind == ProxyChoiceKind.Direct && !ConfirmDirect(savedAccount))
            {
                // Declining the Direct confirmation stops the whole save, including any editor
                // changes.
                return "Doğrudan bağlantı onaylanmadı; hiçbir şey yazılmadı.";
            }
        }

        // The choice is captured before SaveEditor, because SaveEditor calls Reload, which
        // replaces the choice items.
        var assignedAccount = savesAssignment ? Account : null;
        var assignedChoice = savesAssignment ? SelectedChoice : null;
        if (savesEditor)
        {
            // SaveEditor closes the editor only on success, so an editor that is still open
            // signals a failed write.
            SaveEditor();
            if (IsEditorOpen)
            {
                return "Proxy kaydedilemedi: " + EditorError;
            }
        }

        // The assignment is written after the editor, so an entry edited in the same pass is
        // stored before it is assigned.
        if (assignedAccount is not null && assignedChoice is not null)
        {
            var message = WriteAssignment(assignedAccount, assignedChoice);
            if (message is not null)
            {
                return "Atama kaydedilemedi: " + message;
            }
        }

        // The final IsDirty check reports anything that still differs after both writes.
        return IsDirty ? "Kaydedilmemiş değişiklik kaldı." : null;
    }

    /// <summary>
    /// Same as Discard: any open editor is also closed without saving.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsAssignmentDirty))]
    private void RevertAssignment() => Discard();

    /// <summary>
    /// Asks the store to tie the profile's existing proxy to a library entry without changing the
    /// profile's fields, then refreshes while keeping any dirty choice.
    /// </summary>
    [RelayCommand]
    private void LinkProfileProxy()
    {
        var account = Account;
        if (account is null)
        {
            return;
        }

        var result = _store.LinkProfileProxy(account.Id);
        if (!result.Ok)
        {
            Status(result.Error!, ProxyTone.Bad);
            return;
        }

        Reload(resetChoice: !IsAssignmentDirty);
        Status($"Hesap '{result.Entry!.Name}' kaydına bağlandı; hesabın proxy alanları değişmedi.", ProxyTone.Good);
    }

    [RelayCommand]
    private void Reapply()
    {
        // Acts only on a diverged link that names an entry. Any other state returns silently.
        if (Account is not { } account || _link is not { Kind: ProxyLinkKind.Diverged, Entry: { } entry })
        {
            return;
        }

        if (!Confirm(
                $"{account.ProfileName} hesabının şu anki proxy alanları '{entry.Name}' kaydıyla değiştirilecek. Devam edilsin mi?"))
        {
            return;
        }

        // Assigning the entry again overwrites the profile's proxy fields with the entry's values.
        var result = _store.Assign(account.Id, entry.Id);
        if (!result.Ok)
        {
            Status("Uygulanmadı: " + result.Error, ProxyTone.Bad);
            return;
        }

        ApplyProfile(account, result.Profile!);
        Reload(resetChoice: true);
        Status($"'{entry.Name}' yeniden uygulandı ({DateTime.Now:HH:mm:ss}).", ProxyTone.Good);
    }

    /// <summary>
    /// Only moves the pending choice to the selected entry. Nothing is written until the assignment
    /// is saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectForAccount))]
    private void SelectForAccount()
    {
        var item = SelectedEntry;
        // Entries that cannot log in have no choice item, so for them the entry's login note is
        // shown as an error status.
        if (item is { CanLogin: true })
        {
            var choice = Choices.FirstOrDefault(c => c.EntryId == item.Id);
            if (choice is not null)
            {
                SelectedChoice = choice;
                return;
            }
        }

        if (SelectedEntry is { } selected)
        {
            Status(selected.LoginNote, ProxyTone.Bad);
        }
    }

    /// <summary>
    /// Does not check CanLogin, so the command stays enabled for such entries in order to explain
    /// why they cannot be chosen.
    /// </summary>
    public bool CanSelectForAccount => Account is not null && SelectedEntry is not null;

    // --- Kütüphane editörü ---

    [RelayCommand]
    private void Add() => OpenEditor(null);

    /// <summary>
    /// Opens the editor on the selected entry's stored values.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private void Edit()
    {
        if (SelectedEntry is { Entry: { } entry })
        {
            OpenEditor(entry);
        }
    }

    /// <summary>
    /// Asks for confirmation only for entries used by no account. For assigned entries the store's
    /// result message and Deleted flag decide the outcome.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private void Delete()
    {
        if (SelectedEntry is not { } item)
        {
            return;
        }

        if (item.AssignedCount == 0 && !Confirm($"'{item.Name}' proxy kaydı silinsin mi? Bu işlem geri alınamaz."))
        {
            return;
        }

        var result = _store.Delete(item.Id);
        Status(result.Message, result.Deleted ? ProxyTone.Good : ProxyTone.Bad);
        if (!result.Deleted)
        {
            return;
        }

        // An editor still pointing at the deleted entry is closed, so its save cannot target a
        // removed id.
        if (IsEditorOpen && EditingId == item.Id)
        {
            CloseEditor();
        }

        Reload(resetChoice: !IsAssignmentDirty);
    }

    /// <summary>İçe aktarma penceresini kabuk açar; bitince <see cref="AfterImport"/> çağrılır.</summary>
    public event Action? ImportRequested;

    /// <summary>
    /// Does nothing when nobody subscribes to ImportRequested.
    /// </summary>
    [RelayCommand]
    private void Import() => ImportRequested?.Invoke();

    /// <summary>
    /// Always reloads after an import. A status line appears only when something was created or
    /// assigned.
    /// </summary>
    public void AfterImport(int created, int assigned)
    {
        Reload(resetChoice: !IsAssignmentDirty);
        if (created > 0 || assigned > 0)
        {
            Status(
                $"İçe aktarıldı: {created.ToString(CultureInfo.InvariantCulture)} yeni proxy"
                + (assigned > 0 ? $", {assigned.ToString(CultureInfo.InvariantCulture)} hesaba atandı." : "."),
                ProxyTone.Good);
        }
    }

    /// <summary>
    /// Resets the editor and fills it from the entry, or with defaults for a new entry.
    /// </summary>
    private void OpenEditor(ProxyLibraryEntry? entry)
    {
        // Clears the held password first and asks the view to clear its box.
        ResetEditorPassword();
        EditorProtocols.Clear();
        // Appending the entry's protocol, or Socks5 for a new entry, and removing duplicates
        // guarantees the First call below finds a match.
        foreach (var protocol in ProxyCapabilities.EditorProtocols.Append(entry?.Protocol ?? ProxyProtocol.Socks5).Distinct())
        {
            EditorProtocols.Add(new ProxyProtocolOption(protocol, ProxyCapabilities.Display(protocol)));
        }

        EditingId = entry?.Id;
        EditorTitle = entry is null ? "Yeni proxy" : $"Düzenle: {entry.Name}";
        EditorName = entry?.Name ?? string.Empty;
        EditorProtocol = EditorProtocols.First(o => o.Value == (entry?.Protocol ?? ProxyProtocol.Socks5));
        EditorHost = entry?.Host ?? string.Empty;
        EditorPort = entry is null ? string.Empty : entry.Port.ToString(CultureInfo.InvariantCulture);
        // The user field starts empty even when editing an entry. The stored user appears only
        // masked in the hint, which tells the user that leaving it empty keeps it.
        EditorUser = string.Empty;
        EditorClearCredentials = false;
        EditorHasStoredCredentials = entry?.HasCredentials ?? false;
        EditorUserHint = entry?.HasCredentials == true
            ? $"Kayıtlı: {entry.MaskedUser} — boş bırakılırsa korunur"
            : "İsteğe bağlı (kimliksiz proxy için boş)";
        EditorPasswordHint = entry?.HasPassword == true
            ? "Kayıtlı şifre korunur — değiştirmek için yazın"
            : "Kullanıcı adı varsa gerekli";
        // The number of accounts using this entry is taken from the current list and feeds the
        // editor note.
        var assigned = entry is null ? 0 : _entries.FirstOrDefault(e => e.Id == entry.Id)?.AssignedCount ?? 0;
        EditorNote = assigned > 0
            ? $"Bu kayıt {assigned.ToString(CultureInfo.InvariantCulture)} hesaba atanmış: kaydedince bu hesapların proxy alanları da güncellenir (çalışan oturumlar yeniden başlatınca uygular)."
            : string.Empty;
        EditorError = string.Empty;
        IsEditorOpen = true;
        // The baseline is taken after every field is set and the editor is open, and IsDirty is
        // raised once afterwards, so opening the editor is not itself a change.
        _editorBaseline = EditorState();
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Görünüm, düzenleyicideki parola kutusu değiştiğinde çağırır. Parola
    /// kaydedilene kadar yalnız burada tutulur ve kırpılmaz.</summary>
    public void SetEditorPassword(string value)
    {
        // Null is stored as empty. The value is not trimmed, so spaces count as a typed password.
        _editorPassword = value ?? string.Empty;
        OnPropertyChanged(nameof(EditorHasPassword));
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Tutulan parolayı siler ve görünümden parola kutusunu temizlemesini ister.</summary>
    private void ResetEditorPassword()
    {
        // Setting the field to empty makes EditorHasPassword false. The event lets the view clear
        // its own copy of the password.
        _editorPassword = string.Empty;
        OnPropertyChanged(nameof(EditorHasPassword));
        PasswordResetRequested?.Invoke();
    }

    /// <summary>
    /// Raised each time the held password is dropped: on editor open and on editor close.
    /// </summary>
    public event Action? PasswordResetRequested;

    /// <summary>Düzenleyicinin karşılaştırılan alanları (parola hariç).</summary>
    private (string? Name, ProxyProtocol? Protocol, string Host, string Port, string User, bool Cleared) EditorState() =>
        (EditorName.Trim(), EditorProtocol?.Value, EditorHost.Trim(), EditorPort.Trim(), EditorUser.Trim(), EditorClearCredentials);

    /// <summary>Düzenleyicinin alanlarından taslak kurar.</summary>
    private ProxyDraft EditorDraft() => new()
    {
        Name = EditorName,
        Protocol = EditorProtocol?.Value ?? ProxyProtocol.Socks5,
        Host = EditorHost,
        Port = EditorPort,
        Username = EditorUser,
        Password = _editorPassword.Length > 0 ? _editorPassword : null,
        NoCredentials = EditorClearCredentials
    };

    /// <summary>Düzenleyici açıldığındaki alanlar; <see cref="IsEditorDirty"/> bunlarla karşılaştırır.</summary>
    private (string? Name, ProxyProtocol? Protocol, string Host, string Port, string User, bool Cleared)? _editorBaseline;

    /// <summary>
    /// Update runs when an id is being edited, Add otherwise. Both receive the untrimmed draft, and
    /// any validation errors come back in the result.
    /// </summary>
    [RelayCommand]
    private void SaveEditor()
    {
        var editingId = EditingId;
        var result = editingId is { } id
            ? _store.Update(id, EditorDraft())
            : _store.Add(EditorDraft());

        // On failure the editor stays open with its errors shown. SaveForSwitch relies on this to
        // detect a failed save.
        if (!result.Ok)
        {
            EditorError = string.Join(" ", result.Errors);
            return;
        }

        CloseEditor();
        // Profiles rewritten by the save are pushed to the current row if it is among them. The
        // profile-reload hook then runs once.
        if (result.UpdatedProfiles.Count > 0)
        {
            if (Account?.Id is { } accountId &&
                result.UpdatedProfiles.FirstOrDefault(p => p.Id == accountId) is { } updated)
            {
                ApplyProfile(Account!, updated);
            }

            ReloadProfilesHook?.Invoke();
        }

        // After reloading, the saved entry is selected again by id. It stays unselected if the
        // filter hides it.
        Reload(resetChoice: !IsAssignmentDirty);
        SelectedEntry = VisibleEntries.FirstOrDefault(e => e.Id == result.Entry!.Id);
        var text = $"{(editingId is null ? "Eklendi" : "Kaydedildi")} ({DateTime.Now:HH:mm:ss}): {result.Entry!.Name}.";
        if (result.UpdatedProfiles.Count > 0)
        {
            text += $" {result.UpdatedProfiles.Count.ToString(CultureInfo.InvariantCulture)} hesabın proxy alanları güncellendi (çalışan oturumlar yeniden başlatınca uygular).";
        }

        // Counts profiles whose proxy fields had drifted from the entry and were therefore left
        // untouched.
        if (result.SkippedDiverged.Count > 0)
        {
            text += $" Proxy alanları başka yerden değiştirilmiş {result.SkippedDiverged.Count.ToString(CultureInfo.InvariantCulture)} hesaba dokunulmadı.";
        }

        Status(text, ProxyTone.Good);
    }

    [RelayCommand]
    private void CancelEditor() => CloseEditor();

    /// <summary>
    /// Name, host, port and protocol are not cleared here. OpenEditor resets them the next time the
    /// editor opens.
    /// </summary>
    private void CloseEditor()
    {
        IsEditorOpen = false;
        EditingId = null;
        EditorUser = string.Empty;
        EditorError = string.Empty;
        EditorNote = string.Empty;
        EditorClearCredentials = false;
        _editorBaseline = null;
        ResetEditorPassword();
        OnPropertyChanged(nameof(IsDirty));
    }

    // --- Test ---

    public bool CanTestSelected => !IsTesting && (IsEditorOpen || SelectedEntry is not null);

    public bool CanTestAccount => !IsTesting && Account is not null;

    /// <summary>
    /// An open editor takes precedence over the selected entry. Editor tests are not stored, since
    /// saveTo stays null.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestSelected))]
    private async Task TestSelectedAsync()
    {
        ProxyEndpoint? endpoint;
        string title;
        Guid? saveTo = null;

        if (IsEditorOpen)
        {
            // A validation or decryption error is shown in the editor rather than in the status
            // line.
            endpoint = EditorEndpoint(out var error);
            title = EditingId is null
                ? "düzenleyicideki yeni proxy (kaydedilmedi)"
                : $"düzenleyicideki değerler — {EditorName.Trim()} (kaydedilmedi)";
            if (endpoint is null)
            {
                EditorError = error ?? "Geçersiz değer.";
                return;
            }
        }
        else if (SelectedEntry is { } item)
        {
            endpoint = EndpointOf(item.Entry, out var error);
            title = item.Name;
            // saveTo lets the result be stored on this library entry afterwards.
            saveTo = item.Id;
            if (endpoint is null)
            {
                Status(error ?? "Test edilemedi.", ProxyTone.Bad);
                return;
            }
        }
        else
        {
            return;
        }

        await RunTestAsync(endpoint, title, saveTo);
    }

    /// <summary>
    /// Tests the proxy stored in the account's profile fields.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestAccount))]
    private async Task TestAccountAsync()
    {
        var profile = Account?.Profile;
        if (profile is null)
        {
            return;
        }

        // A profile without a proxy shows a warning result and runs no network check at all.
        if (profile.ProxyKind == ProxyKind.None)
        {
            HasTestResult = true;
            LastResult = null;
            TestSteps.Clear();
            TestTitle = $"Test: {profile.Name} hesabının proxy'si";
            TestSummary = "Bu hesap doğrudan bağlanıyor (proxy yok): proxy testi yapılmadı. Doğrudan bağlantı da denenmedi.";
            TestTone = ProxyTone.Warning;
            // The chained assignment clears all three texts at once.
            TestErrorKindText = TestNote = TestTotalText = string.Empty;
            return;
        }

        var endpoint = EndpointOf(profile, out var error);
        if (endpoint is null)
        {
            Status(error ?? "Test edilemedi.", ProxyTone.Bad);
            return;
        }

        // The result is stored on an entry only when the profile is linked exactly, because the
        // tested endpoint came from the profile's fields.
        Guid? savedFrom = _link is { Kind: ProxyLinkKind.Linked, Entry: { } entry } ? entry.Id : null;
        await RunTestAsync(endpoint, $"{profile.Name} hesabının proxy'si ({endpoint})", savedFrom);
    }

    [RelayCommand(CanExecute = nameof(IsTesting))]
    private void CancelTest() => _testCts?.Cancel();

    /// <summary>
    /// Set only for the duration of RunTestAsync.
    /// </summary>
    private CancellationTokenSource? _testCts;

    private async Task RunTestAsync(ProxyEndpoint endpoint, string title, Guid? saveTo)
    {
        // The gateway always comes from the selected account's profile, even when testing a
        // library entry.
        var profile = Account?.Profile;
        // Guards against overlapping runs in addition to the commands' CanExecute.
        if (IsTesting)
        {
            return;
        }

        // The using declaration disposes the source at the end of the method, after the finally
        // block has cleared _testCts.
        using var cts = new CancellationTokenSource();
        _testCts = cts;
        IsTesting = true;
        HasTestResult = true;
        TestTitle = "Test: " + title;
        TestSummary = "Test ediliyor… (hesap bilgisi gönderilmez)";
        TestTone = ProxyTone.Neutral;
        TestSteps.Clear();
        TestErrorKindText = TestNote = TestTotalText = string.Empty;

        try
        {
            ProxyTestResult result;
            // Without an account there is no game folder, so a game-data failure is produced
            // without any network attempt.
            if (profile is null)
            {
                result = ProxyTester.GameDataFailure(endpoint, "hesap seçili değil (gateway adresi hesabın oyun klasöründeki Media.pk2'den okunur).");
            }
            else
            {
                GatewayTarget? gateway = null;
                string? gameError = null;
                try
                {
                    // The token only stops the gateway read from starting. Once the read runs, the
                    // await waits for it to finish.
                    gateway = await Task.Run(() => GatewayProvider(profile), cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // İptal: aşağıda Cancelled sonucu.
                }
                catch (Exception exception)
                {
                    gameError = exception.Message;
                }

                // With a gateway the tester runs. Otherwise the result is Cancelled if
                // cancellation was requested, or a game-data failure carrying the caught message.
                result = gateway is not null
                    ? await Tester.TestAsync(endpoint, gateway, cts.Token)
                    : cts.IsCancellationRequested
                        ? ProxyTester.CancelledResult(endpoint)
                        : ProxyTester.GameDataFailure(endpoint, gameError ?? "bilinmeyen hata.");
            }

            ShowResult(result);
            // Game-data and cancelled outcomes say nothing about the proxy itself, so they are not
            // stored on the entry.
            if (saveTo is { } id && result.ErrorKind is not (ProxyTestErrorKind.GameData or ProxyTestErrorKind.Cancelled))
            {
                _store.SaveTestResult(id, new ProxyTestRecord(
                    DateTime.UtcNow,
                    result.Success,
                    result.ConnectionMs,
                    result.Success ? string.Empty : result.ErrorKindText,
                    Short(result.Message)));
                // Reloads so the entry items are rebuilt from the library after the test record is
                // stored.
                Reload(resetChoice: !IsAssignmentDirty);
            }
        }
        finally
        {
            // Resets the testing state even if the test or the storing step throws.
            IsTesting = false;
            _testCts = null;
        }
    }

    /// <summary>
    /// Copies a result into the display properties and keeps it in LastResult.
    /// </summary>
    private void ShowResult(ProxyTestResult result)
    {
        LastResult = result;
        TestSteps.Clear();
        foreach (var step in result.Steps)
        {
            TestSteps.Add(ProxyTestStepItem.From(step));
        }

        TestSummary = result.Message;
        TestTone = result.Success
            ? ProxyTone.Good
            : result.ErrorKind == ProxyTestErrorKind.Cancelled ? ProxyTone.Warning : ProxyTone.Bad;
        // For manager-side or cancelled results no connection was made, so a dash is shown. The
        // overall time is appended only when it exceeds the connection time by more than 50 ms:
        // 120 and 400 ms shows both, 120 and 160 ms shows only 120 ms.
        TestTotalText = result.ErrorKind is ProxyTestErrorKind.ManagerSide or ProxyTestErrorKind.Cancelled
            ? "Bağlantı süresi: — (bağlanılmadı)"
            : "Bağlantı süresi: " + result.ConnectionMs.ToString(CultureInfo.InvariantCulture) + " ms"
                + (result.OverallMs > result.ConnectionMs + 50 ? " (testin tamamı " + result.OverallMs.ToString(CultureInfo.InvariantCulture) + " ms)" : string.Empty);
        TestErrorKindText = "Hata türü: " + (result.Success ? "yok" : result.ErrorKindText);

        var notes = new List<string>();
        if (result.GatewaySource.Length > 0)
        {
            notes.Add("Gateway: " + result.GatewaySource);
        }

        // The list of tried gateway addresses is shown only when more than one was tried.
        if (result.TriedTargets.Count > 1)
        {
            notes.Add("Denenen gateway adresleri: " + string.Join("; ", result.TriedTargets));
        }

        notes.Add("Test hesap bilgisi göndermez (giriş paketi yok), gateway'e veri yazmaz ve doğrudan bağlantı denemez.");
        TestNote = string.Join(Environment.NewLine, notes);
    }

    /// <summary>Düzenleyicinin şu anki değerlerinden kurulan endpoint. Parola yazılmadıysa
    /// kayıtlı şifre çözülerek kullanılır.</summary>
    private ProxyEndpoint? EditorEndpoint(out string? error)
    {
        // The stored entry is passed so Build can keep stored values the draft leaves empty, under
        // the same rules a save would use.
        var existing = EditingId is { } id ? _store.Get(id) : null;

        var (entry, errors) = ProxyLibraryStore.Build(EditorDraft(), existing);
        if (entry is null)
        {
            error = string.Join(" ", errors);
            return null;
        }

        // A typed password wins. Otherwise the stored one is decrypted when the entry has
        // credentials and a stored password.
        string? password = _editorPassword.Length > 0 ? _editorPassword : null;
        // If credentials exist but no password is stored, the endpoint gets a user with a null
        // password.
        if (password is null && entry.HasCredentials && entry.HasPassword &&
            !SecretProtector.TryUnprotect(entry.PasswordProtected, out password))
        {
            error = "Kayıtlı şifre bu Windows kullanıcısında çözülemedi; şifreyi yeniden yazın.";
            return null;
        }

        error = null;
        // Username and password are passed only when the entry has credentials.
        return new ProxyEndpoint(entry.Protocol, entry.Host, entry.Port,
            entry.HasCredentials ? entry.Username : null,
            entry.HasCredentials ? password : null);
    }

    /// <summary>Kütüphane kaydından endpoint; kayıtlı şifre çözülür.</summary>
    internal static ProxyEndpoint? EndpointOf(ProxyLibraryEntry e, out string? error)
    {
        // Decryption is attempted only when the entry has both credentials and a stored password.
        // A failure returns null with an explanation.
        string? password = null;
        if (e.HasCredentials && e.HasPassword &&
            !SecretProtector.TryUnprotect(e.PasswordProtected, out password))
        {
            error = "Kayıtlı şifre bu Windows kullanıcısında çözülemedi (başka kullanıcı/bilgisayarda korunmuş olabilir); kaydı düzenleyip şifreyi yeniden girin.";
            return null;
        }

        error = null;
        return new ProxyEndpoint(e.Protocol, e.Host, e.Port,
            e.HasCredentials ? e.Username : null,
            e.HasCredentials ? password : null);
    }

    /// <summary>
    /// Builds the endpoint from a profile's own proxy fields rather than from a library entry.
    /// </summary>
    internal static ProxyEndpoint? EndpointOf(ProfileRecord p, out string? error)
    {
        var protocol = ProxyCapabilities.FromProfileKind(p.ProxyKind);
        // A profile kind that maps to no protocol means a direct connection, so there is nothing
        // to test.
        if (protocol is null)
        {
            error = "Bu hesap doğrudan bağlanıyor (proxy yok).";
            return null;
        }

        // An empty user counts as no credentials. The password is decrypted only when a user and a
        // non-empty protected password are both present.
        var user = string.IsNullOrEmpty(p.ProxyUser) ? null : p.ProxyUser;
        string? password = null;
        if (user is not null &&
            p.ProxyPasswordProtected is { Length: > 0 } &&
            !SecretProtector.TryUnprotect(p.ProxyPasswordProtected, out password))
        {
            error = "Hesabın proxy şifresi bu Windows kullanıcısında çözülemedi; proxy'yi yeniden atayın ya da şifreyi yeniden girin.";
            return null;
        }

        error = null;
        return new ProxyEndpoint(protocol.Value, p.ProxyHost, p.ProxyPort, user, user is null ? null : password);
    }

    // --- Kabuk bağlantıları ---

    /// <summary>Yazılan profili hesap satırına aktarır.</summary>
    private void ApplyProfile(AccountRowViewModel account, ProfileRecord profile)
    {
        // Recorded before SetProfile so the resulting Profile notification carries the known
        // instance and is ignored.
        _observedProfile = profile;
        account.SetProfile(profile);
    }

    /// <summary>Profiller değiştiğinde kabuğa haber verir; kabuk bağlamadıysa aynı veritabanını
    /// kullanan ana pencerenin profillerini yeniden yükler.</summary>
    private void DefaultReloadProfiles()
    {
        // A shell-provided callback takes precedence over the main-window fallback below.
        var hook = Services.ProfilesChanged;
        if (hook is not null)
        {
            hook();
            return;
        }

        // The fallback runs only on the UI thread, when the main window's MainViewModel uses this
        // same database instance. Otherwise nothing is reloaded.
        if (Application.Current is not { } application || !application.Dispatcher.CheckAccess() ||
            application.MainWindow?.DataContext is not MainViewModel main ||
            !ReferenceEquals(main.Database, Services.Db))
        {
            return;
        }

        main.ReloadProfiles();
    }

    /// <summary>Onay sorusu; bağlanmadıysa işlem onaylanmış sayılır.</summary>
    public Func<string, bool>? ConfirmHandler { get; set; }

    /// <summary>Düzenleyici kaydı hesap profillerini güncellediğinde çağrılır.</summary>
    internal Action? ReloadProfilesHook { get; set; }

    /// <summary>
    /// Selection changes made during a rebuild or reset are ignored here, because the caller
    /// recomputes pending state afterwards.
    /// </summary>
    partial void OnSelectedChoiceChanged(ProxyChoiceItem? value)
    {
        if (!_rebuilding)
        {
            UpdatePending();
        }
    }

    /// <summary>
    /// Every change to the filter text rebuilds the visible list and re-selects the entry by id.
    /// </summary>
    partial void OnFilterTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Each editor field hook only raises IsDirty, since IsEditorDirty compares the whole editor
    /// state with the baseline.
    /// </summary>
    partial void OnEditorNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnEditorProtocolChanged(ProxyProtocolOption? value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnEditorHostChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnEditorPortChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnEditorUserChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnEditorClearCredentialsChanged(bool value) => OnPropertyChanged(nameof(IsDirty));

    /// <summary>
    /// With no handler attached, every confirmation counts as accepted.
    /// </summary>
    private bool Confirm(string message) => ConfirmHandler?.Invoke(message) ?? true;

    /// <summary>
    /// The shared status line. Each call replaces the previous text and tone.
    /// </summary>
    private void Status(string text, ProxyTone tone)
    {
        StatusText = text;
        StatusTone = tone;
    }

    /// <summary>
    /// Caps stored messages at 160 characters. A 200-character text keeps its first 157 characters
    /// plus an ellipsis.
    /// </summary>
    private static string Short(string text) => text.Length <= 160 ? text : text[..157] + "…";
}
