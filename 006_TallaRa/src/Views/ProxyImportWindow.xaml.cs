/*
 * A dialog that runs a proxy import for the given profile records through ProxyImportViewModel,
 * which previews the pasted text and then applies it. After Apply the caller reads Updated and
 * CreatedCount. When no library store was passed in, one is built from the owner window's
 * MainViewModel database. That lookup is retried on Loaded and before each preview and apply,
 * because Owner may be set only after construction.
 */
using System.Windows;
using System.Windows.Controls;
using TallaRa.Data;
using TallaRa.ViewModels;

namespace TallaRa.Views;

public partial class ProxyImportWindow : Window
{
    private readonly ProxyImportViewModel _vm;

    /// <summary>這次匯入更新過的角色記錄。</summary>
    public List<ProfileRecord> Updated { get; } = new();

    /// <summary>這次匯入新建的筆數。</summary>
    public int CreatedCount { get; private set; }

    public ProxyImportWindow(IReadOnlyList<ProfileRecord> targets, ProxyLibraryStore? library = null)
    {
        InitializeComponent();
        _vm = new ProxyImportViewModel(targets, library);
        DataContext = _vm;
        Loaded += (_, _) => ResolveLibrary();
        // 關窗時清掉這次留下的預覽
        Closed += (_, _) => _vm.Clear();
    }

    internal ProxyImportViewModel ViewModel => _vm;

    // 沒有代理庫時借用擁有者視窗的資料庫建立一個
    private void ResolveLibrary()
    {
        // Does nothing once a store exists or when the owner exposes no database.
        if (_vm.Store is null && Owner?.DataContext is MainViewModel { Database: { } database })
            _vm.Store = new ProxyLibraryStore(database);
    }

    private void OnPreview(object sender, RoutedEventArgs e) { ResolveLibrary(); _vm.Preview(InputBox.Text); }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        ResolveLibrary();
        // The import's errors do not stop the dialog from reporting success.
        var result = _vm.Apply();
        Updated.AddRange(result.Updated);
        CreatedCount = result.Created;
        InputBox.Clear();
        // The warning box is skipped in screenshot runs so that no modal blocks them.
        if (result.Errors.Count > 0 && !App.ScreenshotRun)
            MessageBox.Show(this, string.Join(Environment.NewLine, result.Errors), "Proxy içe aktar", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Setting DialogResult closes the dialog, and the caller can then read Updated and
        // CreatedCount.
        DialogResult = true;
    }
}
