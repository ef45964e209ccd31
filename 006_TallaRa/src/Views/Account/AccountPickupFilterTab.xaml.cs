/*
 * Forwards the pickup rule grid's actions to an AccountPickupFilterViewModel: column toggles, row
 * removal, adding chosen items and search. Each action passes the grid's or add list's current
 * selection. It also tells the view model whether the tab is shown, so only the view model bound
 * to a visible tab is marked visible.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Account;

public partial class AccountPickupFilterTab : UserControl
{
    public AccountPickupFilterTab()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) => Vm?.SetVisible((bool)e.NewValue);
        // On a context swap the old view model is marked hidden and the new one takes the tab's
        // current visibility.
        DataContextChanged += (_, e) =>
        {
            (e.OldValue as AccountPickupFilterViewModel)?.SetVisible(false);
            (e.NewValue as AccountPickupFilterViewModel)?.SetVisible(IsVisible);
        };
    }

    /// <summary>
    /// Collapses the guild column whenever the view model's static flag is false.
    /// </summary>
    public static Visibility GuildColumnVisibility =>
        AccountPickupFilterViewModel.GuildColumnVisible ? Visibility.Visible : Visibility.Collapsed;

    private AccountPickupFilterViewModel? Vm => DataContext as AccountPickupFilterViewModel;

    /// <summary>
    /// ToList copies the selection, so the view model gets a fixed list rather than the grid's live
    /// collection.
    /// </summary>
    private System.Collections.Generic.List<PickupRuleRow> SelectedRows =>
        RuleGrid.SelectedItems.OfType<PickupRuleRow>().ToList();

    private void OnColumnMenu(object sender, RoutedEventArgs e)
    {
        // The tag must split into exactly two parts around one colon. For example "X:1" turns
        // column X on, any other second part turns it off, and other tag shapes are ignored.
        if (sender is MenuItem { Tag: string tag } && tag.Split(':') is [{ } column, var on])
            Vm?.SetColumn(SelectedRows, column, on == "1");
    }

    private void OnRemoveRows(object sender, RoutedEventArgs e) => Vm?.RemoveRows(SelectedRows);

    private void OnAddSelected(object sender, RoutedEventArgs e) =>
        Vm?.AddItems(AddList.SelectedItems.OfType<ItemChoice>().ToList());

    private void OnAddDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click adds only the single selected item, unlike the button, which adds every
        // selected item.
        if (AddList.SelectedItem is ItemChoice choice) Vm?.AddItems(new[] { choice });
    }

    private void OnAddSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Vm is { } vm)
        {
            // Enter runs the search, and Handled stops the key from being processed further.
            vm.SearchAddCommand.Execute(null);
            e.Handled = true;
        }
    }
}
