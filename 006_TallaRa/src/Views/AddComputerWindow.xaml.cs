/*
 * Controls the remote Agent listener and issues pairing codes. The constructor loads the enabled
 * flag and port from the database, shows the listener fingerprint and local addresses, subscribes
 * to PairingCompleted, and starts a one-second timer. Closing the window stops the timer and
 * removes the subscription. OnApply saves the settings and starts or stops the listener.
 * OnGenerate needs an active listener and creates a ten-minute code, which the timer counts down
 * and clears when it expires.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared.Remote;

namespace TallaRa.Views;

/// <summary>Uzak Agent eşleştirme: dinleyiciyi açar, tek kullanımlık kod üretir, süresi dolduğunda
/// kodu temizler. Manager parmak izini ve yerel adresleri gösterir.</summary>
public partial class AddComputerWindow : Window
{
    private readonly RemoteAgentListener _listener;
    private readonly ManagerDatabase _db;
    private readonly DispatcherTimer _timer;
    private ActivePairingCode? _code;

    public AddComputerWindow(RemoteAgentListener listener, ManagerDatabase db)
    {
        InitializeComponent();
        _listener = listener;
        _db = db;
        EnableBox.IsChecked = db.GetSetting("remote_enabled") == "1";
        // 47815 is passed as the fallback when no port has been saved.
        PortBox.Text = db.GetInt("remote_port", 47815).ToString(CultureInfo.InvariantCulture);
        FingerprintBox.Text = RemoteSecurity.FormatFingerprint(listener.Fingerprint);
        AddressBox.Text = string.Join(Environment.NewLine, RemoteAgentListener.LocalAddresses());
        listener.PairingCompleted += OnPaired;
        // The timer runs on this window's Dispatcher, so UpdateExpiry can change controls
        // directly.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, delegate { UpdateExpiry(); }, Dispatcher);
        _timer.Start();
        // Removing the handler stops the listener from keeping a reference to the closed window.
        Closed += delegate { _timer.Stop(); listener.PairingCompleted -= OnPaired; };
        UpdateStatus();
    }

    private void OnPaired(string machine)
    {
        // BeginInvoke queues the update onto the window's UI thread, so the event can be raised
        // from another thread.
        _ = Dispatcher.BeginInvoke(new Action(delegate
        {
            PairedText.Text = $"{machine} eşleştirildi; Agent birkaç saniye içinde bağlanacak.";
            _code = null;
            CodeBox.Text = string.Empty;
        }));
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Ports below 1024 are rejected, for example "80", and nothing is saved when the check
        // fails.
        if (!int.TryParse(PortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
            || port < 1024 || port > 65535)
        {
            ListenStatus.Text = "Port 1024-65535 aralığında olmalı.";
            return;
        }

        // The port is saved even when remote connections are being turned off.
        _db.SetSetting("remote_port", port.ToString(CultureInfo.InvariantCulture));
        if (EnableBox.IsChecked == true)
        {
            _db.SetSetting("remote_enabled", "1");
            _listener.Start(port);
        }
        else
        {
            _db.SetSetting("remote_enabled", "0");
            _listener.Stop();
        }

        UpdateStatus();
    }

    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        if (!_listener.Listening)
        {
            ListenStatus.Text = "Önce uzak bağlantıları etkinleştirip 'Uygula'ya basın.";
            return;
        }

        // Any earlier code shown in the window is replaced by the new one.
        _code = _listener.CreatePairingCode(TimeSpan.FromMinutes(10));
        CodeBox.Text = _code.Code;
        PairedText.Text = string.Empty;
        UpdateExpiry();
    }

    private void UpdateExpiry()
    {
        if (_code == null)
        {
            ExpiryText.Text = string.Empty;
            return;
        }

        // Example: 9 minutes 5 seconds left shows "Kalan süre 09:05". Once zero is reached, the
        // code is cleared and the timer shows nothing more for it.
        var left = _code.ExpiresUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            ExpiryText.Text = "Süresi doldu; yeni kod üretin.";
            CodeBox.Text = string.Empty;
            _code = null;
            return;
        }

        ExpiryText.Text = $"Kalan süre {left.Minutes:00}:{left.Seconds:00}";
    }

    private void UpdateStatus()
    {
        // The short Manager id takes the first eight characters, so ManagerId must have at least
        // eight. When the listener is not running, the last error is shown if there is one.
        ListenStatus.Text = _listener.Listening
            ? $"Dinleniyor: TCP {_listener.Port} (tüm arabirimler). Manager kimliği {_listener.ManagerId[..8]}…"
            : _listener.LastError ?? "Uzak bağlantılar kapalı. Yalnız bu bilgisayardaki Agent (yerel boru) kullanılır.";
    }
}
