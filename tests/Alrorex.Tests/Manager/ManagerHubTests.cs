using Alrorex.Agent.Core;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Remote;
using Alrorex.Tests.Agent;
using Microsoft.Data.Sqlite;
using TallaRa.Data;
using TallaRa.Services;
using Xunit;

namespace Alrorex.Tests.Manager;

public class ManagerHubTests
{
    private static ProfileRecord Profile(Guid computerId) => new()
    {
        Name = "Hesap-01", ComputerId = computerId, Username = "oyuncu", PasswordProtected = SecretProtector.Protect("parola"),
        ServerName = "Sunucu", SilkroadDirectory = "/oyun", ProxyKind = ProxyKind.None,
    };

    [Fact]
    public async Task AnAgentPairsByCodeThenItsLinkAuthenticatesAndCarriesACommand()
    {
        await using var agent = await TestAgent.StartAsync();
        var db = new ManagerDatabase(Path.Combine(agent.Root, "manager", "manager.db"));
        using var certificate = RemoteSecurity.CreateSelfSigned("ALROREX Manager test");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // No agent listens on this random pipe name, so only the remote link can connect the test
        // agent.
        await using (var hub = new ManagerHub(db, "ALROREX.Test.none." + Guid.NewGuid().ToString("N")[..8]))
        await using (var listener = new RemoteAgentListener(hub, db, certificate))
        {
            // Port 0 lets the operating system pick a free port; listener.Port gives the chosen
            // one afterwards.
            listener.Start(0);
            Assert.True(listener.Listening, listener.LastError);
            // Continuations run asynchronously so the listener's event does not run test code
            // inline.
            var paired = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            listener.PairingCompleted += machine => paired.TrySetResult(machine);
            var code = listener.CreatePairingCode(TimeSpan.FromMinutes(10));
            var config = agent.Hub.Options.Config;
            string? shown = null;
            Task<PairedManager> Pair(string typed) => AgentPairing.PairAsync(config, "1.0.0", "localhost", listener.Port, typed,
                fingerprint => (shown = fingerprint) is not null, cts.Token);

            // A freshly generated code does not match the created one, so pairing is refused.
            var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => Pair(RemoteSecurity.NewPairingCode()));
            Assert.Contains("kodu geçersiz", wrong.Message);
            // The lowercased code still pairs.
            var manager = await Pair(code.Code.ToLowerInvariant());

            Assert.Equal(RemoteSecurity.FormatFingerprint(listener.Fingerprint), shown);
            Assert.Equal((listener.ManagerId, listener.Fingerprint), (manager.ManagerId, manager.Fingerprint));
            Assert.Equal(Environment.MachineName, await paired.Task.WaitAsync(cts.Token));
            var remote = hub.Computers.Single(c => c.Kind == ComputerKind.Remote);
            // The code was used once.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Pair(code.Code));

            var link = new RemoteManagerLink(agent.Hub, manager);
            var running = link.RunAsync(cts.Token);
            await AgentHubTests.WaitUntil(() => remote.Connected && remote.AgentInstance == agent.Hub.InstanceId);
            Assert.Equal("bağlı", link.State);
            var result = await hub.StopAsync(Profile(remote.ComputerId), "Test › Durdur");
            // Stopping a session that is not running is accepted with this message, showing the
            // command crossed the remote link.
            Assert.Equal((true, "Oturum zaten çalışmıyor."), (result.Accepted, result.Message));
            cts.Cancel();
            // RunAsync must end without throwing after cancellation, or this await fails the test.
            await running;
        }
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public async Task AnAgentWithAWrongSecretIsRefused()
    {
        await using var agent = await TestAgent.StartAsync();
        var db = new ManagerDatabase(Path.Combine(agent.Root, "manager", "manager.db"));
        using var certificate = RemoteSecurity.CreateSelfSigned("ALROREX Manager test");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await using (var hub = new ManagerHub(db, "ALROREX.Test.none." + Guid.NewGuid().ToString("N")[..8]))
        await using (var listener = new RemoteAgentListener(hub, db, certificate))
        {
            listener.Start(0);
            // The stored secret and the secret the agent holds below are two separate random
            // values, so authentication fails.
            db.UpsertComputer(new ComputerRecord { Name = "Uzak", AgentId = agent.Hub.Options.Config.AgentId,
                SecretProtected = SecretProtector.Protect(Convert.ToBase64String(RemoteSecurity.NewSecret())) });
            // The hub reloads so it sees the computer record written directly to the database.
            hub.ReloadComputers();
            var manager = new PairedManager { ManagerId = listener.ManagerId, Host = "localhost", Port = listener.Port,
                Fingerprint = listener.Fingerprint, SecretProtected = SecretProtector.ProtectToBase64(Convert.ToBase64String(RemoteSecurity.NewSecret())) };

            var link = new RemoteManagerLink(agent.Hub, manager);
            var running = link.RunAsync(cts.Token);
            await AgentHubTests.WaitUntil(() => link.State.StartsWith("reddedildi"));
            // A refused link leaves the remote computer disconnected.
            Assert.False(hub.Computers.Single(c => c.Kind == ComputerKind.Remote).Connected);
            cts.Cancel();
            await running;
        }
        SqliteConnection.ClearAllPools();
    }
}
