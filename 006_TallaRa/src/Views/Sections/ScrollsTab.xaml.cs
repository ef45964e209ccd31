using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

public partial class ScrollsTab : UserControl
{
    public ScrollsTab()
    {
        InitializeComponent();

        // Scroll type toggles are forwarded to the ViewModel from one routed
        // handler rather than a command on every row. By the time Click fires
        // the toggle has already flipped, so the ViewModel sees the new state.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Only toggle clicks are forwarded; other buttons in the tab are ignored.
            if (e.OriginalSource is ToggleButton && DataContext is BotWindowViewModel vm)
                vm.OnScrollTypesChanged();
        }));
    }
}
