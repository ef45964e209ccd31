using System.Text.Json.Nodes;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using GameServer;

namespace Alrorex.Tests.Engine;

/// <summary>
/// Lisans denetiminin arkasındaki oturum için ManagedWorker'ın DeviceLicense'tan sonra kurduklarının test karşılığı:
/// her test için yeni bir stand-in (dünya dosyası isteğe göre değiştirilir), küçük istemci klasörü, profil, kısa
/// süreler ve SessionSupervisor.
/// </summary>
public sealed class StandInGame : IAsyncDisposable
{
    /// <summary>
    /// A unique directory per instance; the server files, client folder, cache, journals and locks
    /// all live under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alrorex-session-").FullName;

    public StandInGame(Action<JsonNode>? world = null)
    {
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")),
            documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        // Edits apply only to this instance's copy, never to the shared world.json.
        world?.Invoke(json);
        var file = Path.Combine(_root, "world.json");
        File.WriteAllText(file, json.ToJsonString());
        Server = StandIn.Start(WorldFile.Load(file), 0, 0);
        // The client folder is written from this server, so the client info read from it matches
        // the server.
        Server.WriteClientFolder(ClientDir);
    }

    public StandIn Server { get; }
    public string Root => _root;
    public string ClientDir => Path.Combine(_root, "client");

    /// <summary>
    /// Relogin at 1 s, then 2 s, with two retries keeps the failure tests well inside their
    /// 30-second timeout.
    /// </summary>
    public SessionProfile Profile(string password = "parola1") => new()
    {
        ProfileName = "deneme", ComputerName = "test", Username = "deneme", Password = password, ServerName = "Deneme",
        CharacterName = "Alp", SilkroadDirectory = ClientDir, KeepAliveSeconds = 1,
        Relogin = new ReloginPolicy { BaseDelaySeconds = 1, MaxDelaySeconds = 2, MaxAttempts = 2 },
    };

    private static readonly SessionTimings Short = new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(5), HandshakeTimeout = TimeSpan.FromSeconds(5), ResponseTimeout = TimeSpan.FromSeconds(5),
        LoginResponseTimeout = TimeSpan.FromSeconds(5), WorldEntryTimeout = TimeSpan.FromSeconds(10),
        LivenessInterval = TimeSpan.FromMilliseconds(200), LogoutTimeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// The "is var info" pattern always matches, so without gatePort the info is returned
    /// unchanged. Account locks sit under this instance's root, so runs never share lock files.
    /// </summary>
    public SessionSupervisor Supervisor(SessionProfile profile, StatusTracker tracker, IGameHost? host = null, ushort? gatePort = null) =>
        new(profile, tracker, Short,
            dir => GameClientInfoReader.Read(dir, Pk2Archive.DefaultPassword) is var info && gatePort is { } port ? info with { GatePort = port } : info,
            gameHost: host, accountLocks: new FileAccountLockProvider(Path.Combine(_root, "kilit")));

    public Host NewHost() => new(ClientDir, _root);

    /// <summary>WorkerGameHost'un oturuma verdikleri: referans verisi, günlük klasörü, bağlanan oyun oturumu.</summary>
    public sealed class Host(string clientDir, string root) : IGameHost, IGameSessionSource
    {
        /// <summary>
        /// Continuations run asynchronously, so a test awaiting Attached does not run inline inside
        /// Attach.
        /// </summary>
        public readonly TaskCompletionSource<GameSession> Attached = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public event Action? WorldAttached;
        public RefData Refs { get; } = RefDataLoader.Load(clientDir, Path.Combine(root, "cache"));
        public GameSession? Session { get; private set; }
        public Task<RefData?> GetRefDataAsync(CancellationToken ct) => Task.FromResult<RefData?>(Refs);
        public string? JournalDirectory => Path.Combine(root, "oyun-kayitlari");

        public void Attach(GameSession session)
        {
            Session = session;
            // TrySetResult keeps the first attached session if a relogin attaches again.
            Attached.TrySetResult(session);
            WorldAttached?.Invoke();
        }

        /// <summary>
        /// Attached stays completed after a detach; only Session is cleared.
        /// </summary>
        public void Detach(GameSession session, string reason) => Session = null;
    }

    /// <summary>Durum değişimlerinin kaydı; koşul tutunca biten görev.</summary>
    public static (List<SessionStatus> Seen, Task<SessionStatus> Reached) Watch(StatusTracker tracker, Func<SessionStatus, bool> until)
    {
        var seen = new List<SessionStatus>();
        var reached = new TaskCompletionSource<SessionStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        tracker.StatusChanged += s =>
        {
            lock (seen) seen.Add(s);
            // Only the first matching status completes the task; later ones are still recorded.
            if (until(s)) reached.TrySetResult(s);
        };
        return (seen, reached.Task);
    }

    public static async Task Until(Func<bool> condition, CancellationToken ct)
    {
        while (!condition()) await Task.Delay(50, ct);
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        // Only an IOException from the delete is ignored, so dispose does not fail on leftover
        // files.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
