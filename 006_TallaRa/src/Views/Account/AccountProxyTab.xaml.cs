/*
 * Connects the proxy account tab to its AccountProxyViewModel. On each DataContext change it
 * unhooks the old view model's password-reset and import events and its confirmation handler, then
 * hooks the new one. The view model calls back into the view to ask for a Yes/No confirmation, to
 * clear the password box, and to open the modal import window. Password edits are pushed to the
 * view model by hand.
 */
using System.Windows;
using System.Windows.Input;
using TallaRa.Data;
using TallaRa.ViewModels;

namespace TallaRa.Views.Account;

/// <summary>Code-behind 只承载“无法数据绑定”的事情：要求二次确认的删除
/// （<see cref="AccountProxyViewModel.ConfirmHandler"/>）、PasswordBox 不可绑定、
/// 双击进入编辑、以及打开 owner 模态的导入窗口。</summary>
public partial class AccountProxyTab : System.Windows.Controls.UserControl
{
    private readonly System.Func<string, bool> _confirm;
    private AccountProxyViewModel? _vm;

    public AccountProxyTab()
    {
        InitializeComponent();
        // Stored once so the same delegate instance can be recognised by ReferenceEquals when
        // detaching.
        _confirm = Confirm;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
        {
            _vm.PasswordResetRequested -= ClearPassword;
            _vm.ImportRequested -= OpenImport;
            // Only removes the handler if it is this view's own, so a handler set elsewhere
            // survives.
            if (ReferenceEquals(_vm.ConfirmHandler, _confirm)) _vm.ConfirmHandler = null;
        }
        _vm = e.NewValue as AccountProxyViewModel;
        if (_vm == null) return;
        _vm.PasswordResetRequested += ClearPassword;
        _vm.ImportRequested += OpenImport;
        // ??= keeps any handler already assigned instead of replacing it.
        _vm.ConfirmHandler ??= _confirm;
        // Drops any password typed for the previous view model.
        ClearPassword();
    }

    // ---- ViewModel 回调 ----

    private bool Confirm(string message)
    {
        // No owner during a screenshot run or while the control is not connected to a presentation
        // source.
        var owner = App.ScreenshotRun || PresentationSource.FromVisual(this) == null
            ? null
            : Window.GetWindow(this);
        if (owner == null) return false; // 截图/卸载中没有可停靠的窗口：不确认即不删除
        return MessageBox.Show(owner, message, "Proxy", MessageBoxButton.YesNo, MessageBoxImage.Warning)
               == MessageBoxResult.Yes;
    }

    private void ClearPassword()
    {
        if (EditorPasswordBox.Password.Length > 0) EditorPasswordBox.Clear();
    }

    private void OnEntryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm?.EditCommand.CanExecute(null) == true) _vm.EditCommand.Execute(null);
    }

    private void OpenImport()
    {
        if (_vm == null || App.ScreenshotRun || PresentationSource.FromVisual(this) == null) return;
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        var dialog = new ProxyImportWindow(System.Array.Empty<ProfileRecord>(), _vm.Store) { Owner = owner };
        var accepted = dialog.ShowDialog() == true;
        // A cancelled or closed dialog reports 0 created and 0 updated.
        _vm.AfterImport(accepted ? dialog.CreatedCount : 0, accepted ? dialog.Updated.Count : 0);
    }

    // PasswordBox 不可绑定：把密码写回 ViewModel。
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
        => _vm?.SetEditorPassword(EditorPasswordBox.Password);
}
