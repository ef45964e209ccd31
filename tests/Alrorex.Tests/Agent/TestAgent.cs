using System.IO.Pipes;
using Alrorex.Agent.Core;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace Alrorex.Tests.Agent;

/// <summary>An AgentHub with a data root of its own, served on a local pipe of its own.</summary>
internal sealed class TestAgent : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _pipe;

    private readonly bool _ownsRoot;

    private TestAgent(string root, AgentHub hub, bool ownsRoot)
    {
        _ownsRoot = ownsRoot;
        Root = root;
        Hub = hub;
        PipeName = "ALROREX.Test." + Guid.NewGuid().ToString("N")[..16];
        _pipe = Task.Run(() => new LocalPipeServer(hub, PipeName).RunAsync(_cts.Token));
    }

    public string Root { get; }
    public AgentHub Hub { get; }
    public string PipeName { get; }

    public static string NewRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrorex-agent-" + Guid.NewGuid().ToString("N"))).FullName;

    public static AgentOptions Options(string root)
    {
        // The worker is not launched here: the licence check refuses first. SYRETIX_PATH names the file the agent would start.
        var worker = Path.Combine(root, "SyreTix");
        File.WriteAllBytes(worker, []);
        Environment.SetEnvironmentVariable("SYRETIX_PATH", worker);
        return new AgentOptions
        {
            Config = new AgentConfig { DisplayName = "Test-PC" },
            WorkerExecutable = AgentOptions.ResolveWorkerExecutable(),
            RegistryPath = Path.Combine(root, "sessions.json"),
            LogDirectory = Path.Combine(root, "logs"),
            ConfigPath = Path.Combine(root, "agent.json"),
        };
    }

    public static async Task<TestAgent> StartAsync(string? root = null, AgentOptions? options = null)
    {
        var ownsRoot = root is null;
        root ??= NewRoot();
        var hub = new AgentHub(options ?? Options(root));
        await hub.StartAsync();
        return new TestAgent(root, hub, ownsRoot);
    }

    public static SessionProfile Profile(string name = "Hesap-01") => new()
    {
        ProfileId = Guid.NewGuid(), ProfileName = name, Username = "oyuncu", Password = "parola",
        ServerName = "Sunucu", SilkroadDirectory = "/oyun",
    };

    /// <summary>Connects like a manager and says hello (by default a manager with no log yet).</summary>
    public async Task<ManagerClient> ConnectAsync(AgentAttachMessage? hello = null)
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(10000);
        var client = new ManagerClient(new FramedJsonChannel(pipe));
        await client.Channel.SendAsync(hello ?? new AgentAttachMessage(string.Empty, 0));
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _pipe;
        await Hub.DisposeAsync();
        if (_ownsRoot) Directory.Delete(Root, recursive: true);
    }
}

/// <summary>The manager end of a channel: every message received is kept, so a test can wait for one in any order.</summary>
internal sealed class ManagerClient : IAsyncDisposable
{
    private readonly List<IpcMessage> _received = [];
    private readonly SemaphoreSlim _arrived = new(0);
    private readonly Task _reader;

    public ManagerClient(FramedJsonChannel channel)
    {
        Channel = channel;
        _reader = Task.Run(async () =>
        {
            try
            {
                while (await channel.ReceiveAsync() is { } message)
                {
                    lock (_received) _received.Add(message);
                    _arrived.Release();
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        });
    }

    public FramedJsonChannel Channel { get; }

    public async Task<T> WaitFor<T>(Func<T, bool>? match = null, int skip = 0) where T : IpcMessage
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            lock (_received)
                if (_received.OfType<T>().Where(m => match?.Invoke(m) ?? true).Skip(skip).FirstOrDefault() is { } found) return found;
            await _arrived.WaitAsync(timeout.Token);
        }
    }

    /// <summary>Sends a command and waits for its own answer (a repeated id waits for the next one).</summary>
    public async Task<CommandResultMessage> Execute(CommandMessage command)
    {
        int before;
        lock (_received) before = _received.OfType<CommandResultMessage>().Count(r => r.CommandId == command.CommandId);
        await Channel.SendAsync(command);
        return await WaitFor<CommandResultMessage>(r => r.CommandId == command.CommandId, before);
    }

    public async ValueTask DisposeAsync()
    {
        await Channel.DisposeAsync();
        await _reader;
    }
}
