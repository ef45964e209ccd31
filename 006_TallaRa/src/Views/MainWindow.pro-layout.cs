/*
 * Lays out the main window's body and routes its toolbar, menu and shortcut commands to the view
 * model. InitProLayout reads the stored tree and panel widths, hooks size, visibility and
 * view-model events, binds Ctrl+F and Escape, fits the window to the work area, and only then sets
 * _proReady and runs the first layout. ApplyResponsiveLayout turns RootGrid's size into the
 * compact, short and narrow flags, sizes the tree column around the grid's comfort width, and then
 * either docks the account panel in its own column or lays it over the middle column with a
 * shadow. Splitter drags store the new widths and run the layout again. Group-menu handlers find
 * their target through GroupForMenu.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TallaRa.ViewModels;
using TallaRa.Views.Main;

namespace TallaRa.Views;

/// <summary>
/// Ana ekranın görünüşüyle ilgili yarı: sütun ayarları, duyarlı yerleşim, panel genişlikleri,
/// araç çubuğu/menü komutları ve kısayollar. Veri işleyen yarı MainWindow.xaml.cs'te.
/// </summary>
public partial class MainWindow
{
    // ── Sütunlar (v1 "manager_columns"; v2 ayrı anahtarda) ──

    internal const string ColumnsSetting = "manager_columns_g15";
    /// <summary>
    /// Read only when ColumnsSetting has no value at all; see VisibleColumnsFromSettings.
    /// </summary>
    internal const string LegacyColumnsSetting = "manager_columns";
    /// <summary>
    /// Matched against column header text; this column is forced visible and its menu item is
    /// collapsed, so it can't be unchecked.
    /// </summary>
    internal const string FixedColumn = "Karakter Adı";
    /// <summary>
    /// Base set that legacy column names are added to when only the old key exists.
    /// </summary>
    internal static readonly string[] CoreColumns = [FixedColumn, "Durum", "Seviye", "EXP", "DC", "Son Aktivite"];

    // ProLayout'un ekli özelliği XAML yüklenmeden kayıtlı olsun.
    static MainWindow()
    {
        // Reading the static field runs ProLayout's static initializer, so the attached property
        // is registered before InitializeComponent parses XAML that uses it.
        _ = ProLayout.CompactProperty;
    }

    // ── Duyarlı düzen ──

    internal const double DefaultTreeWidth = 200;
    /// <summary>
    /// Bounds for the tree column; stored and dragged widths are clamped into 160..320.
    /// </summary>
    internal const double MinTreeWidth = 160;
    internal const double MaxTreeWidth = 320;
    internal const double DefaultPanelWidth = 310;
    /// <summary>
    /// Bounds for the docked account panel; stored and dragged widths are clamped into 300..560.
    /// </summary>
    internal const double MinPanelWidth = 300;
    internal const double MaxPanelWidth = 560;
    /// <summary>
    /// RootGrid narrower than 1040 sets CompactLayout.
    /// </summary>
    internal const double CompactBelowWidth = 1040;
    /// <summary>
    /// Below 860 wide, the brand text and version label are collapsed.
    /// </summary>
    internal const double NarrowBelowWidth = 860;
    /// <summary>
    /// Below 560 high, ShortLayout swaps the full stats for the compact stats and hides the tree
    /// footer.
    /// </summary>
    internal const double ShortBelowHeight = 560;
    /// <summary>
    /// Used for both splitter columns and for the log splitter row height.
    /// </summary>
    private const double SplitterWidth = 8;
    /// <summary>
    /// Taken off RootGrid's width before any column math.
    /// </summary>
    private const double BodyHorizontalMargin = 24;
    /// <summary>
    /// Values are stored as whole-number strings in invariant culture.
    /// </summary>
    internal const string TreeWidthSetting = "manager_tree_width";
    internal const string PanelWidthSetting = "manager_panel_width";

    /// <summary>InitProLayout bitince true; öncesinde yerleşim hesaplanmaz.</summary>
    private bool _proReady;

    /// <summary>
    /// The user's chosen widths; the tree may be drawn narrower than this, but the stored
    /// preference is kept.
    /// </summary>
    private double _treeWidth = DefaultTreeWidth;
    private double _panelWidth = DefaultPanelWidth;

    /// <summary>
    /// Source labels passed to MainCommandSource so the view model knows which control issued a
    /// command.
    /// </summary>
    internal const string ToolbarPath = "Araç çubuğu";
    internal const string AccountsMenuPath = "Hesaplar menüsü";
    internal const string GroupsMenuPath = "Gruplar menüsü";

    /// <summary>
    /// Sums the width the grid needs: row header plus 30, plus each visible column's larger of
    /// MinWidth and its absolute width; star or auto columns add only MinWidth. Example: header 20,
    /// one 120-wide column and one star column with MinWidth 60 gives 20+30+120+60 = 230.
    /// </summary>
    internal double GridComfortWidth()
    {
        var width = AccountGrid.RowHeaderWidth + 30;   // satır göstergesi + dikey kaydırma payı
        foreach (var column in AccountGrid.Columns)
            if (column.Visibility == Visibility.Visible)
                width += Math.Max(column.MinWidth, column.Width.IsAbsolute ? column.Width.Value : 0);
        return width;
    }

    /// <summary>
    /// Set only by ApplyResponsiveLayout; ShortLayout and PanelOverlay likewise.
    /// </summary>
    internal bool CompactLayout { get; private set; }
    internal bool ShortLayout { get; private set; }
    /// <summary>
    /// True when the panel is meant to be shown but doesn't fit beside the grid.
    /// </summary>
    internal bool PanelOverlay { get; private set; }   // dar/kısa pencerede panel geçici sayfa

    /// <summary>
    /// Called last in the constructor, after InitializeComponent and after _vm is set, because it
    /// uses named elements and the view model.
    /// </summary>
    private void InitProLayout()
    {
        // A missing, unparsable or non-positive value gives the default width.
        _treeWidth = ReadWidth(TreeWidthSetting, DefaultTreeWidth, MinTreeWidth, MaxTreeWidth);
        _panelWidth = ReadWidth(PanelWidthSetting, DefaultPanelWidth, MinPanelWidth, MaxPanelWidth);

        // Every resize of the root grid recomputes the whole layout.
        RootGrid.SizeChanged += (_, _) => ApplyResponsiveLayout();
        IsVisibleChanged += (_, _) => UpdateUiVisible();
        StateChanged += (_, _) => UpdateUiVisible();

        // Showing or hiding the account panel needs a new layout; the log panel has its own row
        // logic.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowAccountPanel))
                ApplyResponsiveLayout();
            else if (e.PropertyName == nameof(MainViewModel.LogPanelVisible))
                ApplyLogPanel();
        };

        // Ctrl+F focuses the search box and selects its text.
        InputBindings.Add(new KeyBinding(new ProKeyCommand(FocusSearch, null), Key.F, ModifierKeys.Control));
        // Escape hides the account panel; the second lambda, given as the command's condition,
        // ties it to the panel being shown as an overlay.
        InputBindings.Add(new KeyBinding(new ProKeyCommand(() => _vm.AccountPanelVisible = false,
            () => PanelOverlay && _vm.ShowAccountPanel), Key.Escape, ModifierKeys.None));

        // Runs before _proReady is set, so any SizeChanged it causes returns early; the explicit
        // call below does the first real layout.
        FitToWorkArea();
        _proReady = true;       // yerleşim artık hesaplanabilir
        ApplyLogPanel();
        ApplyResponsiveLayout();
    }

    /// <summary>Pencere çalışma alanından büyükse, en küçük boyutun altına inmeden
    /// çalışma alanına sığdırılır.</summary>
    private void FitToWorkArea()
    {
        // Margin of 16 for the window frame. Example: with a work area 1366 wide and Width 1400,
        // Width becomes max(MinWidth, 1350).
        const double chrome = 16;
        var work = SystemParameters.WorkArea;
        if (work.Width > 0 && Width > work.Width - chrome) Width = Math.Max(MinWidth, work.Width - chrome);
        if (work.Height > 0 && Height > work.Height - chrome) Height = Math.Max(MinHeight, work.Height - chrome);
    }

    /// <summary>
    /// The view model counts the UI as visible only while the window is shown and not minimized.
    /// </summary>
    private void UpdateUiVisible() =>
        _vm.SetUiVisible(IsVisible && WindowState != WindowState.Minimized);

    /// <summary>
    /// TryParse fails on a null setting, so a missing key gives the fallback. Example: "900" for
    /// the tree clamps to 320, while "0" or "abc" gives 200.
    /// </summary>
    private double ReadWidth(string key, double fallback, double min, double max) =>
        double.TryParse(_vm.Database.GetSetting(key), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var value) && value > 0
            ? Math.Clamp(value, min, max)
            : fallback;

    /// <summary>
    /// Only roots and their direct children are searched for a group owning the selected account;
    /// if none is found, or nothing suitable is selected, a status hint is shown and null is
    /// returned.
    /// </summary>
    internal TallaRa.ViewModels.GroupNodeViewModel? GroupForMenu()
    {
        var node = _vm.SelectedNode;
        // Bir karakter seçiliyse onun grubu; aksi halde seçili grup.
        if (node is GroupNodeViewModel group) return group;
        if (node is AccountNodeViewModel)
        {
            foreach (var root in _vm.TreeRoots)
                foreach (var g in new[] { root }.Concat(root.Children).OfType<GroupNodeViewModel>())
                    if (g.Children.Contains(node)) return g;
        }
        _vm.StatusBar = "Önce soldaki ağaçtan bir grup (ya da grubun bir karakterini) seçin.";
        return null;
    }

    internal void ApplyResponsiveLayout()
    {
        // Ignores size and property events until InitProLayout has finished.
        if (!_proReady) return;

        var width = RootGrid.ActualWidth;
        var height = RootGrid.ActualHeight;
        // Before the first layout pass, ActualWidth and ActualHeight are 0, so nothing is
        // computed.
        if (width <= 0 || height <= 0) return;

        CompactLayout = width < CompactBelowWidth;
        ShortLayout = height < ShortBelowHeight;
        var veryNarrow = width < NarrowBelowWidth;
        // Publishes the compact flag on RootGrid through the ProLayout attached property.
        ProLayout.SetCompact(RootGrid, CompactLayout);

        BrandText.Visibility = veryNarrow ? Visibility.Collapsed : Visibility.Visible;
        VersionLabel.Visibility = veryNarrow ? Visibility.Collapsed : Visibility.Visible;
        StatsFull.Visibility = ShortLayout ? Visibility.Collapsed : Visibility.Visible;
        StatsCompact.Visibility = ShortLayout ? Visibility.Visible : Visibility.Collapsed;
        TreeFooter.Visibility = ShortLayout ? Visibility.Collapsed : Visibility.Visible;

        var treeVisible = _vm.TreeVisible;
        var grid = GridComfortWidth();
        // Room left for the tree once the grid keeps its comfort width. Example: width 1000 and
        // grid 700 give 1000-24-8-700 = 268, so a preferred 300 draws at 268; if the room is 100,
        // the clamp still gives 160 and the grid is squeezed instead.
        var gridSeat = width - BodyHorizontalMargin - SplitterWidth - grid;
        var treeWidth = treeVisible
            ? Math.Clamp(Math.Min(_treeWidth, gridSeat), MinTreeWidth, MaxTreeWidth) : 0;
        // MinWidth is dropped before Width is set and restored afterwards, so an earlier MinWidth
        // of 160 can't hold a hidden tree open at 0.
        TreeColumn.MinWidth = 0;
        TreeColumn.MaxWidth = treeVisible ? MaxTreeWidth : double.PositiveInfinity;
        TreeColumn.Width = new GridLength(treeWidth);
        if (treeVisible) TreeColumn.MinWidth = MinTreeWidth;
        SplitColumn.Width = new GridLength(treeVisible ? SplitterWidth : 0);

        // Width to the right of the tree, shared by the grid, the panel splitter and the panel.
        var bodyWidth = width - BodyHorizontalMargin - (treeVisible ? treeWidth + SplitterWidth : 0);
        var panelVisible = _vm.ShowAccountPanel;
        // The panel docks only if the grid keeps its comfort width beside it. Example: body 1200,
        // panel 310, grid 800 gives 1200-8-310 = 882 ≥ 800, so it docks; with grid 900 it
        // overlays.
        var panelSits = panelVisible && bodyWidth - SplitterWidth - _panelWidth >= grid;
        PanelOverlay = panelVisible && !panelSits;

        if (panelSits)
        {
            PanelSplitColumn.Width = new GridLength(SplitterWidth);
            PanelColumn.MinWidth = 0;
            // Limits dragging to the space the grid can spare, capped at 560 and never below 300.
            // Example: 1200-8-800 = 392 becomes the MaxWidth.
            PanelColumn.MaxWidth = Math.Max(MinPanelWidth, Math.Min(MaxPanelWidth, bodyWidth - SplitterWidth - grid));
            PanelColumn.Width = new GridLength(_panelWidth);
            PanelColumn.MinWidth = MinPanelWidth;
            PanelSplitter.Visibility = Visibility.Visible;
            // Docked, the card sits in column 4 next to its splitter and stretches to fill it (NaN
            // width means auto).
            Grid.SetColumn(PanelCard, 4);
            PanelCard.HorizontalAlignment = HorizontalAlignment.Stretch;
            PanelCard.Width = double.NaN;
            PanelCard.Effect = null;
        }
        else
        {
            // Not docked, whether hidden or overlaid: the panel columns collapse and the card
            // moves to column 2, right-aligned over the middle area.
            PanelSplitColumn.Width = new GridLength(0);
            PanelColumn.MinWidth = 0;
            PanelColumn.MaxWidth = double.PositiveInfinity;
            PanelColumn.Width = new GridLength(0);
            PanelSplitter.Visibility = Visibility.Collapsed;
            Grid.SetColumn(PanelCard, 2);
            PanelCard.HorizontalAlignment = HorizontalAlignment.Right;
            // Orta alanın üstünde açılan panel: gövde yetiyorsa en az MinPanelWidth, kenarda 40 birim pay
            PanelCard.Width = Math.Max(Math.Min(MinPanelWidth, bodyWidth), Math.Min(_panelWidth, bodyWidth - 40));
            // The shadow is applied only in overlay mode.
            PanelCard.Effect = PanelOverlay ? _overlayShadow : null;
        }
    }

    /// <summary>
    /// When shown, the log row takes 0.6 star with at least 90 units, under an 8-unit splitter row;
    /// when hidden, both rows are 0.
    /// </summary>
    private void ApplyLogPanel()
    {
        var show = _vm.LogPanelVisible;
        LogSplitRow.Height = new GridLength(show ? SplitterWidth : 0);
        LogRow.MinHeight = show ? 90 : 0;
        LogRow.Height = show ? new GridLength(0.6, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// One shadow instance is shared by every overlay layout.
    /// </summary>
    private readonly System.Windows.Media.Effects.DropShadowEffect _overlayShadow = new()
    {
        BlurRadius = 18, ShadowDepth = 0, Opacity = 0.7, Color = Colors.Black,
    };

    /// <summary>
    /// Reads the width the splitter left, clamps and stores it, then lays out again so the tree
    /// still respects the grid's comfort width.
    /// </summary>
    private void OnTreeSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        _treeWidth = Math.Clamp(TreeColumn.ActualWidth, MinTreeWidth, MaxTreeWidth);
        _vm.Database.SetSetting(TreeWidthSetting, _treeWidth.ToString("0", CultureInfo.InvariantCulture));
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Same flow for the account panel width.
    /// </summary>
    private void OnPanelSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        _panelWidth = Math.Clamp(PanelColumn.ActualWidth, MinPanelWidth, MaxPanelWidth);
        _vm.Database.SetSetting(PanelWidthSetting, _panelWidth.ToString("0", CultureInfo.InvariantCulture));
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Home and Show All both clear to the full list.
    /// </summary>
    private void OnHome(object sender, RoutedEventArgs e) => _vm.ShowAll();

    private void OnShowAll(object sender, RoutedEventArgs e) => _vm.ShowAll();

    /// <summary>
    /// Ağaçta zaten seçili hesaba yeniden tıklanınca paneli açar; seçim değişmediği için
    /// seçim olayı bu durumda gelmez.
    /// </summary>
    private void OnTreeMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only an account node counts, and only when the panel already shows that account.
        var row = TreeAccountAt(e.OriginalSource as DependencyObject);
        if (row is not null && _vm.AccountPanel.Account == row)
            _vm.AccountPanelVisible = true;
    }

    private void OnClosePanel(object sender, RoutedEventArgs e) => _vm.AccountPanelVisible = false;

    /// <summary>
    /// Both handlers share SetGroupsExpanded.
    /// </summary>
    private void OnExpandAll(object sender, RoutedEventArgs e) => SetGroupsExpanded(true);
    private void OnCollapseAll(object sender, RoutedEventArgs e) => SetGroupsExpanded(false);

    private void SetGroupsExpanded(bool expanded)
    {
        // Walks roots and their direct children only, and expands or collapses every node that is
        // not an account.
        foreach (var node in _vm.TreeRoots.SelectMany(n => new[] { n }.Concat(n.Children)))
            if (node is not AccountNodeViewModel)
                node.IsExpanded = expanded;
    }

    // ── Arama / filtre / sütun düğmeleri ──

    private void FocusSearch()
    {
        // Also the Ctrl+F target.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnSearchClear(object sender, RoutedEventArgs e)
    {
        // After clearing, focus returns to the box for more typing.
        _vm.SearchText = string.Empty;
        SearchBox.Focus();
    }

    /// <summary>
    /// Handled so the header's default click doesn't also act; the grid is cleared only when
    /// SelectAllState is exactly true, and a false or null state selects all.
    /// </summary>
    private void OnSelectAllPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_vm.SelectAllState == true) AccountGrid.UnselectAll();
        else AccountGrid.SelectAll();
    }

    /// <summary>Düğmenin altına açılan açılır menü.</summary>
    private static void OpenBelow(FrameworkElement target, ContextMenu? menu)
    {
        if (menu is null) return;
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OnFilterButtonClick(object sender, RoutedEventArgs e)
    {
        // Ticks the item whose string Tag equals the current filter's name; with no filter, the
        // item tagged with an empty string is ticked.
        if (FilterButton.ContextMenu is not { } menu) return;
        var current = _vm.StatusFilter?.ToString() ?? string.Empty;
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.IsChecked = item.Tag as string == current;
        OpenBelow(FilterButton, menu);
    }

    private void OnStatusFilterItem(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag }) return;
        // A tag that doesn't parse as MainStatusKind clears the filter.
        _vm.StatusFilter = Enum.TryParse<MainStatusKind>(tag, out var kind) ? kind : null;
    }

    private void OnColumnsButtonClick(object sender, RoutedEventArgs e)
    {
        // Falls back to the menu built in BuildColumnMenu when the button has no menu of its own.
        ColumnsButton.ContextMenu ??= _columnsButtonMenu;
        OpenBelow(ColumnsButton, ColumnsButton.ContextMenu);
    }

    private void OnMoreClick(object sender, RoutedEventArgs e) => OpenBelow(MoreButton, MoreButton.ContextMenu);

    private void OnConcurrencyMenuOpened(object sender, RoutedEventArgs e)
    {
        // Ticks the item whose numeric Tag equals the current bulk concurrency.
        foreach (var item in ConcurrencyMenu.Items.OfType<MenuItem>())
            item.IsChecked = item.Tag is string tag && int.TryParse(tag, out var v) && v == _vm.BulkConcurrency;
    }

    // ── Araç çubuğu / üst menü / grup menüsü ──

    private void OnToolbarStart(object sender, RoutedEventArgs e) =>
        _vm.StartCommand.Execute(new MainCommandSource(ToolbarPath, null));
    /// <summary>
    /// Toolbar commands carry no target node (null).
    /// </summary>
    private void OnToolbarStop(object sender, RoutedEventArgs e) =>
        _vm.StopCommand.Execute(new MainCommandSource(ToolbarPath, null));
    /// <summary>
    /// Restart and queue are labelled with the More sub-path.
    /// </summary>
    private void OnToolbarRestart(object sender, RoutedEventArgs e) =>
        _vm.RestartCommand.Execute(new MainCommandSource("Araç çubuğu › Diğer", null));
    private void OnToolbarQueue(object sender, RoutedEventArgs e) =>
        _vm.QueueStartCommand.Execute(new MainCommandSource("Araç çubuğu › Diğer", null));
    private void OnToolbarLogs(object sender, RoutedEventArgs e) => _vm.OpenLogsCommand.Execute(null);

    private void OnMenuStart(object sender, RoutedEventArgs e) =>
        _vm.StartCommand.Execute(new MainCommandSource(AccountsMenuPath, null));
    private void OnMenuStop(object sender, RoutedEventArgs e) =>
        _vm.StopCommand.Execute(new MainCommandSource(AccountsMenuPath, null));
    private void OnMenuRestart(object sender, RoutedEventArgs e) =>
        _vm.RestartCommand.Execute(new MainCommandSource(AccountsMenuPath, null));
    private void OnMenuQueue(object sender, RoutedEventArgs e) =>
        _vm.QueueStartCommand.Execute(new MainCommandSource(AccountsMenuPath, null));
    /// <summary>
    /// Starts every visible account, tagged with the accounts-menu path.
    /// </summary>
    private void OnMenuStartAll(object sender, RoutedEventArgs e) => _vm.StartAllVisible(AccountsMenuPath);
    private void OnMenuLogs(object sender, RoutedEventArgs e) => _vm.OpenLogsCommand.Execute(null);

    /// <summary>
    /// Group start queues the group's accounts rather than starting them directly.
    /// </summary>
    private void OnMenuGroupStart(object sender, RoutedEventArgs e)
    {
        if (GroupForMenu() is { } g)
            _vm.QueueStartCommand.Execute(new MainCommandSource(GroupsMenuPath, g));
    }

    private void OnMenuGroupStop(object sender, RoutedEventArgs e)
    {
        if (GroupForMenu() is { } g)
            _vm.StopCommand.Execute(new MainCommandSource(GroupsMenuPath, g));
    }

    private void OnMenuGroupRestart(object sender, RoutedEventArgs e)
    {
        if (GroupForMenu() is { } g)
            _vm.RestartCommand.Execute(new MainCommandSource(GroupsMenuPath, g));
    }

    /// <summary>
    /// Logs take the group itself as parameter, not a MainCommandSource.
    /// </summary>
    private void OnMenuGroupLogs(object sender, RoutedEventArgs e)
    {
        if (GroupForMenu() is { } g) _vm.OpenLogsCommand.Execute(g);
    }
}
