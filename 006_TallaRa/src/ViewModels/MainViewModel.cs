using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>
/// Ana pencere: hesaplar (tablo ve Bilgisayar › Grup › Hesap ağacı), seçim ve kapsam, Manager günlüğü,
/// Başlat / Durdur / Yeniden başlat / sıraya alıp başlat komutları, profil kaydı/silme, istatistik ve durum
/// satırı. Hub olayları arka plandan gelir; hepsi pencerenin iş parçacığına aktarılır.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Günlük panelinde en çok bu kadar satır durur; kapsam değişince yeniden süzülen kayıt da bu kadardır.</summary>
    public const int MaxLogLines = 2000;

    private readonly Dispatcher _dispatcher;
    private readonly AccountSessionCommands _commands;
    private readonly DispatcherTimer _clock;
    private readonly List<LogEntry> _allLogs = [];
    private readonly Dictionary<string, bool> _expanded = new(StringComparer.Ordinal);
    private HashSet<string>? _logScope;
    private bool _uiVisible = true;
    private bool _rebuildingTree;
    /// <summary>Tablonun kapsamı: seçili grup ya da bilgisayar düğümü (hesap düğümü seçilince kapsam değişmez).</summary>
    private TreeNodeViewModel? _scope;

    public MainViewModel(ManagerDatabase data, ManagerHub hub, RemoteAgentListener listener)
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        Database = data;
        Hub = hub;
        Listener = listener;
        _commands = new AccountSessionCommands(hub, (level, profile, text) => AddManagerLog(level, profile, text));
        AccountPanel = new AccountPanelViewModel(new AccountPanelServices(data, hub) { ProfilesChanged = ReloadProfiles });
        AccountPanel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AccountPanelViewModel.HasAccount) or nameof(AccountPanelViewModel.Account))
                OnPropertyChanged(nameof(ShowAccountPanel));
        };
        AccountsView = CollectionViewSource.GetDefaultView(Accounts);
        AccountsView.Filter = o => o is AccountRowViewModel row && InScope(row);

        ReloadComputers();
        ReloadProfiles();

        hub.SessionChanged += view => Post(() => OnSession(view));
        hub.ComputerChanged += computer => Post(() => OnComputer(computer));
        hub.LogReceived += entry => Post(() => OnLog(entry));

        // Satırların zamanla değişen metinleri (süre, son etkinlik, bayatlık) saniyede bir denetlenir.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick(), _dispatcher);
        _clock.Start();
    }

    public ManagerDatabase Database { get; }
    public ManagerHub Hub { get; }
    public RemoteAgentListener Listener { get; }
    public AccountPanelViewModel AccountPanel { get; }

    /// <summary>Bütün hesaplar (profil sırasıyla). Tablo <see cref="AccountsView"/> üzerinden kapsama, aramaya ve durum süzgecine göre gösterir.</summary>
    public ObservableCollection<AccountRowViewModel> Accounts { get; } = [];
    public ICollectionView AccountsView { get; }
    public ObservableCollection<ComputerItemViewModel> Computers { get; } = [];
    public ObservableCollection<TreeNodeViewModel> TreeRoots { get; } = [];
    public ObservableCollection<LogLine> Logs { get; } = [];

    /// <summary>Bir hesabın satırı değişti (oturum durumu ya da profil).</summary>
    public event Action<Guid>? RowChanged;
    /// <summary>Her günlük kaydı (Agent, Worker ve Manager'ın kendi notları).</summary>
    public event Action<LogEntry>? LogEntryAdded;
    /// <summary>Günlük paneline satır eklendi.</summary>
    public event Action? LogsAppended;

    [ObservableProperty] private string _statusBar = "Hazır.";
    [ObservableProperty] private bool _treeVisible = true;
    [ObservableProperty] private bool _logPanelVisible;
    [ObservableProperty] private bool _autoScroll = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAccountPanel))] private bool _accountPanelVisible;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private MainStatusKind? _statusFilter;
    [ObservableProperty] private TreeNodeViewModel? _selectedNode;
    [ObservableProperty] private IReadOnlyList<AccountRowViewModel> _selectedAccounts = [];
    [ObservableProperty] private string _agentStatusText = string.Empty;
    [ObservableProperty] private string _scopeTitle = "Tüm hesaplar";
    [ObservableProperty] private string _scopeSubtitle = string.Empty;
    [ObservableProperty] private int _characterCount;
    [ObservableProperty] private int _inGameCount;
    [ObservableProperty] private int _accountCount;
    [ObservableProperty] private int _disconnectCount;
    [ObservableProperty] private string _expSummary = "—";
    [ObservableProperty] private string _levelSummary = "—";
    [ObservableProperty] private string _compactStats = string.Empty;

    /// <summary>Toplu başlatmada bilgisayar başına aynı anda girişte olabilecek hesap sayısı.</summary>
    public int BulkConcurrency { get; set; } = 2;

    public bool ShowAccountPanel => AccountPanelVisible && AccountPanel.HasAccount;

    /// <summary>Tablo başlığındaki "tümünü seç" kutusu: hepsi seçili true, hiçbiri false, bir kısmı null.</summary>
    public bool? SelectAllState
    {
        get
        {
            var visible = VisibleAccounts.Count;
            return SelectedAccounts.Count == 0 ? false : SelectedAccounts.Count >= visible ? true : null;
        }
    }

    public string VersionText { get; } = "Sürüm " + (Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "?");

    /// <summary>Tabloda şu an görünen hesaplar.</summary>
    public IReadOnlyList<AccountRowViewModel> VisibleAccounts => AccountsView.Cast<AccountRowViewModel>().ToList();

    public AccountRowViewModel? Row(Guid profileId) => Accounts.FirstOrDefault(r => r.Id == profileId);

    // ------------------------------------------------------------------ seçim ve kapsam

    public void SelectFromGrid(IReadOnlyList<AccountRowViewModel> rows)
    {
        SelectedAccounts = rows;
        // Tek hesap seçilince yan panel o hesaba geçer (kaydedilmemiş değişiklik varsa önce sorar).
        if (rows is [var single]) AccountPanel.RequestSelect(single);
    }

    partial void OnSelectedAccountsChanged(IReadOnlyList<AccountRowViewModel> value) => OnPropertyChanged(nameof(SelectAllState));

    partial void OnSelectedNodeChanged(TreeNodeViewModel? value)
    {
        if (_rebuildingTree) return;
        if (value is AccountNodeViewModel account)
        {
            AccountPanel.RequestSelect(account.Row);
            AccountPanelVisible = true;
            return;
        }
        _scope = value;
        ApplyScope();
    }

    /// <summary>Kapsamı, aramayı ve durum süzgecini temizler: bütün hesaplar görünür.</summary>
    public void ShowAll()
    {
        SelectedNode = null;
        _scope = null;
        SearchText = string.Empty;
        StatusFilter = null;
        ApplyScope();
    }

    partial void OnSearchTextChanged(string value) => ApplyScope();
    partial void OnStatusFilterChanged(MainStatusKind? value) => ApplyScope();

    private bool InScope(AccountRowViewModel row)
    {
        switch (_scope)
        {
            case GroupNodeViewModel group when !group.Accounts.Contains(row):
            case ComputerNodeViewModel computer when row.Profile.ComputerId != computer.Computer.Id:
                return false;
        }
        if (StatusFilter is { } kind && row.StatusKind != kind) return false;
        var text = SearchText.Trim();
        return text.Length == 0
            || row.ProfileName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.CharacterNick.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Group.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.ComputerName.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    private void ApplyScope()
    {
        AccountsView.Refresh();
        ScopeTitle = _scope switch
        {
            GroupNodeViewModel group => group.Title,
            ComputerNodeViewModel computer => computer.Title,
            _ => "Tüm hesaplar",
        };
        var shown = VisibleAccounts.Count;
        ScopeSubtitle = shown == Accounts.Count
            ? $"{Accounts.Count} hesap"
            : $"{shown} / {Accounts.Count} hesap gösteriliyor";
        UpdateStats();
        OnPropertyChanged(nameof(SelectAllState));
    }

    public void SetUiVisible(bool visible)
    {
        _uiVisible = visible;
        // Pencere gizliyken saat durur; görünür olunca satırlar hemen tazelenir.
        if (visible) Tick();
    }

    private void Tick()
    {
        if (!_uiVisible) return;
        var kindChanged = false;
        foreach (var row in Accounts)
            kindChanged |= row.RefreshTime();
        if (kindChanged)
        {
            RefreshTree();
            if (StatusFilter is not null) AccountsView.Refresh();
            UpdateStats();
        }
    }

    // ------------------------------------------------------------------ hub olayları

    private void Post(Action action)
    {
        if (_dispatcher.CheckAccess()) action();
        else _ = _dispatcher.BeginInvoke(action);
    }

    private void OnSession(SessionView view)
    {
        if (Row(view.Status.ProfileId) is not { } row) return;
        row.Update(view, Hub.Computer(row.Profile.ComputerId));
        RefreshTree();
        UpdateStats();
        RowChanged?.Invoke(row.Id);
    }

    private void OnComputer(ComputerState state)
    {
        if (Computers.All(c => c.Id != state.ComputerId) || Hub.Computer(state.ComputerId) is null)
        {
            ReloadComputers();
            RebuildTree();
        }
        Computers.FirstOrDefault(c => c.Id == state.ComputerId)?.Refresh();
        foreach (var row in Accounts.Where(r => r.Profile.ComputerId == state.ComputerId))
            if (row.Apply(Hub.Session(row.Id), Hub.Computer(row.Profile.ComputerId)))
                RowChanged?.Invoke(row.Id);
        UpdateAgentStatus();
        RefreshTree();
        UpdateStats();
    }

    private void OnLog(LogEntry entry)
    {
        _allLogs.Add(entry);
        if (_allLogs.Count > MaxLogLines) _allLogs.RemoveRange(0, _allLogs.Count - MaxLogLines);
        LogEntryAdded?.Invoke(entry);
        if (_logScope is not null && !_logScope.Contains(entry.Profile)) return;
        Logs.Add(new LogLine(entry));
        if (Logs.Count > MaxLogLines) Logs.RemoveAt(0);
        LogsAppended?.Invoke();
    }

    /// <summary>
    /// Manager'ın kendi günlük notu; <paramref name="summary"/> false ise satır bot penceresinin özet
    /// görünümüne düşmez, yalnız ayrıntılı günlükte görünür.
    /// </summary>
    public void AddManagerLog(LogLevel level, string profileName, string text, bool summary = true) =>
        Post(() => OnLog(new LogEntry(0, DateTime.UtcNow, level, "Manager", profileName, text, Summary: summary)));

    // ------------------------------------------------------------------ hesaplar ve bilgisayarlar

    private void ReloadComputers()
    {
        var states = Hub.Computers;
        foreach (var gone in Computers.Where(c => states.All(s => s.ComputerId != c.Id)).ToList())
            Computers.Remove(gone);
        foreach (var state in states)
            if (Computers.All(c => c.Id != state.ComputerId))
                Computers.Add(new ComputerItemViewModel(state));
        UpdateAgentStatus();
    }

    /// <summary>Profilleri veritabanından yeniden okur: satırlar kimliğe göre korunur, yenileri eklenir, silinenler çıkar.</summary>
    public void ReloadProfiles()
    {
        var profiles = Database.GetProfiles();
        foreach (var gone in Accounts.Where(r => profiles.All(p => p.Id != r.Id)).ToList())
            Accounts.Remove(gone);
        for (var i = 0; i < profiles.Count; i++)
        {
            var profile = profiles[i];
            var computer = Hub.Computer(profile.ComputerId);
            var row = Row(profile.Id);
            if (row is null)
            {
                row = new AccountRowViewModel(profile, computer?.Name ?? "Atanmamış");
                Accounts.Insert(Math.Min(i, Accounts.Count), row);
            }
            else
            {
                var at = Accounts.IndexOf(row);
                if (at != i && i < Accounts.Count) Accounts.Move(at, i);
                if (!Equals(row.Profile, profile)) row.SetProfile(profile);
            }
            row.Apply(Hub.Session(profile.Id), computer);
        }
        RebuildTree();
        ApplyScope();
        foreach (var row in Accounts) RowChanged?.Invoke(row.Id);
    }

    /// <summary>Profili kaydeder ve listeyi yeniler. Ad çakışması SQLite kısıt hatası olarak çağırana döner.</summary>
    public void SaveProfile(ProfileRecord profile)
    {
        Database.UpsertProfile(profile);
        ReloadProfiles();
    }

    public void DeleteProfiles(IReadOnlyList<AccountRowViewModel> rows)
    {
        foreach (var row in rows)
            Database.DeleteProfile(row.Id);
        ReloadProfiles();
        StatusBar = $"{rows.Count} hesap profili silindi.";
        AddManagerLog(LogLevel.Info, "-", "Silinen hesap profilleri: " + string.Join(", ", rows.Select(r => r.ProfileName)), false);
    }

    public void RemoveComputer(ComputerItemViewModel computer)
    {
        if (computer.IsLocal) return;
        Database.DeleteComputer(computer.Id);
        Hub.ReloadComputers();
        ReloadComputers();
        ReloadProfiles();
        StatusBar = $"{computer.Name} eşleştirmesi silindi; hesapları atanmamış duruma geçti.";
    }

    private void UpdateAgentStatus()
    {
        var connected = Computers.Count(c => c.Connected);
        AgentStatusText = Computers.Count switch
        {
            0 => "Agent yok",
            1 => Computers[0].Connected ? "Agent bağlı" : "Agent bağlı değil",
            _ => $"Agent: {connected}/{Computers.Count} bağlı",
        };
    }

    // ------------------------------------------------------------------ ağaç

    /// <summary>
    /// Birden çok bilgisayar varsa kökler bilgisayarlardır (altında gruplar), tek bilgisayarda kökler gruplardır.
    /// Bilgisayarı bulunmayan hesaplar kökteki gruplarda durur. Açık/kapalı durumu yeniden kurulumda korunur.
    /// </summary>
    private void RebuildTree()
    {
        foreach (var node in Flatten(TreeRoots).Where(n => n is not AccountNodeViewModel))
            _expanded[KeyOf(node)] = node.IsExpanded;
        var selectedKey = SelectedNode is null ? null : KeyOf(SelectedNode);
        var scopeKey = _scope is null ? null : KeyOf(_scope);

        TreeRoots.Clear();
        var byComputer = Computers.Count > 1;
        foreach (var computer in byComputer ? Computers.ToList() : [])
        {
            var node = new ComputerNodeViewModel(computer);
            AddGroups(node.Children, Accounts.Where(r => r.Profile.ComputerId == computer.Id), computer.Id);
            Restore(node);
            TreeRoots.Add(node);
        }
        var rest = byComputer
            ? Accounts.Where(r => Computers.All(c => c.Id != r.Profile.ComputerId))
            : Accounts;
        AddGroups(TreeRoots, rest, null);

        _scope = scopeKey is null ? null : Flatten(TreeRoots).FirstOrDefault(n => KeyOf(n) == scopeKey);
        if (selectedKey is not null)
        {
            var again = Flatten(TreeRoots).FirstOrDefault(n => KeyOf(n) == selectedKey);
            if (again is not null) again.IsSelected = true;
            // Seçili düğüm yeni ağaçta yeni bir nesnedir; seçim ona taşınır (panel yeniden seçilmez).
            _rebuildingTree = true;
            try { SelectedNode = again; }
            finally { _rebuildingTree = false; }
        }
    }

    private void AddGroups(ICollection<TreeNodeViewModel> target, IEnumerable<AccountRowViewModel> rows, Guid? computerId)
    {
        foreach (var group in rows.GroupBy(r => r.Group).OrderBy(g => g.Key, MainNaturalComparer.Instance))
        {
            var node = new GroupNodeViewModel(group.Key, computerId);
            foreach (var row in group.OrderBy(r => r.NameText, MainNaturalComparer.Instance))
                node.Children.Add(new AccountNodeViewModel(row));
            Restore(node);
            target.Add(node);
        }
    }

    private void Restore(TreeNodeViewModel node)
    {
        if (_expanded.TryGetValue(KeyOf(node), out var open)) node.IsExpanded = open;
    }

    private static string KeyOf(TreeNodeViewModel node) => node switch
    {
        ComputerNodeViewModel c => "c:" + c.Computer.Id.ToString("N"),
        GroupNodeViewModel g => "g:" + g.ComputerId?.ToString("N") + ":" + g.Group,
        AccountNodeViewModel a => "a:" + a.Row.Id.ToString("N"),
        _ => node.Header,
    };

    private static IEnumerable<TreeNodeViewModel> Flatten(IEnumerable<TreeNodeViewModel> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    private void RefreshTree()
    {
        foreach (var node in Flatten(TreeRoots)) node.Refresh();
    }

    // ------------------------------------------------------------------ istatistik

    private void UpdateStats()
    {
        var rows = VisibleAccounts;
        AccountCount = rows.Count;
        CharacterCount = rows.Count(r => r.HasNick);
        InGameCount = rows.Count(r => r.IsInGameVerified);
        DisconnectCount = rows.Sum(r => r.Disconnects ?? 0);
        var exp = rows.Where(r => r.ExpPercent is not null).Select(r => r.ExpPercent!.Value).ToList();
        ExpSummary = exp.Count == 0 ? "—" : "ort. " + MainRelativeTime.Percent(exp.Average());
        var levels = rows.Where(r => r.LevelValue is not null).Select(r => r.LevelValue!.Value).ToList();
        LevelSummary = levels.Count == 0 ? "—"
            : levels.Min() == levels.Max() ? levels.Min().ToString(CultureInfo.InvariantCulture)
            : $"{levels.Min()}–{levels.Max()}";
        CompactStats = $"Karakter {CharacterCount} · Oyunda {InGameCount} · Hesap {AccountCount} · Kopma {DisconnectCount} · EXP {ExpSummary} · Seviye {LevelSummary}";
    }

    // ------------------------------------------------------------------ komutlar

    /// <summary>
    /// Komutun hedefi: bir satır, grup ya da bilgisayar düğümü, ya da kaynağı belirten
    /// <see cref="MainCommandSource"/>; hedef yoksa tablodaki seçim.
    /// </summary>
    private (IReadOnlyList<AccountRowViewModel> Rows, string Origin) Targets(object? parameter, string action)
    {
        var (path, target) = parameter is MainCommandSource source ? (source.Path, source.Target) : ((string?)null, parameter);
        IReadOnlyList<AccountRowViewModel> rows = target switch
        {
            AccountRowViewModel row => [row],
            AccountNodeViewModel node => [node.Row],
            GroupNodeViewModel group => group.Accounts.ToList(),
            ComputerNodeViewModel computer => Accounts.Where(r => r.Profile.ComputerId == computer.Computer.Id).ToList(),
            _ => SelectedAccounts,
        };
        var where = path ?? target switch
        {
            AccountRowViewModel or AccountNodeViewModel => "Hesap menüsü",
            GroupNodeViewModel or ComputerNodeViewModel => "Ağaç menüsü",
            _ => "Seçili hesaplar",
        };
        return (rows, CommandOrigin.MainWindow + " › " + where + " › " + action);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task StartAsync(object? parameter)
    {
        var (rows, origin) = Targets(parameter, "Başlat");
        var targets = rows.Where(r => !r.IsActive).ToList();
        if (targets.Count == 0)
        {
            StatusBar = rows.Count == 0 ? "Başlatmak için hesap seçin." : "Seçili hesaplar zaten çalışıyor.";
            return;
        }
        StatusBar = $"{targets.Count} hesap başlatılıyor…";
        var results = await Task.WhenAll(targets.Select(r => _commands.StartAsync(r, origin)));
        StatusBar = $"Başlat: {results.Count(r => r.Accepted)}/{targets.Count} hesap Agent'a iletildi.";
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task StopAsync(object? parameter)
    {
        var (rows, origin) = Targets(parameter, "Durdur");
        if (rows.Count == 0)
        {
            StatusBar = "Durdurmak için hesap seçin.";
            return;
        }
        var results = await Task.WhenAll(rows.Select(r => _commands.StopAsync(r, origin)));
        StatusBar = $"Durdur: {results.Count(r => r.Accepted)}/{rows.Count} hesap için Agent onayladı.";
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RestartAsync(object? parameter)
    {
        var (rows, origin) = Targets(parameter, "Yeniden başlat");
        if (rows.Count == 0)
        {
            StatusBar = "Yeniden başlatmak için hesap seçin.";
            return;
        }
        var results = await Task.WhenAll(rows.Select(r => _commands.RestartAsync(r, origin)));
        StatusBar = $"Yeniden başlat: {results.Count(r => r.Accepted)}/{rows.Count} hesap Agent'a iletildi.";
    }

    /// <summary>Hedefteki çalışmayan hesapları bilgisayar başına <see cref="BulkConcurrency"/> sınırıyla sırayla başlatır.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task QueueStartAsync(object? parameter)
    {
        var (rows, origin) = Targets(parameter, "Sıraya alıp başlat");
        var targets = rows.Where(r => !r.IsActive).ToList();
        if (targets.Count == 0)
        {
            StatusBar = rows.Count == 0 ? "Sıraya almak için hesap seçin." : "Seçili hesaplar zaten çalışıyor.";
            return;
        }
        await RunQueueAsync(targets, origin, string.Empty);
    }

    /// <summary>"Tümünü başlat": tabloda görünen, çalışmayan ve toplu başlatmadan hariç tutulmamış hesaplar sıraya alınır.</summary>
    public void StartAllVisible(string path)
    {
        var visible = VisibleAccounts;
        var eligible = AccountStartAllLogic.Eligible(visible);
        var excluded = AccountStartAllLogic.Excluded(visible);
        var note = excluded > 0 ? $" {excluded} hesap 'Tümünü başlat' dışında bırakıldı." : string.Empty;
        if (eligible.Count == 0)
        {
            StatusBar = "Başlatılacak hesap yok (görünen hesaplar çalışıyor ya da hariç tutulmuş)." + note;
            return;
        }
        _ = RunQueueAsync(eligible, CommandOrigin.MainWindow + " › " + path + " › Tümünü başlat", note);
    }

    private async Task RunQueueAsync(IReadOnlyList<AccountRowViewModel> rows, string origin, string note)
    {
        StatusBar = $"{rows.Count} hesap sıraya alındı (bilgisayar başına {BulkConcurrency} giriş).{note}";
        AddManagerLog(LogLevel.Info, "-", $"Sıraya alıp başlat: {rows.Count} hesap, bilgisayar başına {BulkConcurrency} eşzamanlı giriş.", false);
        var started = await _commands.StartQueuedAsync(rows, () => BulkConcurrency, origin);
        StatusBar = $"Sıradaki başlatma bitti: {started}/{rows.Count} hesap Agent'a iletildi.{note}";
    }

    /// <summary>Günlük panelini açar; hedef verilirse yalnız o hesapların satırlarını gösterir.</summary>
    [RelayCommand]
    private void OpenLogs(object? parameter)
    {
        var target = parameter is MainCommandSource source ? source.Target : parameter;
        var (rows, _) = Targets(target, "Günlükler");
        _logScope = target is null ? null : rows.Select(r => r.ProfileName).ToHashSet(StringComparer.Ordinal);
        Logs.Clear();
        foreach (var entry in _allLogs.Where(e => _logScope is null || _logScope.Contains(e.Profile)))
            Logs.Add(new LogLine(entry));
        LogPanelVisible = true;
        StatusBar = _logScope is null ? "Günlük: bütün kayıtlar." : "Günlük: " + string.Join(", ", _logScope) + ".";
        LogsAppended?.Invoke();
    }
}
