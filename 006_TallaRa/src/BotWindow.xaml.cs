using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using Alrorex.Shared.Game;
using TallaRa.Services;
using TallaRa.ViewModels;

namespace TallaRa;

/// <summary>
/// Bir hesabın bot penceresi: solda bölüm menüsü, ortada seçili bölüm, altta oturum günlüğü.
/// Görünüm durumu, kısayol tuşları, harita tıklamaları ve onay soruları buradan görünüm modeline
/// bağlanır.
/// </summary>
public partial class BotWindow : Window
{
    /// <summary>Pencere bu yükseklikten alçakken alt günlük alanı tek satıra iner.</summary>
    internal const double CompactHeight = 680;

    private HotkeyManager? _hotkeys;

    public BotWindow(BotWindowViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;

        // Görünüm modelinin sorduğu onaylar bu pencerenin üstünde açılır; kurucu kendi sorusunu
        // verdiyse o kalır.
        Func<string, string, bool> ask = Ask;
        vm.ConfigConfirm ??= ask;
        vm.PartyConfirm ??= ask;
        vm.HiddenModuleConfirm ??= ask;
        vm.TeleportAsk ??= ask;
        vm.TradeAsk ??= ask;
        vm.MasteryAsk ??= ask;
        vm.PlayAttentionSound ??= () => SystemSounds.Asterisk.Play();

        vm.LogAppended += OnLogAppended;
        vm.HotkeysChanged += ApplyHotkeys;
        vm.AttentionRequested += OnAttention;

        WorldMap.MoveRequested += (x, y) => _ = vm.MoveToAsync(x, y);
        WorldMap.EntityContext += (entity, _) => ShowMapMenu(entity, entity.X, entity.Y);
        WorldMap.MapContext += (x, y, _) => ShowMapMenu(null, x, y);
        TrainingMap.PointPicked += vm.OnTrainingMapPicked;
        TrainingMap.MoveRequested += (x, y) => _ = vm.TrainingMapWalkAsync(x, y, "Manager › Kasılma › Harita (tıklama)");

        SourceInitialized += (_, _) =>
        {
            // Kısayollar pencere tutamacına kaydedilir; tutamaç ancak burada vardır.
            _hotkeys = new HotkeyManager(new WindowInteropHelper(this).Handle);
            _hotkeys.Pressed += action => _ = vm.ExecuteHotkeyAsync(action);
            ApplyHotkeys();
        };
        Loaded += (_, _) =>
        {
            LogToggle.IsChecked = vm.LogCollapsed;
            ApplyLogArea();
        };
        IsVisibleChanged += (_, _) => UpdateViewState();
        StateChanged += (_, _) => UpdateViewState();
        SizeChanged += (_, _) => ApplyLogArea();
        Closed += (_, _) =>
        {
            vm.LogAppended -= OnLogAppended;
            vm.HotkeysChanged -= ApplyHotkeys;
            vm.AttentionRequested -= OnAttention;
            _hotkeys?.Dispose();
            vm.Detach();
        };
    }

    public BotWindowViewModel ViewModel { get; }

    /// <summary>True while the window is too short for the log list, so only its last line shows.</summary>
    public bool CompactBottom { get; private set; }

    private bool Ask(string question, string title) =>
        MessageBox.Show(this, question, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            == MessageBoxResult.Yes;

    private void UpdateViewState() =>
        ViewModel.ViewState = !IsVisible ? BotWindowViewState.Hidden
            : WindowState == WindowState.Minimized ? BotWindowViewState.Minimized
            : BotWindowViewState.Visible;

    // ── Günlük alanı ──

    private void ApplyLogArea()
    {
        CompactBottom = ActualHeight > 0 && ActualHeight < CompactHeight;
        var folded = CompactBottom || LogToggle.IsChecked == true;
        LogList.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        LastLogLine.Visibility = folded ? Visibility.Visible : Visibility.Collapsed;
        LogSplitter.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        LogRow.Height = folded ? GridLength.Auto : new GridLength(ViewModel.LogAreaHeight);
    }

    private void OnLogSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (LogList.IsVisible) ViewModel.LogAreaHeight = LogRow.ActualHeight;
    }

