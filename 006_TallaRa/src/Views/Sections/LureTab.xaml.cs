/*
 * Keeps the lure tab in sync with the bot window view model. It subscribes to the view model only
 * while loaded and asks it to refresh lure data on load, on becoming visible, and on later
 * settings or world changes. Toggle clicks and text box focus loss anywhere inside the tab refresh
 * the lure status. Double-clicks and context menu items on skill and monster rows all go through
 * Apply, which sets the view model's selection before running the matching command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TallaRa.ViewModels;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.Views.Sections;

public partial class LureTab : UserControl
{
    private BotWindowViewModel? _vm;

    public LureTab()
    {
        InitializeComponent();

        // A DataContext change before Loaded detaches instead of attaching, so subscription waits
        // for Loaded.
        DataContextChanged += (_, _) => Attach(IsLoaded ? DataContext as BotWindowViewModel : null);
        Loaded += (_, _) =>
        {
            Attach(DataContext as BotWindowViewModel);
            _vm?.RefreshLure();
        };
        Unloaded += (_, _) => Attach(null);
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
                _vm?.RefreshLure(refreshCatalog: false);
        };

        // Registered on the tab itself, so Click bubbling up from any descendant arrives here, but
        // only toggles trigger a refresh.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ToggleButton)
                _vm?.RefreshLureStatus();
        }));
        // LostFocus bubbles, so this catches focus leaving any text box inside the tab.
        AddHandler(LostFocusEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is TextBox)
                _vm?.RefreshLureStatus();
        }));
    }

    private void Attach(BotWindowViewModel? vm)
    {
        // Loaded and DataContextChanged can both pass the same view model; this guard stops a
        // second PropertyChanged subscription.
        if (ReferenceEquals(_vm, vm))
            return;

        if (_vm is not null)
            _vm.PropertyChanged -= OnViewModelChanged;

        _vm = vm;

        if (vm is not null)
            vm.PropertyChanged += OnViewModelChanged;
    }

    private void OnSkillItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: { } item })
        {
            // Available skills (SkillView) are added; any other item is sent as "remove", which
            // Apply handles only for SkillRef and LureMonsterRow.
            Apply(item, item is SkillView ? "add" : "remove");
            e.Handled = true;
        }
    }

    private void OnRowRightDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
            row.IsSelected = true;
    }

    private void OnLureMenu(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag names the action, and the row comes from the DataContext of the
        // element the context menu was opened on.
        if (sender is MenuItem { Tag: string action, Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: { } item } } })
            Apply(item, action);
    }

    /// <summary>
    /// Reads DataContext instead of _vm, so it still works while the tab is detached.
    /// </summary>
    internal void Apply(object item, string action)
    {
        if (DataContext is not BotWindowViewModel vm)
            return;

        switch (item)
        {
            // The selection is set before each command runs, because the commands get a null or
            // action parameter and rely on the selected item.
            case SkillView skill when action == "add":
                vm.SelectedAvailableLureSkill = skill;
                vm.AddLureSkillCommand.Execute(null);
                break;

            case SkillRef skill:
                vm.SelectedLureSkill = skill;
                if (action == "remove")
                    vm.RemoveLureSkillCommand.Execute(null);
                else
                    vm.MoveLureSkillCommand.Execute(action);
                break;

            case LureMonsterRow monster:
                vm.SelectedLureMonster = monster;
                if (action == "remove")
                    vm.RemoveLureMonsterCommand.Execute(null);
                else
                    vm.MoveLureMonsterCommand.Execute(action);
                break;
        }
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes are skipped while hidden; the IsVisibleChanged handler refreshes when the tab is
        // shown again.
        if (_vm is null || !IsVisible)
            return;

        switch (e.PropertyName)
        {
            case nameof(BotWindowViewModel.Settings):
                _vm.RefreshLure(refreshCatalog: false);
                break;
            case nameof(BotWindowViewModel.World):
                _vm.RefreshLureLive();
                break;
        }
    }
}
