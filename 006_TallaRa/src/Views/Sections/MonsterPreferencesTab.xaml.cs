/*
 * Handles the monster preference grid's context menus and opens the monster search window. MenuOf
 * and RowOf find the row a menu item belongs to: they climb from the clicked item to its
 * ContextMenu and read the DataContext of the menu's placement target. That row is then passed to
 * the view model to set or remove a preference. Only one search window is kept open at a time;
 * asking again brings the existing one to the front.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;
using Alrorex.Shared.Bot;

namespace TallaRa.Views.Sections;

public partial class MonsterPreferencesTab : UserControl
{
    private MonsterSearchWindow? _search;

    public MonsterPreferencesTab()
    {
        InitializeComponent();
    }

    private BotWindowViewModel? Vm => DataContext as BotWindowViewModel;

    private void OnPreferenceRowRightDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
            // Focus moves to the row so the right-clicked row is also the current one when the
            // menu opens.
            row.Focus();
        }
    }

    internal static ContextMenu? MenuOf(DependencyObject? item)
    {
        // Nested menu items reach their parent item through ItemsControlFromItemContainer, falling
        // back to the logical parent, so submenu items still find the root ContextMenu.
        for (var current = item; current is not null;
            current = current is ContextMenu ? LogicalTreeHelper.GetParent(current) : current is MenuItem direct ? ItemsControl.ItemsControlFromItemContainer(direct) ?? LogicalTreeHelper.GetParent(direct) : LogicalTreeHelper.GetParent(current))
        {
            if (current is ContextMenu menu)
                return menu;
        }

        return null;
    }

    internal static MonsterPreferenceRow? RowOf(object? sender)
    {
        return MenuOf(sender as DependencyObject)?.PlacementTarget is FrameworkElement { DataContext: MonsterPreferenceRow row } ? row : null;
    }

    private void OnPreferenceMenu(object sender, RoutedEventArgs e)
    {
        // The Tag must be the name of a MonsterPreference value; tags that don't parse do nothing.
        if (Vm is not null && sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out MonsterPreference preference) && RowOf(sender) is { } row)
            Vm.SetPreferenceFor(row, preference);
    }

    private void OnRemoveMenu(object sender, RoutedEventArgs e)
    {
        Vm?.RemovePreferenceFor(RowOf(sender));
    }

    private void OnAddTypeMenu(object sender, RoutedEventArgs e)
    {
        if (Vm is not null && sender is MenuItem { DataContext: RarityChoice rarity })
            Vm.AddTypeRule(rarity);
        // Marked handled even when nothing was added, so the Click stops bubbling past this item.
        e.Handled = true;
    }

    private void OnAddMonsterMenu(object sender, RoutedEventArgs e)
    {
        OpenSearch();
    }

    private void OnSearchButton(object sender, RoutedEventArgs e)
    {
        OpenSearch();
    }

    private void OpenSearch()
    {
        if (Vm is not { } vm)
            return;

        // The window stays loaded until closed, so this reuses it instead of opening a second one.
        if (_search is { IsLoaded: true } open)
        {
            open.Activate();
            return;
        }

        _search = new MonsterSearchWindow(vm.CreateMonsterSearch(), vm) { Owner = Window.GetWindow(this) };
        // Clearing the field on close lets the next request create a fresh window.
        _search.Closed += (_, _) => _search = null;
        _search.Show();
    }
}