    private void OnLogToggle(object sender, RoutedEventArgs e)
    {
        ViewModel.LogCollapsed = LogToggle.IsChecked == true;
        ApplyLogArea();
    }

    private void OnLogAppended()
    {
        var count = LogList.Items.Count;
        if (count == 0) return;
        var last = LogList.Items[count - 1];
        if (last is LogLine line) LastLogLine.Text = line.ShortText;
        if (LogList.IsVisible) LogList.ScrollIntoView(last);
    }

    private void OnCopyLogs(object sender, RoutedEventArgs e)
    {
        var lines = LogList.SelectedItems.OfType<LogLine>().Select(l => l.CopyText).ToList();
        // Seçim boşsa pano değişmez.
        if (lines.Count > 0) Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    // ── Kısayollar ──

    private void ApplyHotkeys()
    {
        if (_hotkeys is null) return;
        var errors = _hotkeys.Apply(ViewModel.Settings.KeyBindings);
        ViewModel.HotkeyStatus = errors.Count == 0
            ? $"{_hotkeys.Count} kısayol kayıtlı."
            : "Kaydedilemeyen kısayol: " + string.Join("; ", errors);
    }

    private void OnHotkeysToggled(object sender, RoutedEventArgs e) => ApplyHotkeys();

    private void OnApplyHotkeys(object sender, RoutedEventArgs e) => ApplyHotkeys();

    // ── Uyarı ──

    [DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr hwnd, bool invert);

    private void OnAttention()
    {
        // Etkin pencere yakıp söndürülmez.
        if (!IsActive) FlashWindow(new WindowInteropHelper(this).Handle, true);
    }

    // ── Bağlantı sekmesi ──

    private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.NewPassword = PasswordInput.Password;

    private void OnSecondaryPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.NewSecondaryPassword = SecondaryPasswordInput.Password;

    private void OnProxyPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.NewProxyPassword = ProxyPasswordInput.Password;

    private void OnBrowseGameFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Oyun klasörü (Media.pk2'nin bulunduğu klasör)" };
        if (!string.IsNullOrWhiteSpace(ViewModel.SilkroadDirectory)) dialog.InitialDirectory = ViewModel.SilkroadDirectory;
        if (dialog.ShowDialog(this) == true) ViewModel.SilkroadDirectory = dialog.FolderName;
    }

    // ── Envanter ──

    private void OnBagRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow { Item: BagRow row })
        {
            _ = ViewModel.UseItemAsync(row.Item);
            e.Handled = true;
        }
    }

    private void OnDepositSelected(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedBagRow is { } row) _ = ViewModel.DepositAsync(row.Item);
    }

    private void OnWithdrawSelected(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedStorageRow is { } row) _ = ViewModel.WithdrawAsync(row.Item);
    }

    // ── Harita sağ tık ──

    /// <summary>
    /// Haritada sağ tık: tıklanan noktaya yürüme ve (teleportçu NPC ya da boş alan için)
    /// teleport menüsü.
    /// </summary>
    private void ShowMapMenu(EntityView? entity, double x, double y)
    {
        var menu = new ContextMenu();
        var walk = new MenuItem { Header = entity is null ? "Buraya yürü" : entity.Name + " yanına yürü" };
        walk.Click += (_, _) => _ = ViewModel.MoveToAsync(x, y, "Manager › Harita (sağ tık: yürü)");
        menu.Items.Add(walk);
        if (ViewModel.BuildTeleportMenu(entity) is { } teleport)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = teleport.Title, IsEnabled = false });
            foreach (var entry in new[] { teleport.Teleport }.Concat(teleport.Destinations).Append(teleport.Designate))
            {
                var item = new MenuItem { Header = entry.Text, IsEnabled = entry.Enabled, ToolTip = entry.ToolTip };
                ToolTipService.SetShowOnDisabled(item, true);
                item.Click += (_, _) => _ = ViewModel.TeleportAsync(entry);
                menu.Items.Add(item);
            }
        }
        menu.PlacementTarget = WorldMap;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }
}
