/*
 * A left double-click on a pet list row selects that pet and runs the view model's summon command.
 * To find the row, the handler climbs from the clicked element through its parents.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;
using Alrorex.Shared.Game;

namespace TallaRa.Views.Sections;

public partial class PetSection : UserControl
{
    public PetSection()
    {
        InitializeComponent();
    }

    // Double-clicking a listed pet summons it — the same as the Summon
    // command. Button/scrollbar clicks are left alone; only rows act.
    private void OnPetItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Any other mouse button, or a DataContext that is not the bot window view model, ends the
        // handler with nothing done.
        if (e.ChangedButton != MouseButton.Left ||
            DataContext is not BotWindowViewModel vm) return;

        DependencyObject? source = e.OriginalSource as DependencyObject;
        // Stopping at sender keeps the climb inside this control. A click that reaches no row is
        // left unhandled.
        while (source is not null && !ReferenceEquals(source, sender))
        {
            if (source is DataGridRow row && row.Item is PetItemView pet)
            {
                vm.SelectedPetItem = pet;
                if (vm.SummonPetCommand.CanExecute(null))
                    vm.SummonPetCommand.Execute(null);
                e.Handled = true;
                return;
            }
            source = ParentOf(source);
        }
    }

    /// <summary>
    /// Text elements such as Run have no visual parent, so they fall back to the logical tree.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
