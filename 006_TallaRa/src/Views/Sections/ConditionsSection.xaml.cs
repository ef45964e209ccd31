using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

/// <summary>
/// Conditions hub: a tabbed editor above a rules list. Double-clicking a rule edits it
/// and double-clicking a pending clause/action row edits that part; exact selection
/// stays with the view model.
/// </summary>
public partial class ConditionsSection : UserControl
{
    public ConditionsSection()
    {
        InitializeComponent();
    }

    private BotWindowViewModel? Vm => DataContext as BotWindowViewModel;

    private void OnRuleDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || sender is not ListBoxItem { DataContext: ConditionRuleRow row }
            || Vm is not { } vm)
        {
            return;
        }
        vm.SelectedConditionRow = row;
        // The row stays selected even when editing is not allowed; the command runs only if it
        // can.
        if (vm.EditConditionCommand.CanExecute(null))
        {
            vm.EditConditionCommand.Execute(null);
        }
        e.Handled = true;
    }

    private void OnPartDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || sender is not ListBoxItem { DataContext: ConditionPartRow part }
            || Vm is not { } vm)
        {
            return;
        }
        // The parent list's Tag gives its role: "if" rows are clauses, "then" rows are actions.
        // Any other tag only marks the event handled.
        var list = ItemsControl.ItemsControlFromItemContainer(sender as DependencyObject);
        var role = (list as FrameworkElement)?.Tag as string;
        if (role == "if")
        {
            vm.SelectedPendingClause = part;
            vm.EditConditionClauseCommand.Execute(null);
        }
        else if (role == "then")
        {
            vm.SelectedPendingAction = part;
            vm.EditConditionActionCommand.Execute(null);
        }
        e.Handled = true;
    }

    /// <summary>Switches the editor to its second tab.</summary>
    private void OnNewRuleClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            // Index 1 is the second tab; nothing changes without a view model.
            Vm.ConditionTabIndex = 1;
        }
    }
}
