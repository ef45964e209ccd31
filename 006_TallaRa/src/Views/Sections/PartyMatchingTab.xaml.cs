/*
 * Double-clicking a party matching row copies its id into the view model's join number.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

public partial class PartyMatchingTab : UserControl
{
    public PartyMatchingTab()
    {
        InitializeComponent();
    }

    private void OnMatchingDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is BotWindowViewModel vm && vm.SelectedMatchingRow is { } row)
            vm.MatchingJoinNumber = row.Id.ToString(CultureInfo.InvariantCulture);
    }
}
