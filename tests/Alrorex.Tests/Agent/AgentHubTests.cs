using System.IO.Pipes;
using System.Text.Json;
using Alrorex.Agent.Core;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Licensing;
using Xunit;

namespace Alrorex.Tests.Agent;

/// <summary>
/// Each test starts its own agent through TestAgent and talks to its hub over the pipe as a manager
/// would.
/// </summary>
public class AgentHubTests
{
    [Fact]
    public async Task ManagerOnThePipeGetsTheHelloTheSnapshotAndPongs()
    {
        await using var agent = await TestAgent.StartAsync();
        await using var manager = await agent.ConnectAsync();

        // The hello is awaited before the snapshot. The snapshot must be empty because nothing has
        // been started yet.
        var hello = await manager.WaitFor<HelloAckMessage>();
        // The fields are compared as one tuple, so a failure shows all four values at once.
        Assert.Equal((1, agent.Hub.Options.Config.AgentId, "Test-PC", agent.Hub.InstanceId),
            (hello.ProtocolVersion, hello.AgentId, hello.DisplayName, hello.AgentInstance));
        Assert.Empty((await manager.WaitFor<SessionSnapshotMessage>()).Sessions);
        Assert.Equal(1, agent.Hub.ConnectedManagers);
        await manager.Channel.SendAsync(new PingMessage(42));
        // The pong must carry back the ticks value of the ping, 42 here.
        Assert.Equal(42, (await manager.WaitFor<PongMessage>()).Ticks);
    }

    [Fact]
    public async Task AManagerWhoseLastSequenceIsFromAnotherAgentInstanceGetsTheLogFromTheStart()
    {
        await using var agent = await TestAgent.StartAsync();
        // A fresh Guid can never equal the hub's InstanceId. So sequence 1000 is not trusted, and
        // the replay must begin with the first log entry.
        await using var manager = await agent.ConnectAsync(new AgentAttachMessage(string.Empty, 1000, Guid.NewGuid()));

        var replayed = await manager.WaitFor<LogBatchMessage>();

        Assert.StartsWith("Agent başlatıldı", replayed.Entries[0].Message);
    }

