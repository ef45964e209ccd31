/*
 * Forwards the pickup tab's menu, button, key and expander events to the bot window view model,
 * passing along the current selection of the rule list or the search list. Each handler does
 * nothing when the DataContext is not that view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

/// <summary>
/// Picking up — Item Filter Order list, item search panel and the
/// on-ground list. Each list keeps its own multi-selection.
/// </summary>
public partial class PickupFilterTab : UserControl
{
    public PickupFilterTab() => InitializeComponent();

    private BotWindowViewModel? Vm => DataContext as BotWindowViewModel;

    /// <summary>The Item Filter Order panel's current multi-selection.</summary>
    private List<PickupRuleRow> SelectedRows =>
        RuleList.SelectedItems.OfType<PickupRuleRow>().ToList();

    private void OnColumnMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag }) return;
        // A Tag of "A:1" sets column "A" to true on every selected rule row. "A:0", or any value
        // other than "1", sets it to false. A Tag without exactly one colon is ignored.
        var parts = tag.Split(':');
        if (parts.Length != 2) return;
        Vm?.SetPickupColumn(SelectedRows, parts[0], parts[1] == "1");
    }

    private void OnPriorityMenu(object sender, RoutedEventArgs e)
    {
        // A Tag that does not parse as an integer leaves the priorities unchanged.
        if (sender is not MenuItem { Tag: string tag } ||
            !int.TryParse(tag, out int priority)) return;
        Vm?.SetPickupPriority(SelectedRows, priority);
    }

    private void OnRemoveRows(object sender, RoutedEventArgs e) =>
        Vm?.RemovePickupRows(SelectedRows);

    private void OnAddSelected(object sender, RoutedEventArgs e) =>
        Vm?.AddPickupItems(SearchList.SelectedItems.OfType<ItemChoice>().ToList());

    private void OnSearchDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click adds only the single selected item, not the whole multi-selection that
        // the add button passes.
        if (SearchList.SelectedItem is ItemChoice choice)
            Vm?.AddPickupItems([choice]);
    }

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Enter runs the search.
        if (e.Key == Key.Enter && Vm is { } vm)
        {
            vm.SearchPickupItemsCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnClearSearch(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        vm.ClearPickupSearchCommand.Execute(null);
    }

    /// <summary>
    /// The on-ground list is refreshed each time its expander opens, not continuously.
    /// </summary>
    private void OnGroundExpanded(object sender, RoutedEventArgs e) =>
        Vm?.RefreshPickupGround();
}
