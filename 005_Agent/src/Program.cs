using Alrorex.Agent;
using Alrorex.Agent.Core;
using Alrorex.Shared;

/// <summary>
/// ALROREX Agent giriş noktası. Agent'ın yaşam süresi Manager'dan bağımsızdır:
/// Manager Agent'ı başlatır ama oyun oturumu onun çıkmasıyla sonlanmaz; yalnızca Manager "tümünü durdur"
/// komutu verirse veya kullanıcı Agent'ı elle kapatırsa durur. Bkz. AgentHub.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Windows Agent'ı kullanıcı oturumu başına tek tepsi uygulaması olarak çalışır.
        using var single = new Mutex(true, $@"Local\ALROREX.Agent.v1.{AppPaths.InstanceSuffix}", out bool createdNew);
        // A second launch in the same Windows session returns 0 and leaves the running instance
        // untouched. --quiet skips the notice.
        if (!createdNew)
        {
            if (!args.Contains("--quiet"))
            {
                MessageBox.Show("ALROREX Agent bu Windows oturumunda zaten çalışıyor (sistem tepsisine bakın).",
                    "ALROREX Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        AppPaths.Ensure(AppPaths.Agent);
        var config = AgentConfig.LoadOrCreate(AppPaths.AgentConfig);
        var options = new AgentOptions
        {
            Config = config,
            WorkerExecutable = AgentOptions.ResolveWorkerExecutable(),
        };

        var runtime = new AgentRuntime(options);
        // The runtime starts before the mode is chosen, so the pipe and manager links run in both
        // headless and tray modes.
        runtime.StartAsync().GetAwaiter().GetResult();

        if (args.Contains("--headless"))
        {
            // Pencere olmadan çalışılır; süreç sonlanana kadar beklenir.
            using var exit = new ManualResetEventSlim();
            // Process exit is the only thing that releases this wait, so headless mode has no exit
            // of its own.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => exit.Set();
            exit.Wait();
            runtime.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return 0;
        }

        ApplicationConfiguration.Initialize();
        using var tray = new TrayContext(runtime);
        Application.Run(tray);
        // Reached after the tray message loop ends.
        runtime.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return 0;
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
