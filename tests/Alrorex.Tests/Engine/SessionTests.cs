using System.Net;
using System.Net.Sockets;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using Alrorex.Stubs.ClientFolder;
using Xunit;

namespace Alrorex.Tests.Engine;

/// <summary>
/// Lisans denetiminin arkasındaki oturum: ManagedWorker'ın DeviceLicense'tan sonra kurduğu StatusTracker ve
/// SessionSupervisor; istemci bilgisi küçük istemci klasöründen, sunucu her test için yeni bir stand-in.
/// </summary>
public sealed class SessionTests : IAsyncLifetime
{
    private StandInGame _game = null!;

    public Task InitializeAsync()
    {
        _game = new StandInGame();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _game.DisposeAsync();

    [Fact]
    public async Task Session_enters_the_world_keeps_alive_stops_cleanly_and_its_journal_replays_to_the_same_state()
    {
        // Bounds every wait, so a stuck session fails the test instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // A separate token: cancelling it is the local stop under test, while the timeout only
        // bounds the waits.
        using var stop = new CancellationTokenSource();
        var profile = _game.Profile();
        var tracker = new StatusTracker(profile);
        var host = _game.NewHost();
        // Subscribed before RunAsync starts, so the InGame transition cannot be missed.
        var (_, inGame) = StandInGame.Watch(tracker, s => s.State == SessionState.InGame);
        var run = _game.Supervisor(profile, tracker, host).RunAsync(stop.Token);

        await inGame.WaitAsync(timeout.Token);
        var session = await host.Attached.Task.WaitAsync(timeout.Token);
        var me = session.World.Snapshot().Character;
        Assert.Equal(("Alp", 5000UL), (me.Name, me.Gold));
        // The stand-in's group spawn after 0x3012: the potion NPC, the warehouse NPC, three Mangnyang and two bears.
        await StandInGame.Until(() => session.World.Snapshot().Entities.Count == 7, timeout.Token);
        Assert.Equal(2, session.World.Snapshot().Entities.Count(e => e.RefId == ClientFolderWriter.AggressiveMonsterId));
        // An MP potion: 0xB04C and the amount left reach the snapshot.
        var used = await session.Actions.UseItemAsync(18, timeout.Token);
        Assert.True(used.Success, used.Message);
        Assert.Equal(4, session.World.Snapshot().Inventory.Single(i => i.Slot == 18).Amount);
        // The party matching board (0x706C → 0xB06C [1][page][total][count]).
        var board = await session.Actions.PartyMatchingListAsync(0, timeout.Token);
        Assert.Equal((true, ActionCorrelation.Accepted), (board.Success, board.Trace?.Correlation));
        // With KeepAliveSeconds = 1, a client-sent 0x2002 among the last 500 tap records is taken
        // as the keep-alive.
        await StandInGame.Until(() => session.Tap.Last(500).Any(r => !r.FromServer && r.Opcode == 0x2002), timeout.Token);
        Assert.True(tracker.Status.LastServerDataUtc is not null);

        stop.Cancel();
        var outcome = await run.WaitAsync(timeout.Token);
        Assert.Equal(OutcomeKind.Stopped, outcome.Kind);
        Assert.Equal(SessionState.Stopped, tracker.Status.State);
        // A stop through the token must close as a local logout.
        Assert.Equal(ConnectionCloseKind.LocalLogout, tracker.Status.LastClose?.Kind);

        // One session must produce exactly one journal file.
        var journal = Assert.Single(Directory.GetFiles(host.JournalDirectory!, "oyun-*.log"));
        GameSession? replayed = null;
        var result = await JournalReplay.RunAsync(await File.ReadAllLinesAsync(journal, timeout.Token), host.Refs, timeout.Token, s => replayed = s);
        Assert.True(result.CharacterLoaded);
        var (live, again) = (session.World.Snapshot(), replayed!.World.Snapshot());
        Assert.Equal((live.Character.Hp, live.Character.Mp, live.Character.Gold), (again.Character.Hp, again.Character.Mp, again.Character.Gold));
        Assert.Equal(live.Inventory.Select(i => (i.Slot, i.ItemId, i.Amount)), again.Inventory.Select(i => (i.Slot, i.ItemId, i.Amount)));
        // Compared sorted because the replayed entity order may differ from the live order.
        Assert.Equal(live.Entities.Select(e => e.UniqueId).Order(), again.Entities.Select(e => e.UniqueId).Order());
    }

    [Fact]
    public async Task Wrong_password_ends_with_the_credentials_error_and_no_relogin()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var profile = _game.Profile(password: "yanlis");
        var tracker = new StatusTracker(profile);
        // The condition never holds; Watch is used only to record every state.
        var (seen, _) = StandInGame.Watch(tracker, _ => false);

        var outcome = await _game.Supervisor(profile, tracker).RunAsync(timeout.Token);

        Assert.Equal((OutcomeKind.Failed, ErrorCode.InvalidCredentials), (outcome.Kind, outcome.Error?.Code));
        // SessionNumber 1 means no second session was started after the credentials error.
        Assert.Equal((SessionState.Error, 1), (tracker.Status.State, tracker.Status.SessionNumber));
        lock (seen) Assert.DoesNotContain(seen, s => s.State == SessionState.Reconnecting);
    }

    [Fact]
    public async Task Unreachable_gateway_is_retried_with_growing_delays_until_the_attempt_limit()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Binding port 0 and stopping at once gives a local port with nothing listening, so
        // connects fail.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var profile = _game.Profile();
        var tracker = new StatusTracker(profile);
        var starts = new List<DateTime>();
        // Each new session number is one attempt, and its first status marks the start. The first
        // run plus Relogin.MaxAttempts = 2 makes three. The upper bounds leave slack around
        // MaxDelaySeconds = 2.
        tracker.StatusChanged += s => { lock (starts) if (s.SessionNumber > starts.Count) starts.Add(DateTime.UtcNow); };

        var outcome = await _game.Supervisor(profile, tracker, gatePort: closedPort).RunAsync(timeout.Token);

        Assert.Equal((OutcomeKind.Failed, ErrorCode.GatewayConnectionFailed), (outcome.Kind, outcome.Error?.Code));
        Assert.Equal(SessionState.Error, tracker.Status.State);
        // Base 1 s, then doubled: three attempts, the second after ≥1 s and the third after ≥2 s.
        lock (starts)
        {
            Assert.Equal(3, starts.Count);
            Assert.InRange((starts[1] - starts[0]).TotalSeconds, 0.95, 2.5);
            Assert.InRange((starts[2] - starts[1]).TotalSeconds, 1.95, 4);
        }
    }
}
