/*
 * Hosts a monster search view model in its own window, refreshing its region data when the owner's
 * stat info text changes while the window is visible. Double-clicking a result or region row
 * selects it and runs the add command.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

public partial class MonsterSearchWindow : Window
{
    private readonly MonsterSearchViewModel _vm;
    private readonly BotWindowViewModel? _owner;

    public MonsterSearchWindow(MonsterSearchViewModel vm, BotWindowViewModel? owner = null)
    {
        InitializeComponent();
        _vm = vm;
        _owner = owner;
        DataContext = vm;
        if (owner is not null)
            owner.PropertyChanged += OnOwnerChanged;
        // Unsubscribing here stops the longer-lived owner view model from keeping the closed
        // window referenced.
        Closed += (_, _) =>
        {
            if (_owner is not null)
                _owner.PropertyChanged -= OnOwnerChanged;
        };
        Loaded += (_, _) => QueryBox.Focus();
    }

    private void OnOwnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BotWindowViewModel.StatInfoText) && IsVisible)
            _vm.RefreshRegion();
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow { DataContext: MonsterSearchRow row })
        {
            // Rows can come from the search results or from the region list, so the matching
            // selection is set before the add command checks whether it can run.
            if (_vm.Results.Contains(row))
                _vm.SelectedResult = row;
            else
                _vm.SelectedRegionRow = row;
            if (_vm.AddCommand.CanExecute(null))
                _vm.AddCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