    [Fact]
    public async Task StopTakesAQueuedSessionOutOfTheQueueAndItCanBeStartedAgain()
    {
        var root = TestAgent.NewRoot();
        // The first launch waits here, before the licence check refuses it, so the second start stays in the queue.
        using var launchGate = new ManualResetEventSlim();
        // The 30-second wait keeps a broken test from blocking forever if Set is never reached.
        var options = TestAgent.Options(root) with { OpenLicensing = () => { launchGate.Wait(TimeSpan.FromSeconds(30)); return LicenseClient.Open(); } };
        await using (var agent = await TestAgent.StartAsync(root, options))
        {
            await using var manager = await agent.ConnectAsync();
            Assert.True((await manager.Execute(new StartSessionCommand(Guid.NewGuid(), TestAgent.Profile()))).Accepted);
            var queued = TestAgent.Profile("Hesap-02");
            Assert.True((await manager.Execute(new StartSessionCommand(Guid.NewGuid(), queued))).Accepted);

            Assert.True((await manager.Execute(new StopSessionCommand(Guid.NewGuid(), queued.ProfileId))).Accepted);
            var stopped = agent.Hub.Sessions.Single(s => s.ProfileId == queued.ProfileId);
            Assert.Equal((SessionState.Stopped, "Manager durdurdu"), (stopped.State, stopped.StateDetail));
            // A stopped entry for the same profile must not block a new start.
            var again = await manager.Execute(new StartSessionCommand(Guid.NewGuid(), queued));

            Assert.True(again.Accepted, again.Message);
            launchGate.Set();
            // The new start is launched from the queue and meets the licence check.
            await WaitUntil(() => agent.Hub.Sessions.Single(s => s.ProfileId == queued.ProfileId).State == SessionState.Error);
        }
        // The root is deleted only after the agent block has disposed the agent.
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task StartIsQueuedAndTheLicenceCheckRefusesTheWorkerLaunch()
    {
        await using var agent = await TestAgent.StartAsync();
        await using var manager = await agent.ConnectAsync();
        var profile = TestAgent.Profile();

        var result = await manager.Execute(new StartSessionCommand(Guid.NewGuid(), profile));

        Assert.True(result.Accepted, result.Message);
        // The status messages are filtered by profile. Queued must be seen before Error.
        await manager.WaitFor<SessionStatusMessage>(m => m.Status.ProfileId == profile.ProfileId && m.Status.State == SessionState.Queued);
        var failed = await manager.WaitFor<SessionStatusMessage>(m => m.Status.ProfileId == profile.ProfileId && m.Status.State == SessionState.Error);
        Assert.Equal("Worker başlatılamadı: Lisans hizmeti yapılandırılmadı (license-client.json).", failed.Status.LastError);
        Assert.Null(failed.Status.WorkerPid);
        // No worker was started, so none is registered for a re-attach.
        Assert.False(File.Exists(agent.Hub.Options.RegistryPath));
    }

    [Fact]
    public async Task TheSameCommandIdTwiceRunsOnceAndAnOtherCommandUnderItIsRefused()
    {
        await using var agent = await TestAgent.StartAsync();
        await using var manager = await agent.ConnectAsync();
        var start = new StartSessionCommand(Guid.NewGuid(), TestAgent.Profile());

        var first = await manager.Execute(start);
        var second = await manager.Execute(start);
        // This reuses the first CommandId with a different profile. It is refused but still
        // flagged as a duplicate.
        var conflict = await manager.Execute(new StartSessionCommand(start.CommandId, TestAgent.Profile("Hesap-02")));

        Assert.Equal((true, false), (first.Accepted, first.Duplicate));
        Assert.Equal((true, true, first.Message), (second.Accepted, second.Duplicate, second.Message));
        Assert.Equal((false, true), (conflict.Accepted, conflict.Duplicate));
        // Neither the repeat nor the conflicting command may add a session.
        Assert.Single(agent.Hub.Sessions);
    }

    [Fact]
    public async Task StopAllIsAccepted()
    {
        await using var agent = await TestAgent.StartAsync();
        await using var manager = await agent.ConnectAsync();

        var result = await manager.Execute(new StopAllCommand(Guid.NewGuid()));

        Assert.True(result.Accepted, result.Message);
    }

    [Fact]
    public async Task AfterARestartTheHubReattachesTheRegisteredWorker()
    {
        var root = TestAgent.NewRoot();
        var options = TestAgent.Options(root);
        Guid profileId = Guid.NewGuid(), sessionId = Guid.NewGuid();
        var pipeName = $"ALROREX.Worker.{sessionId:N}";
        const string token = "00112233445566778899AABBCCDDEEFF";
        // The registry entry names this test process as the worker. The process stays alive for
        // the whole test.
        var self = ProcessIdentity.Current();
        File.WriteAllText(options.RegistryPath, JsonSerializer.Serialize(new[]
        {
            new { ProfileId = profileId, ProfileName = "Hesap-01", SessionId = sessionId, PipeName = pipeName,
                  TokenProtected = SecretProtector.ProtectToBase64(token), self.Pid, self.StartTimeUtc },
        }, FramedJsonChannel.JsonOptions));
        // This test process stands for the running worker: it answers on the worker's pipe as a worker does.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var attaches = 0;
        var worker = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // A new single-instance server is made on each pass, so every agent run can
                // connect again after the previous one has gone.
                await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token);
                await using var channel = new FramedJsonChannel(pipe, ownsStream: false);
                // A client that sends no attach with the matching plain token is dropped, and the
                // loop waits for the next one.
                if (await channel.ReceiveAsync(stop.Token) is not AgentAttachMessage { Token: token }) continue;
                Interlocked.Increment(ref attaches);
                await channel.SendAsync(new WorkerHelloMessage(sessionId, self.Pid, self.StartTimeUtc, true, profileId), stop.Token);
                await channel.SendAsync(new SessionStatusMessage(new SessionStatus
                    { ProfileId = profileId, ProfileName = "Hesap-01", State = SessionState.InGame, WorkerRunning = true }), stop.Token);
                // The pipe is drained until the agent closes it (null) or breaks it (IOException).
                // Then the next run is served.
                try { while (await channel.ReceiveAsync(stop.Token) is not null) { } }
                catch (IOException) { }
            }
        });

        // Two agents use the same root in turn. The registry must survive the first agent's
        // shutdown, and each run must attach exactly once.
        for (var run = 1; run <= 2; run++)
        {
            await using var agent = await TestAgent.StartAsync(root, options);
            await WaitUntil(() => agent.Hub.Sessions.Any(s => s.ProfileId == profileId && s.State == SessionState.InGame));
            Assert.Equal(self.Pid, agent.Hub.Sessions.Single().WorkerPid);
            // Volatile.Read is used because the worker task increments the counter on another
            // thread.
            Assert.Equal(run, Volatile.Read(ref attaches));
        }
        stop.Cancel();
        // The stand-in worker ends either cancelled or, when the last agent closed its pipe first, on its own.
        try { await worker; } catch (OperationCanceledException) { }
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void OnlyADropFromTheGameCountsAsADisconnect()
    {
        var counter = new DisconnectCounter();
        var id = Guid.NewGuid();
        SessionStatus To(SessionState state) => counter.Stamp(new SessionStatus { ProfileId = id, State = state, UpdatedUtc = DateTime.UtcNow });

        To(SessionState.Starting);
        To(SessionState.InGame);
        // Only leaving InGame for Reconnecting counts. Starting to InGame adds nothing.
        Assert.Equal(1, To(SessionState.Reconnecting).Disconnects);
        To(SessionState.InGame);
        var stopped = To(SessionState.Stopping);
        // A deliberate stop does not count. The earlier drop time is kept.
        Assert.Equal(1, stopped.Disconnects);
        Assert.NotNull(stopped.LastDisconnectUtc);
        // A profile the counter has never seen starts at zero, and Error does not count as a drop.
        Assert.Equal(0, counter.Stamp(new SessionStatus { ProfileId = Guid.NewGuid(), State = SessionState.Error }).Disconnects);
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // After 20 seconds, Task.Delay throws on the cancelled token, so the test fails instead of
        // hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (!condition()) await Task.Delay(50, timeout.Token);
    }
}
