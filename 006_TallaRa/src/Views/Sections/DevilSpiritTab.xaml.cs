using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TallaRa.ViewModels;

namespace TallaRa.Views.Sections;

/// <summary>
/// Devil Spirit settings tab. It asks the view model to refresh its Devil Spirit state
/// when the tab loads or becomes visible, when a toggle button inside it is clicked or a
/// text box loses focus, and on Settings / StatInfoText changes while the tab is visible.
/// </summary>
public partial class DevilSpiritTab : UserControl
{
    private BotWindowViewModel? _vm;

    public DevilSpiritTab()
    {
        InitializeComponent();
        // Before the tab loads, a new data context is not subscribed; Loaded attaches it instead.
        DataContextChanged += (_, _) => Attach(IsLoaded ? DataContext as BotWindowViewModel : null);
        Loaded += (_, _) =>
        {
            Attach(DataContext as BotWindowViewModel);
            _vm?.RefreshDevilSpirit();
        };
        // Detaching on unload stops the view model from holding this tab through its event.
        Unloaded += (_, _) => Attach(null);
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && visible)
            {
                _vm?.RefreshDevilSpirit();
            }
        };
        // ToggleButton covers check boxes and radio buttons; plain buttons do not trigger a
        // refresh.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ToggleButton)
            {
                _vm?.RefreshDevilSpirit();
            }
        }));
        AddHandler(LostFocusEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is TextBox)
            {
                _vm?.RefreshDevilSpirit();
            }
        }));
    }

    private void Attach(BotWindowViewModel? vm)
    {
        // Re-attaching the same instance would subscribe twice, doubling every refresh.
        if (ReferenceEquals(_vm, vm))
        {
            return;
        }
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
        }
        _vm = vm;
        if (vm is not null)
        {
            vm.PropertyChanged += OnViewModelChanged;
        }
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes while hidden are ignored; becoming visible refreshes anyway.
        if (_vm is null || !IsVisible)
        {
            return;
        }
        if (e.PropertyName is nameof(BotWindowViewModel.Settings)
            or nameof(BotWindowViewModel.StatInfoText))
        {
            _vm.RefreshDevilSpirit();
        }
    }
}
