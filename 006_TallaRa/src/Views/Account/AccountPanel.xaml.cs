/*
 * Gives an AccountPanelViewModel its host by walking up from this control to an ancestor whose
 * data context is a MainViewModel owning this same view model. It is tried on both
 * DataContextChanged and Loaded, because the ancestor may not be reachable yet when the context
 * arrives.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TallaRa.ViewModels;

namespace TallaRa.Views.Account;

public partial class AccountPanel : UserControl
{
    public AccountPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachHost();
        Loaded += (_, _) => AttachHost();
    }

    internal bool AttachHost()
    {
        // Returns false without searching when there is no view model or it already has a host, so
        // repeated events attach at most once.
        if (DataContext is not AccountPanelViewModel vm || vm.Host is not null) return false;
        for (DependencyObject? node = ParentOf(this); node is not null; node = ParentOf(node))
            if (node is FrameworkElement { DataContext: MainViewModel main } && main.AccountPanel == vm)
            {
                vm.AttachHost(new MainViewModelPanelHost(main, vm));
                return true;
            }
        return false;
    }

    /// <summary>
    /// The logical parent is tried first, and the visual parent only for Visual or Visual3D nodes,
    /// since VisualTreeHelper.GetParent throws for other types.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        LogicalTreeHelper.GetParent(node) ?? (node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : null);
}
