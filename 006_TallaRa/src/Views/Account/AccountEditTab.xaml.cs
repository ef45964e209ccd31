/*
 * Keeps the two password boxes in step with an AccountEditViewModel. Typed passwords are pushed
 * into the view model, and the boxes are emptied when the data context changes or the view model
 * raises SecretsCleared. A folder dialog sets the game directory.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TallaRa.ViewModels;

namespace TallaRa.Views.Account;

public partial class AccountEditTab : UserControl
{
    private AccountEditViewModel? _vm;
    /// <summary>
    /// Set while the boxes are cleared from code, so the PasswordChanged events that Clear raises
    /// are not sent back to the view model as new, empty passwords.
    /// </summary>
    private bool _clearing;

    public AccountEditTab()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous view model first, so it can no longer clear this control's
        // boxes after the switch.
        if (_vm is not null) _vm.SecretsCleared -= ClearPasswordBoxes;
        _vm = DataContext as AccountEditViewModel;
        // Runs before subscribing, so text typed for the previous account never stays visible for
        // the new one.
        ClearPasswordBoxes();
        if (_vm is not null) _vm.SecretsCleared += ClearPasswordBoxes;
    }

    private void ClearPasswordBoxes()
    {
        _clearing = true;
        try
        {
            PasswordInput.Clear();
            SecondaryInput.Clear();
        }
        finally { _clearing = false; }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_clearing || _vm is null) return;
        // Both boxes share this handler, and the sender decides which view model setter receives
        // the text.
        if (ReferenceEquals(sender, PasswordInput)) _vm.SetNewPassword(PasswordInput.Password);
        else if (ReferenceEquals(sender, SecondaryInput)) _vm.SetNewSecondaryPassword(SecondaryInput.Password);
    }

    private void OnBrowseGameFolder(object sender, RoutedEventArgs e)
    {
        if (_vm?.Account == null) return;
        var dialog = new OpenFolderDialog
        {
            Title = "Oyun klasörünü seçin (Media.pk2 bulunan klasör)",
        };
        // ShowDialog returns bool?, and only a confirmed dialog (true) writes the folder.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            _vm.SilkroadDirectory = dialog.FolderName;
        }
    }
}
