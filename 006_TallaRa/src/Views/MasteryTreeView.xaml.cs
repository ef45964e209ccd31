/*
 * Keeps a WPF tree of mastery nodes and the view model's selected node in step in both directions,
 * and builds context menus from a menu model the view model supplies. When the view model reports
 * a new SelectedTreeNode, the view waits until layout has run, finds the root-to-node path by
 * depth-first search and walks it level by level. At each level it creates the item container if
 * virtualization has not made one yet, and it expands ancestors so that their children can be
 * created. A selection made in the tree goes back through SelectMasteryTreeNode. Right-clicking
 * selects the item under the pointer before the menu opens, and the menu is rebuilt from
 * BuildMasteryMenu on each opening.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TallaRa.ViewModels;

namespace TallaRa.Views;

public partial class MasteryTreeView
{
    /// <summary>
    /// These brushes are frozen once and shared by every menu item the static builders create, so
    /// the items need not track changes to them.
    /// </summary>
    private static readonly Brush CheckedBrush   = Frozen(new SolidColorBrush(Color.FromRgb(27, 127, 42)));
    private static readonly Brush HeaderBrush    = Frozen(new SolidColorBrush(Color.FromRgb(51, 51, 51)));
    private static readonly Brush HeaderBackground = Frozen(new SolidColorBrush(Color.FromRgb(238, 241, 245)));

    /// <summary>
    /// Holds the view model currently subscribed to, so the handler can be detached from it when
    /// DataContext changes.
    /// </summary>
    private BotWindowViewModel? _vm;

    public MasteryTreeView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            // Fires only when the view becomes visible, not when it is hidden.
            if (e.NewValue is true && DataContext is BotWindowViewModel vm) vm.OnMasteryTreeShown();
        };
        // 換掉的 VM 要把事件摘掉，否則舊的 VM 還會觸發這個視圖。
        DataContextChanged += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnViewModelChanged;
            _vm = DataContext as BotWindowViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnViewModelChanged;
        };
    }

    // VM 選取的節點要在樹裡顯示出來：只展開祖先、目標本身不動。
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A node that the tree already shows as selected needs no revealing, so nothing is
        // expanded or scrolled in that case.
        if (e.PropertyName != nameof(BotWindowViewModel.SelectedTreeNode)
            || _vm?.SelectedTreeNode is not { } node || ReferenceEquals(Tree.SelectedItem, node)) return;
        // 等版面排完再定位。
        Dispatcher.InvokeAsync(() => Reveal(node), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// For a path Root → A → Target, Root and A get IsExpanded set and a layout pass, while Target
    /// is only realized and brought into view. The method stops without effect if the node is not
    /// under MasteryTreeNodes or if any container cannot be created.
    /// </summary>
    private void Reveal(MasteryTreeNode node)
    {
        var path = new List<MasteryTreeNode>();
        if (_vm is null || !FindPath(_vm.MasteryTreeNodes, node, path)) return;
        var parent = (ItemsControl)Tree;
        TreeViewItem? item = null;
        foreach (var hop in path)
        {
            item = Realize(parent, hop);
            if (item is null) return;
            // The immediate layout pass creates the expanded item's children, so the next Realize
            // call has a panel to search.
            if (!ReferenceEquals(hop, node)) { hop.IsExpanded = true; item.UpdateLayout(); }
            parent = item;
        }
        item?.BringIntoView();
    }

    /// <summary>
    /// Searches depth-first in pre-order and uses path as a stack: each node is pushed before its
    /// subtree is searched and popped if the target is not found there. On success the path runs
    /// from the root to the target inclusive. Nodes are matched by reference.
    /// </summary>
    private static bool FindPath(IEnumerable<MasteryTreeNode> nodes, MasteryTreeNode target, List<MasteryTreeNode> path)
    {
        foreach (var n in nodes)
        {
            path.Add(n);
            if (ReferenceEquals(n, target) || FindPath(n.Children, target, path)) return true;
            path.RemoveAt(path.Count - 1);
        }
        return false;
    }

    private static TreeViewItem? Realize(ItemsControl parent, MasteryTreeNode item)
    {
        // The fast path applies when the container already exists.
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container) return container;
        // 容器還沒產生：手動套用範本把 ItemsPresenter 和面板建起來，再讓虛擬化面板把那一項捲進來。
        parent.ApplyTemplate();
        var presenter = FindChild<ItemsPresenter>(parent);
        if (presenter is null) { parent.UpdateLayout(); presenter = FindChild<ItemsPresenter>(parent); }
        if (presenter is null) return null;
        presenter.ApplyTemplate();
        // The presenter's panel may only appear after a layout pass.
        if (VisualTreeHelper.GetChildrenCount(presenter) == 0) parent.UpdateLayout();
        if (VisualTreeHelper.GetChildrenCount(presenter) == 0 || VisualTreeHelper.GetChild(presenter, 0) is not Panel panel) return null;
        var children = panel.Children;   // 取一次 Children 讓面板接上產生器
        // The index is -1 when the item is not a direct child of this parent.
        var index = parent.Items.IndexOf(item);
        if (index < 0) return null;
        // A virtualizing panel has to be asked to generate the container at that index. Other
        // panels are expected to have created their containers during the earlier layout pass.
        if (panel is VirtualizingStackPanel vsp) vsp.BringIndexIntoViewPublic(index);
        return parent.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first match in child order, excluding
    /// parent itself.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Anything that is not a MasteryTreeNode, including a cleared selection, is passed on as null.
    /// </summary>
    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => (DataContext as BotWindowViewModel)?.SelectMasteryTreeNode(e.NewValue as MasteryTreeNode);

    private void OnOptionsSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        => _vm?.OnMasteryOptionsChanged();

    // 右鍵先選取節點。
    private void OnTreeRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting the node first makes the menu and its commands apply to the clicked node, not
        // to the previous selection.
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) is { } item) { item.IsSelected = true; item.Focus(); }
    }

    // 選單內容由 VM 決定；沒有節點或沒有選單就不開。
    private void OnTreeContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext is not MasteryTreeNode node
            || _vm?.BuildMasteryMenu(node) is not { } model)
        {
            // Marking the event handled stops the menu from opening.
            e.Handled = true;
            return;
        }
        // The local copy keeps click handlers bound to the view model that built the menu, even if
        // DataContext changes afterwards.
        var vm = _vm;
        FillMenu(NodeMenu, model, entry => _ = vm!.RunMasteryMenuAsync(entry));
    }

    /// <summary>依 VM 的選單模型就地重建選單項目。</summary>
    public static void FillMenu(ItemsControl menu, MasteryMenu model, Action<MasteryMenuItem>? onClick)
    {
        menu.Items.Clear();
        foreach (var entry in model.Items)
        {
            if (entry.IsSeparator) { menu.Items.Add(new Separator()); continue; }
            // Doubling underscores keeps them literal: "Auto_Loot" becomes "Auto__Loot" and is
            // shown with its underscore instead of making L an access key. Headers stay enabled
            // even when Enabled is false, so they are not greyed out. An empty tooltip becomes
            // null, so no tooltip is shown.
            var item = new MenuItem
            {
                Header        = entry.Header.Replace("_", "__", StringComparison.Ordinal),  // 裸 _ 變存取鍵
                ToolTip       = entry.ToolTip.Length > 0 ? entry.ToolTip : null,
                IsEnabled     = entry.Enabled || entry.IsHeader,
                IsChecked     = entry.IsChecked,
                Tag           = entry,
            };
            // 禁用項目的 tooltip 預設不顯示
            ToolTipService.SetShowOnDisabled(item, true);
            // Keeps the tooltip open for 30 seconds.
            ToolTipService.SetShowDuration(item, 30000);
            // The screen reader name uses the raw header, without the doubled underscores.
            AutomationProperties.SetName(item, entry.Header);
            if (entry.IsHeader)
            {
                // 區段標籤：不能點、不能取得焦點
                item.IsHitTestVisible = false; item.Focusable = false;
                item.FontWeight = FontWeights.SemiBold;
                item.Foreground = HeaderBrush;
                item.Background = HeaderBackground;
            }
            else if (entry.IsChecked)
            {
                item.FontWeight = FontWeights.Bold;
                item.Foreground = CheckedBrush;
            }
            // Only enabled non-header entries get a click handler. With a null onClick the items
            // are shown but do nothing.
            if (onClick is not null && entry.Enabled && !entry.IsHeader) item.Click += (_, _) => onClick(entry);
            menu.Items.Add(item);
        }
    }

    /// <summary>以同一份選單模型建立獨立的 ContextMenu。</summary>
    public static ContextMenu BuildMenu(MasteryMenu model, Action<MasteryMenuItem>? onClick = null)
    {
        var menu = new ContextMenu();
        FillMenu(menu, model, onClick);
        return menu;
    }

    /// <summary>
    /// Walks up visual parents for visual elements and up logical parents for anything else, such
    /// as text content elements. It returns d itself when d is already a T, and null when no
    /// ancestor matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null && d is not T) d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    private static Brush Frozen(SolidColorBrush b) { b.Freeze(); return b; }
}
