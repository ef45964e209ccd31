using System.Windows;
using TallaRa.ViewModels;

namespace TallaRa.Views;

/// <summary>
/// The standalone imported-settings window: a <see cref="SettingsImportPanel"/> inside a
/// window, wired to close itself when the view model asks to close.
/// </summary>
public partial class SettingsImportWindow : Window
{
    public SettingsImportWindow(SettingsImportViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += OnCloseRequested;
        // Unsubscribing on Closed stops the view model from keeping this closed window alive.
        Closed += (_, _) => vm.CloseRequested -= OnCloseRequested;
    }

    private void OnCloseRequested()
    {
        Close();
    }
}
