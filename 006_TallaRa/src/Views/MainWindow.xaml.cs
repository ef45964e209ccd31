/*
 * Wires the main window to its view model and handles the actions that change data or open
 * windows. The constructor builds or accepts a registry of bot windows keyed by account id, hooks
 * log auto-scroll and closing, applies saved column visibility, subscribes to row changes for
 * character choice, binds shortcuts, and calls InitProLayout last. Bot windows are opened, toggled
 * and cleaned up through the registry, which runs ApplyBotWindowAction's steps; off-screen mode
 * places new windows outside every monitor. Character choice dialogs are held per request id and
 * closed when a profile's request changes. Context-menu handlers resolve their target through
 * MenuTarget, and account, proxy and computer edits go through modal dialogs before reaching the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Data;
using TallaRa.Views.Main;
using TallaRa.ViewModels;
using Shared = Alrorex.Shared;

namespace TallaRa.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set after InitializeComponent; code that runs during XAML loading can't use it.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Maps account ids to open bot windows; each window's Closed handler removes its own entry.
    /// </summary>
    private readonly BotWindowRegistry<BotWindow> _botWindows;

    /// <summary>
    /// Keyed by character-choice request id; each dialog's Tag holds the profile id it belongs to.
    /// </summary>
    private readonly Dictionary<Guid, CharacterChoiceWindow> _choiceWindows = [];

    /// <summary>
    /// Passes App.ScreenshotRun as the off-screen flag and lets the constructor build the registry.
    /// </summary>
    public MainWindow(MainViewModel vm) : this(vm, null, App.ScreenshotRun)
    {
    }

    /// <summary>
    /// A given registry is used as is; otherwise a new one is built from window visibility, window
    /// state and ApplyBotWindowAction.
    /// </summary>
    internal MainWindow(MainViewModel vm, BotWindowRegistry<BotWindow>? registry, bool offScreenBotWindows)
    {
        // Set first, because CreateBotWindow and character dialogs read it.
        OffScreenBotWindows = offScreenBotWindows;
        _botWindows = registry ?? new BotWindowRegistry<BotWindow>(
            w => w.IsVisible,
            w => w.WindowState,
            ApplyBotWindowAction);
        // Named elements exist only after this call.
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.LogsAppended += () =>
        {
            // When auto-scroll is on and the list isn't empty, the last item is scrolled into view
            // after each append.
            if (vm.AutoScroll && ((System.Collections.ICollection)LogList.Items).Count is > 0)
                LogList.ScrollIntoView(LogList.Items[((System.Collections.ICollection)LogList.Items).Count - 1]);
        };
        Closing += (_, _) =>
        {
            vm.AddManagerLog(Shared.LogLevel.Info, "-",
                "Manager kapatılıyor; oyun oturumları Agent'larda sürer.", false);
            // A snapshot is taken because each Close raises Closed, which calls Forget on the
            // registry.
            foreach (var window in _botWindows.Windows.ToList())
                window.Close();
        };
        // DWM needs a window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => UseDarkTitleBar(this);

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.TreeVisible))
                ApplyTreeVisibility();
        };
        // Applies the starting tree visibility; the layout call inside returns early until
        // InitProLayout has run.
        ApplyTreeVisibility();

        // Column visibility must be in place before the first layout measures GridComfortWidth.
        BuildColumnMenu();

        vm.RowChanged += OnRowChangedForCharacterChoice;

        // ── Kısayollar ──
        InputBindings.Add(new KeyBinding(new RelayKeyCommand(() => OnAddAccount(this, new RoutedEventArgs())),
            Key.N, ModifierKeys.Control));
        // Ctrl+L flips the log panel; ApplyLogPanel reacts through the property change.
        InputBindings.Add(new KeyBinding(new RelayKeyCommand(() => vm.LogPanelVisible = !vm.LogPanelVisible),
            Key.L, ModifierKeys.Control));
        // Delete and Enter are caught only while the grid has focus; Delete goes through the same
        // confirmation as the menu, and Enter opens windows for the selection.
        AccountGrid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete)      { OnDeleteAccount(this, new RoutedEventArgs()); e.Handled = true; }
            if (e.Key == Key.Enter)       { OpenSelectedWindows(); e.Handled = true; }
        };

        // Last, so all wiring and column visibility exist when the first layout runs.
        InitProLayout();
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Public and static so other windows can call it once they have a handle; attribute 20 is
    /// tried first, attribute 19 only if that call returns nonzero, and any exception is swallowed
    /// so a missing DWM entry point can't stop the window from opening.
    /// </summary>
    public static void UseDarkTitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var dark = 1;
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int)); // eski Windows 10 kimlik
        }
        catch (Exception) { }
    }

    private void OnLicense(object sender, RoutedEventArgs e) => LicenseWindow.Display(this);

    private void ApplyTreeVisibility()
    {
        // The splitter follows the panel, and layout then frees or restores the tree column.
        TreePanel.Visibility = _vm.TreeVisible ? Visibility.Visible : Visibility.Collapsed;
        TreeSplitter.Visibility = TreePanel.Visibility;
        ApplyResponsiveLayout();
    }

    /// <summary>K/V'de kayıtlı ayar yoksa null (varsayılanlar), varsa görünür sütun kümesi.
    /// v2 ("|" ayraçlı yeni anahtar) aynen okunur; yalnız v1 varsa temel sütunlara
    /// eski anahtardaki güncel adlar eklenir.</summary>
    internal static HashSet<string>? VisibleColumnsFromSettings(string? saved, string? legacy)
    {
        // A stored new-format value wins even when empty, which leaves only the fixed column.
        // Example: "EXP|DC" gives {EXP, DC, Karakter Adı}.
        if (saved is not null)
            return [.. saved.Split('|', StringSplitOptions.RemoveEmptyEntries), FixedColumn];
        // Null from both keys keeps the visibility set in XAML.
        if (legacy is null) return null;
        // Old headers "Adı", "Ölü/Yaşıyor", "Durum" and "Karakter" are dropped, and the rest join
        // the core set. Example: "Adı|Seviye" gives only the six core headers, since Seviye is
        // already one of them.
        var visible = legacy.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Where(h => h is not ("Adı" or "Ölü/Yaşıyor" or "Durum" or "Karakter"));
        return [.. CoreColumns.Concat(visible)];
    }

    private void BuildColumnMenu()
    {
        var visible = VisibleColumnsFromSettings(_vm.Database.GetSetting(ColumnsSetting),
            _vm.Database.GetSetting(LegacyColumnsSetting));

        var headerMenu = new ContextMenu();
        var columnsButtonMenu = new ContextMenu();
        foreach (var column in AccountGrid.Columns)
        {
            // Null headers become "?", the same fallback SyncColumnMenus uses to match items back
            // to columns.
            var header = column.Header?.ToString() ?? "?";
            if (visible is not null)
                column.Visibility = visible.Contains(header) ? Visibility.Visible : Visibility.Collapsed;
            if (header == FixedColumn) column.Visibility = Visibility.Visible;   // zorunlu, asla gizlenmez

            // Builds one item per menu, each capturing this column; after a click, SyncColumnMenus
            // brings the other two menus' items into line.
            MenuItem MakeItem()
            {
                var item = new MenuItem
                {
                    Header = header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible,
                    Visibility = header == FixedColumn ? Visibility.Collapsed : Visibility.Visible,
                };
                item.Click += (_, _) =>
                {
                    column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                    // Order matters: save the new set, re-tick all menus, then lay out again so a
                    // returned column can squeeze the tree or push the panel into overlay.
                    SaveColumns();
                    SyncColumnMenus();
                    ApplyResponsiveLayout();     // dar pencerede geri gelen sütun alanı kırpar, iç içe girmez
                };
                return item;
            }

            // The same column appears in the XAML Columns menu, the header right-click menu and
            // the Columns button menu.
            ColumnsMenu.Items.Add(MakeItem());
            headerMenu.Items.Add(MakeItem());
            columnsButtonMenu.Items.Add(MakeItem());
        }

        // The new style is based on the existing implicit header style, so theming is kept and
        // only the context menu is added.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
            (Style)FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
        headerStyle.Setters.Add(new Setter(ContextMenuProperty, headerMenu));
        AccountGrid.ColumnHeaderStyle = headerStyle;
        // Kept so SyncColumnMenus and OnColumnsButtonClick can reach the code-built menus.
        _headerMenu = headerMenu;
        _columnsButtonMenu = columnsButtonMenu;
    }

    private ContextMenu? _headerMenu;
    private ContextMenu? _columnsButtonMenu;

    /// <summary>
    /// Sets each item in all three menus from the current visibility of the column with the same
    /// header text.
    /// </summary>
    private void SyncColumnMenus()
    {
        foreach (var menu in new ItemsControl?[] { ColumnsMenu, _headerMenu, _columnsButtonMenu }.OfType<ItemsControl>())
            foreach (var item in menu.Items.OfType<MenuItem>())
                item.IsChecked = AccountGrid.Columns.First(c => (c.Header?.ToString() ?? "?") == (string)item.Header)
                    .Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Writes only to the new key, so from then on VisibleColumnsFromSettings ignores the legacy
    /// value.
    /// </summary>
    private void SaveColumns() => _vm.Database.SetSetting(ColumnsSetting,
        string.Join('|', AccountGrid.Columns.Where(c => c.Visibility == Visibility.Visible).Select(c => c.Header?.ToString())));

    /// <summary>
    /// Passes every selected row at once for multi-selection.
    /// </summary>
    private void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _vm.SelectFromGrid(AccountGrid.SelectedItems.OfType<AccountRowViewModel>().ToList());

    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A non-tree-node selection gives null; an account node also selects and scrolls to its
        // grid row, which can raise OnAccountSelectionChanged.
        _vm.SelectedNode = e.NewValue as TreeNodeViewModel;
        if (e.NewValue is AccountNodeViewModel account)
        {
            AccountGrid.SelectedItem = account.Row;
            AccountGrid.ScrollIntoView(account.Row);
        }
    }

    private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only the left button opens or closes a window.
        if (e.ChangedButton != MouseButton.Left) return;
        var row = TreeAccountAt(e.OriginalSource as DependencyObject);
        if (row is not null)
        {
            ToggleBotWindow(row);
            // Marked handled so the tree does not process the double-click further.
            e.Handled = true;
        }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var row = GridAccountAt(AccountGrid, e.OriginalSource as DependencyObject);
        if (row is not null) ToggleBotWindow(row);
    }

    /// <summary>
    /// Ağaçta tıklanan öğenin hesap satırı — yalnız hesap düğümünde dolu.
    /// </summary>
    internal static AccountRowViewModel? TreeAccountAt(DependencyObject? source)
    {
        // Walks up from the clicked element to its TreeViewItem; group and computer nodes give
        // null.
        return FindAncestor<TreeViewItem>(source)?.DataContext is AccountNodeViewModel node ? node.Row : null;
    }

    internal static AccountRowViewModel? GridAccountAt(ItemsControl grid, DependencyObject? source)
    {
        if (source is null) return null;
        // Finds the DataGridRow that contains the clicked element; header or empty-area clicks
        // give null.
        return ItemsControl.ContainerFromElement(grid, source) is DataGridRow { Item: AccountRowViewModel row } ? row : null;
    }

    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the tree always opens, unlike double-click, which toggles.
        if (e.Key == Key.Enter && AccountTree.SelectedItem is AccountNodeViewModel { Row: var row })
        {
            OpenBotWindow(row);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Seçili hesapların (en çok 8) bot pencerelerini açar.
    /// </summary>
    private void OpenSelectedWindows()
    {
        // At most the first 8 selected accounts get windows.
        var rows = _vm.SelectedAccounts.Take(8).ToList();
        foreach (var row in rows)
            OpenBotWindow(row);
    }

    /// <summary>
    /// Open shows the account's window; Toggle flips it; both pass CreateBotWindow as the factory.
    /// </summary>
    public void OpenBotWindow(AccountRowViewModel row) =>
        _botWindows.Open(row.Id, () => CreateBotWindow(row));

    public void ToggleBotWindow(AccountRowViewModel row) =>
        _botWindows.Toggle(row.Id, () => CreateBotWindow(row));

    /// <summary>
    /// Menü maddesinin gösterdiği başlığa göre açık pencereleri tutan durum makinesine
    /// (<see cref="BotWindowRegistry{T}"/>) bırakılır.
    /// </summary>
    public void ToggleBotWindowFromMenu(AccountRowViewModel row, string? shownHeader) =>
        _botWindows.Run(row.Id, () => CreateBotWindow(row),
            state => BotWindowToggle.ForMenu(shownHeader, state));

    public IReadOnlyCollection<BotWindow> OpenBotWindows => _botWindows.Windows;

    internal bool OffScreenBotWindows { get; }

    /// <summary>
    /// Each window gets its own view model over the shared main view model and this row.
    /// </summary>
    private BotWindow CreateBotWindow(AccountRowViewModel row)
    {
        var window = new BotWindow(new BotWindowViewModel(_vm, row));
        if (OffScreenBotWindows) PlaceOffScreen(window);
        // Forget gets both the id and this instance.
        window.Closed += (_, _) => _botWindows.Forget(row.Id, window);
        return window;
    }

    /// <summary>Pencereyi ekran dışına, etkinleşmeden ve görev çubuğunda görünmeden
    /// açılacak şekilde ayarlar.</summary>
    internal static void PlaceOffScreen(Window window)
    {
        // Manual placement is needed, or the startup location would override Left and Top.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000;   // bilerek hiçbir monitörün WorkingArea'sında değil
        window.Top = 0;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
    }

    /// <summary>
    /// Activation steps are allowed only when windows are on screen.
    /// </summary>
    internal IReadOnlyList<BotWindowStep> StepsFor(BotWindowAction action) =>
        BotWindowToggle.Steps(action, !OffScreenBotWindows);

    private void ApplyBotWindowAction(BotWindow window, BotWindowAction action)
    {
        // Runs the steps in the order BotWindowToggle gives them.
        foreach (var step in StepsFor(action))
            switch (step)
            {
                case BotWindowStep.Hide: window.Hide(); break;
                case BotWindowStep.Show: window.Show(); break;
                case BotWindowStep.Restore: window.WindowState = WindowState.Normal; break;
                case BotWindowStep.Activate: window.Activate(); break;
            }
    }

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        // Visual elements climb via VisualTreeHelper, others, such as text content, via the
        // logical tree; the start element itself is returned if it is already a T.
        while (element is not null && element is not T)
            element = element is Visual
                ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    /// <summary>Karakter seçimi gerektiren satırın durumu değiştiğinde tek bir seçim kutusu açılır.</summary>
    private void OnRowChangedForCharacterChoice(Guid profileId)
    {
        // Does nothing when the row is gone or has no status.
        var row = _vm.Row(profileId);
        if (row?.Status is not { } status)
            return;

        // Closes this profile's dialogs whose request id differs from the current one, including
        // when there is no request any more; the list copy allows removal while looping.
        foreach (var (staleRequestId, window) in _choiceWindows.Where(p =>
                     p.Value.Tag is Guid id && id == profileId && p.Key != status.CharacterChoiceId).ToList())
        {
            _choiceWindows.Remove(staleRequestId);
            window.CloseWithoutAnswer();
        }

        // One dialog per request: it needs a request id, at least one choice, and no dialog
        // already open for that id.
        if (status.CharacterChoiceId is not { } requestId ||
            status.CharacterChoices is not { Count: > 0 } choices ||
            _choiceWindows.ContainsKey(requestId))
            return;

        // The wanted character falls back to the profile's character name.
        var dialog = new CharacterChoiceWindow(row.ProfileName,
            status.WantedCharacter ?? row.Profile.CharacterName, choices) { Owner = this, Tag = profileId };
        _choiceWindows[requestId] = dialog;
        dialog.Completed += async w =>
        {
            // The entry is removed before sending, so a later row change can open a dialog for a
            // new request.
            _choiceWindows.Remove(requestId);
            var r = await _vm.Hub.SendCharacterChoiceAsync(row.Profile, requestId, w.Chosen,
                "Manager › Karakter seçim kutusu");
            // A null Chosen means cancel; the log level is Info when the hub accepted and Warning
            // otherwise.
            _vm.AddManagerLog(r.Accepted ? Shared.LogLevel.Info : Shared.LogLevel.Warning, row.ProfileName,
                w.Chosen is null ? "Karakter seçimi iptal edildi — " + r.Message
                    : "Karakter seçildi: " + w.Chosen + " — " + r.Message, false);
            // The row is fetched again by profile id so the latest profile is copied with the new
            // character name.
            if (w.Chosen is not null && w.SaveToProfile &&
                _vm.Row(profileId) is { } saved)
            {
                _vm.SaveProfile(saved.Profile with { CharacterName = w.Chosen });
                _vm.StatusBar = saved.ProfileName + ": profildeki karakter '" + w.Chosen + "' olarak güncellendi.";
            }
        };
        if (OffScreenBotWindows) PlaceOffScreen(dialog);
        dialog.Show();
        // Off-screen dialogs are shown without activation.
        if (!OffScreenBotWindows) dialog.Activate();
    }

    // ── Hesap satırı sağ tık menüsü ──

    private static object? MenuTarget(object sender) => sender is MenuItem { DataContext: var d }
        ? d switch
        {
            AccountNodeViewModel node => node.Row,
            AccountRowViewModel row => row,
            GroupNodeViewModel group => group,
            ComputerNodeViewModel computer => computer,
            _ => (object?)null,
        }
        : null;

    /// <summary>
    /// MenuTarget maps the item's DataContext: an account node to its row, and rows, group nodes
    /// and computer nodes as they are; anything else is null, which the commands receive unchanged.
    /// </summary>
    private void OnRowStart(object sender, RoutedEventArgs e) => _vm.StartCommand.Execute(MenuTarget(sender));
    private void OnRowStop(object sender, RoutedEventArgs e) => _vm.StopCommand.Execute(MenuTarget(sender));
    private void OnRowRestart(object sender, RoutedEventArgs e) => _vm.RestartCommand.Execute(MenuTarget(sender));
    private void OnRowOpenLogs(object sender, RoutedEventArgs e) => _vm.OpenLogsCommand.Execute(MenuTarget(sender));

    /// <summary>
    /// A null parameter queues the current selection.
    /// </summary>
    private void OnQueueSelected(object sender, RoutedEventArgs e) => _vm.QueueStartCommand.Execute(null);
    private void OnNodeQueueStart(object sender, RoutedEventArgs e) => _vm.QueueStartCommand.Execute(MenuTarget(sender));
    private void OnNodeStop(object sender, RoutedEventArgs e) => _vm.StopCommand.Execute(MenuTarget(sender));
    private void OnNodeRestart(object sender, RoutedEventArgs e) => _vm.RestartCommand.Execute(MenuTarget(sender));
    private void OnNodeLogs(object sender, RoutedEventArgs e) => _vm.OpenLogsCommand.Execute(MenuTarget(sender));
    private void OnRowOpenWindow(object sender, RoutedEventArgs e)
    {
        // A row target opens only that account; otherwise the selection, up to 8.
        if (MenuTarget(sender) is AccountRowViewModel row) OpenBotWindow(row);
        else OpenSelectedWindows();
    }

    private void OnRowMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
            UpdateRowMenu(menu, RowMenuAccount(menu)?.Id is { } id ? _botWindows.StateOf(id) : null);
    }

    /// <summary>
    /// Satır menüsündeki pencere maddesinin başlığını pencerenin durumuna göre ayarlar;
    /// menünün hesabı yoksa madde kapalıdır.
    /// </summary>
    internal static void UpdateRowMenu(ItemsControl menu, BotWindowState? target)
    {
        // Menus without an item named RowWindowToggle are left alone.
        var toggle = menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Name == "RowWindowToggle");
        if (toggle is null) return;
        // A null state shows the header for a missing window.
        toggle.Header = BotWindowToggle.MenuHeader(target ?? BotWindowState.Missing);
        toggle.IsEnabled = target is not null;
    }

    private void OnRowToggleWindow(object sender, RoutedEventArgs e)
    {
        // The header the user clicked is sent on, so the action matches what the menu said.
        if (sender is MenuItem { Parent: ContextMenu menu, Header: var shown } &&
            RowMenuAccount(menu) is { } row)
            ToggleBotWindowFromMenu(row, shown as string);
    }

    /// <summary>
    /// Menünün ait olduğu hesap: önce menünün açıldığı öğenin verisi (satır ya da ağaç düğümü),
    /// o yoksa menünün kendi verisi.
    /// </summary>
    internal static AccountRowViewModel? RowMenuAccount(ContextMenu menu) =>
        AccountOf(menu.PlacementTarget is FrameworkElement { DataContext: var dataContext } ? dataContext : null)
            ?? AccountOf(menu.DataContext);

    /// <summary>
    /// Rows are returned as is; account nodes give their row; anything else gives null.
    /// </summary>
    private static AccountRowViewModel? AccountOf(object? context) => context switch
    {
        AccountRowViewModel row => row,
        AccountNodeViewModel { Row: var row } => row,
        _ => null,
    };

    private void OnStartAllVisible(object sender, RoutedEventArgs e) => _vm.StartAllVisible(ToolbarPath);

    /// <summary>Toplu başlatma eşzamanlılığı — seçim yalnız bu bilgisayarın <i>sonraki</i>
    /// başlatmalarına uygulanır; çalışan oturumlara dokunmaz.</summary>
    private void OnConcurrency(object sender, RoutedEventArgs e)
    {
        // Non-numeric tags are ignored.
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var value))
        {
            _vm.BulkConcurrency = value;
            _vm.StatusBar = $"Toplu giriş eşzamanlılığı: bilgisayar başına {value} hesap.";
        }
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    // ── Hesap CRUD ──

    private void OnAddAccount(object sender, RoutedEventArgs e)
    {
        // The group list is the distinct groups across all stored profiles; a null profile opens
        // an empty editor for a new account.
        var dialog = new AccountEditorWindow(_vm.Computers.ToList(), null,
            _vm.Database.GetProfiles().Select(p => p.Group).Distinct().ToList())
        {
            Owner = this,
        };
        if (dialog.ShowDialog() == true && dialog.Result is { } profile)
            Save(profile);
    }

    private void OnEditAccount(object sender, RoutedEventArgs e)
    {
        // Uses the menu's row, or else the selection when it holds exactly one account.
        var row = MenuTarget(sender) as AccountRowViewModel
            ?? (_vm.SelectedAccounts is [{ } single] ? single : null);
        if (row is null)
        {
            _vm.StatusBar = "Düzenlemek için tek bir hesap seçin.";
            return;
        }

        // The stored profile is preferred over the row's copy when the database has one.
        var profile = _vm.Database.GetProfile(row.Id) ?? row.Profile;
        var dialog = new AccountEditorWindow(_vm.Computers.ToList(), profile,
            _vm.Database.GetProfiles().Select(p => p.Group).Distinct().ToList())
        {
            Owner = this,
        };
        if (dialog.ShowDialog() == true && dialog.Result is { } saved)
            Save(saved);
    }

    /// <summary>
    /// Only SQLite constraint failures (code 19) are turned into the duplicate-name message; other
    /// exceptions propagate.
    /// </summary>
    private void Save(ProfileRecord profile)
    {
        try
        {
            _vm.SaveProfile(profile);
            // Saving doesn't touch a running session; the message says when new settings apply.
            var active = _vm.Row(profile.Id)?.IsActive == true;
            _vm.StatusBar = active
                ? profile.Name + " kaydedildi. Çalışan oturum başlatıldığı ayarlarla sürüyor; yeni ayarlar yeniden başlatınca uygulanır."
                : profile.Name + " kaydedildi.";
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            MessageBox.Show(this, "Bu profil adı zaten kullanılıyor.", "Kaydedilemedi",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnDeleteAccount(object sender, RoutedEventArgs e)
    {
        // A row from its own menu is deleted alone; otherwise the whole selection.
        IReadOnlyList<AccountRowViewModel> targets = MenuTarget(sender) is AccountRowViewModel menuRow
            ? [menuRow] : _vm.SelectedAccounts;
        if (targets.Count == 0) return;
        // Nothing is deleted if any target is running or active.
        if (targets.Any(r => r.IsRunning || r.IsActive))
        {
            MessageBox.Show(this, "Çalışan hesaplar silinemez; önce durdurun.", "Sil",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, $"{targets.Count} hesap profili (korunan parolaları ve bot ayarlarıyla birlikte) silinecek. Emin misiniz?",
                "Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Runs only after the user confirms.
        _vm.DeleteProfiles(targets);
    }

    private void OnImportProxies(object sender, RoutedEventArgs e)
    {
        // Satırın kendi menüsünden: sadece o hesap / diğer menülerden: seçili hesaplar
        var profiles = MenuTarget(sender) is AccountRowViewModel row
            ? new List<ProfileRecord> { row.Profile }
            : _vm.SelectedAccounts.Select(a => a.Profile).ToList();

        // The dialog edits the given profiles and may add entries to the proxy library.
        var dialog = new ProxyImportWindow(profiles, new ProxyLibraryStore(_vm.Database)) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // Each changed profile is upserted, then everything reloads once.
        foreach (var updated in dialog.Updated)
            _vm.Database.UpsertProfile(updated);
        _vm.ReloadProfiles();
        _vm.StatusBar = $"{dialog.Updated.Count} hesabın proxy bilgisi güncellendi; kütüphaneye {dialog.CreatedCount} yeni kayıt eklendi.";
    }

    private void OnAddComputer(object sender, RoutedEventArgs e) =>
        new AddComputerWindow(_vm.Listener, _vm.Database) { Owner = this }.ShowDialog();

    private void OnRemoveComputer(object sender, RoutedEventArgs e)
    {
        // Requires a computer node with a Computer set.
        var node = _vm.SelectedNode as ComputerNodeViewModel;
        if (node is not { Computer: { } computer })
        {
            MessageBox.Show(this, "Ağaçtan kaldırılacak bilgisayarı seçin (birden çok bilgisayar varsa ağaçta görünür).",
                "Bilgisayar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The local computer can't be removed.
        if (computer.IsLocal)
        {
            MessageBox.Show(this, "Bu bilgisayar kaldırılamaz.", "Bilgisayar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"{computer.Name} eşleştirmesi silinecek; atanmış hesaplar atanmamış duruma geçer. Çalışan oturumlar o bilgisayarda sürer.",
                "Bilgisayarı kaldır", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            _vm.RemoveComputer(computer);
    }

    private void OnCopyLogs(object sender, RoutedEventArgs e)
    {
        // Copies the selected log lines, one per line; an empty selection leaves the clipboard
        // unchanged.
        var lines = LogList.SelectedItems.OfType<LogLine>().Select(l => l.Text).ToList();
        if (lines.Count > 0) Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }
}
