/*
 * Tells the AccountStatViewModel whether this tab is shown, so it can pause polling while hidden.
 */
using System.Windows;

namespace TallaRa.Views.Account;

/// <summary>帐号统计 tab：随可见性通知 ViewModel（SetVisible），
/// 切走后挂起轮询，切回恢复。</summary>
public partial class AccountStatTab : System.Windows.Controls.UserControl
{
    public AccountStatTab()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
            (DataContext as ViewModels.AccountStatViewModel)?.SetVisible((bool)e.NewValue);
        // On a swap, the old view model is marked hidden and the new one gets the current
        // visibility.
        DataContextChanged += (_, e) =>
        {
            (e.OldValue as ViewModels.AccountStatViewModel)?.SetVisible(false);
            (e.NewValue as ViewModels.AccountStatViewModel)?.SetVisible(IsVisible);
        };
    }
}
