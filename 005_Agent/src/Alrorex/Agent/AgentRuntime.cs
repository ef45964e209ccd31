/*
 * Starts and stops the agent's background work. StartAsync starts the hub, then a local pipe
 * server, then one RemoteManagerLink per configured manager, each on its own task. All of these
 * share the root token `_cts`, and each link also gets a linked child source. That child source
 * lets AddPairedManager replace a single manager's link without touching the others. DisposeAsync
 * cancels the root token, waits briefly for the tasks to finish, then disposes the hub.
 */
using Alrorex.Agent.Core;
using Alrorex.Shared;

namespace Alrorex.Agent;

/// <summary>Agent'ın çalışan parçalarının yaşam süresi. Konsol ve tray modları aynı sınıfı kullanır.</summary>
internal sealed class AgentRuntime : IAsyncDisposable
{
    /// <summary>
    /// Root token. Cancelling it in DisposeAsync stops the pipe server and, through the linked
    /// sources, every link.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly List<RemoteManagerLink> _links = new();
    private readonly List<Task> _tasks = new();
    /// <summary>
    /// Pairs each manager with its link and private cancellation source, so that one manager's link
    /// can be found and cancelled on its own.
    /// </summary>
    private readonly List<(PairedManager Manager, RemoteManagerLink Link, CancellationTokenSource Cts)> _linkRuns = new();

    public AgentRuntime(AgentOptions options)
    {
        Hub = new AgentHub(options);
        Options = options;
    }

    public AgentHub Hub { get; }
    public AgentOptions Options { get; private set; }
    public IReadOnlyList<RemoteManagerLink> Links => _links;

    public async Task StartAsync()
    {
        await Hub.StartAsync().ConfigureAwait(false);

        // Tray/agent ile aynı kullanıcı oturumundaki yerel denetim kanalı.
        _tasks.Add(Task.Run(() => new LocalPipeServer(Hub, AppPaths.AgentPipeName).RunAsync(_cts.Token)));

        foreach (var manager in Options.Config.Managers)
        {
            StartLink(manager);
        }

        if (!File.Exists(Options.WorkerExecutable))
        {
            Hub.AgentLog(LogLevel.Warning, "-",
                $"Worker bulunamadı: {Options.WorkerExecutable}. Oturumlar başlatılamaz.");
        }
    }

    /// <summary>Yeni eşleştirme: yapılandırma kaydedilir ve yalnızca o Manager için bağlantı başlatılır,
    /// çalışan oyun oturumuna dokunulmaz.</summary>
    public void AddPairedManager(PairedManager manager)
    {
        // Any existing entry with the same ManagerId is removed before the new one is appended, so
        // re-pairing replaces the entry instead of duplicating it. The config is saved before
        // Options is swapped.
        var config = Options.Config with
        {
            Managers = Options.Config.Managers.Where(m => m.ManagerId != manager.ManagerId).Append(manager).ToList(),
        };
        config.Save(Options.ConfigPath);
        Options = Options with { Config = config };
        // ToList takes a snapshot, because the loop body removes items from `_linkRuns` while it
        // runs.
        foreach (var old in _linkRuns.Where(r => r.Manager.ManagerId == manager.ManagerId).ToList())
        {
            old.Cts.Cancel();
            _links.Remove(old.Link);
            _linkRuns.Remove(old);
        }
        StartLink(manager);
        Hub.AgentLog(LogLevel.Info, "-", $"Manager ile eşleştirildi: {manager.Host}:{manager.Port}.");
    }

    private void StartLink(PairedManager manager)
    {
        // Linked to the root token, so either this link's own source or runtime disposal can stop
        // it.
        var linkCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var link = new RemoteManagerLink(Hub, manager);
        _links.Add(link);
        _linkRuns.Add((manager, link, linkCts));
        _tasks.Add(Task.Run(() => link.RunAsync(linkCts.Token)));
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Waits at most 5 seconds. Any exception, including the timeout, is swallowed so that the
        // hub is still disposed.
        try { await Task.WhenAll(_tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
        await Hub.DisposeAsync().ConfigureAwait(false);
    }
}
