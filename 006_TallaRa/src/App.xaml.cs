/*
 * Starts the manager as a single instance per InstanceSuffix, routes unhandled dispatcher errors
 * to a rotating log, then builds the database, hub, remote listener and main window in that order.
 * A "--screenshot" argument switches to a quiet mode: no message boxes, distinct exit codes, and
 * the window is placed off-screen before ScreenshotRunner takes over. On exit the listener and the
 * hub are disposed with bounded waits, and then the mutex is released.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TallaRa.Data;
using TallaRa.Services;
using TallaRa.ViewModels;
using TallaRa.Views;
using Alrorex.Shared;
using Alrorex.Shared.Licensing;

namespace TallaRa;

/// <summary>Yönetici uygulamasının başlangıç noktası.</summary>
public partial class App : Application
{
    /// <summary>
    /// Held for the process lifetime so that a second launch gets createdNew false; it is released
    /// only in OnExit.
    /// </summary>
    private Mutex? _single;
    private ManagerHub? _hub;
    private RemoteAgentListener? _listener;

    // Yönetici ekranı görüntüsü kipi: pencere ekran dışına konup etkin kılınmadan çiziliyor.
    internal static bool IsScreenshotRun(IEnumerable<string> args) => args.Contains("--screenshot");

    public static bool ScreenshotRun { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Set before the mutex check, so a duplicate launch in screenshot mode exits with code 2
        // and shows no dialog.
        ScreenshotRun = IsScreenshotRun(e.Args);
        _single = new Mutex(true, @"Local\ALROREX.Manager.v1." + AppPaths.InstanceSuffix, out var createdNew);
        if (!createdNew)
        {
            if (!ScreenshotRun)
            {
                MessageBox.Show("ALROREX Login Manager zaten açık.", "ALROREX Login Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown(ScreenshotRun ? 2 : 0);
            return;
        }
        // Each log file is capped at 10 MiB (10 * 1024 * 1024 bytes).
        var errorLog = new RotatingFileLog(AppPaths.Ensure(AppPaths.ManagerLogs), "manager-errors", 10L * 1024 * 1024, 14);
        DispatcherUnhandledException += (_, args) =>
        {
            errorLog.Write($"{DateTime.Now:O} {args.Exception}");
            // Handled keeps the app alive after logging. In screenshot mode it exits with code 3
            // instead, because nobody could dismiss a dialog.
            args.Handled = true;
            if (ScreenshotRun)
            {
                Console.Error.WriteLine("Beklenmeyen hata (ekran görüntüsü kipi, ileti kutusu açılmadı): " + args.Exception.Message);
                Shutdown(3);
                return;
            }
            MessageBox.Show("Beklenmeyen hata: " + args.Exception.Message + "\nAyrıntı: " + AppPaths.ManagerLogs, "ALROREX Login Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        var data = new ManagerDatabase(AppPaths.ManagerDb);
        _hub = new ManagerHub(data);
        _listener = new RemoteAgentListener(_hub, data, ManagerCertificate.LoadOrCreate());
        // Manager günlüğü hub'a bağlantılar açılmadan abone olur; ilk notlar ve Agent'ın günlük birikimi kaçmaz.
        var vm = new MainViewModel(data, _hub, _listener);
        _hub.Start();
        // The listener starts only when the stored setting is exactly "1", and the port defaults
        // to 47815 when none is stored.
        if (data.GetSetting("remote_enabled") == "1")
        {
            _listener.Start(data.GetInt("remote_port", 47815));
        }

        var window = new MainWindow(vm);
        MainWindow = window;
        // Takes the argument after "--screenshot" as the runner's target. If "--screenshot" is the
        // last argument this is null, so the window shows normally even though ScreenshotRun is
        // true.
        var screenshot = e.Args.SkipWhile(a => a != "--screenshot").Skip(1).FirstOrDefault();
        if (screenshot is not null)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -20000;
            window.Top = 0;
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
            // A missing or non-numeric "--delay" value falls back to 6.
            var delay = int.TryParse(e.Args.SkipWhile(a => a != "--delay").Skip(1).FirstOrDefault(), out var parsed) ? parsed : 6;
            bool ran = false;
            window.ContentRendered += async (_, _) =>
            {
                // ContentRendered can fire more than once, so the ran flag makes sure the runner
                // starts only once.
                if (ran)
                {
                    return;
                }
                ran = true;
                await ScreenshotRunner.RunAsync(window, screenshot, delay);
            };
        }
        window.Show();
        if (!ScreenshotRun)
        {
            // Önbellekte geçerli bir lisans yoksa Lisans ekranı açılır.
            bool offlineOk;
            try
            {
                // Any exception while reading the cache counts as having no offline license, which
                // opens the license window.
                offlineOk = LicenseClient.Open().CachedStatus is not null;
            }
            catch (Exception)
            {
                offlineOk = false;
            }
            if (!offlineOk)
            {
                LicenseWindow.Display(window);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The listener is disposed before the hub. Each wait is capped (2 s, then 3 s), and on
        // timeout Wait returns false and shutdown continues.
        _listener?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        _hub?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        _single?.Dispose();
        base.OnExit(e);
    }
}
