/*
 * Loads configuration profiles when the section becomes visible, and moves two cards between
 * side-by-side and stacked grid layouts as the width changes. A left double-click on a profile
 * previews that profile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

public partial class AutoConfigSection : UserControl
{
    // Minimum width to run the two management cards side by side.
    internal const double TwoColumnWidth = 700;

    public AutoConfigSection()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && DataContext is BotWindowViewModel vm)
            {
                // Profiles are fetched only while the list is empty, so a loaded list is kept; the
                // shown notice runs either way.
                if (vm.ConfigProfiles.Count == 0)
                {
                    vm.RefreshConfigProfilesCommand.Execute(null);
                }
                vm.AutoConfigSectionShown();
            }
        };
    }

    /// <summary>True while the cards are laid out side by side.</summary>
    internal bool CardsSideBySide => Grid.GetColumn(SettingsCard) == 2;

    private void OnCardsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            LayoutCards(e.NewSize.Width);
        }
    }

    private void LayoutCards(double width)
    {
        var wide = width >= TwoColumnWidth;
        // Returns early when the layout already matches; widths of 650 then 680 both stay stacked.
        if (wide == CardsSideBySide)
        {
            return;
        }
        Grid.SetColumnSpan(CharacterCard, wide ? 1 : 3);
        // When stacked, the settings card moves to row 1 and spans all three columns.
        Grid.SetRow(SettingsCard, wide ? 0 : 1);
        Grid.SetColumn(SettingsCard, wide ? 2 : 0);
        Grid.SetColumnSpan(SettingsCard, wide ? 1 : 3);
    }

    private void OnProfileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || sender is not ListBoxItem item
            || item.DataContext is not string name
            || DataContext is not BotWindowViewModel vm)
        {
            return;
        }
        // The profile is selected first so the preview command acts on it.
        vm.SelectedConfigProfile = name;
        vm.PreviewConfigProfileCommand.Execute(null);
        e.Handled = true;
    }
}
