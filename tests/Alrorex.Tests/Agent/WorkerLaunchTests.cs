using System.Diagnostics;
using Alrorex.Agent.Core;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Licensing;
using Xunit;

namespace Alrorex.Tests.Agent;

/// <summary>
/// Agent'ın lisans denetiminin arkasında: WorkerHost, LaunchAsync'in lisanstan aldığı yetkinin yerine testin kendi
/// nesnesiyle (anahtar ya da bilet değil) derlenmiş SyreTix'i başlatır, bağlanır, başlatma iletisini gönderir.
/// </summary>
public class WorkerLaunchTests
{
    [Fact]
    public async Task TheLaunchedWorkerRefusesTheSessionByItsOwnLicenceCheckAndTheManagerSeesIt()
    {
        await using var agent = await TestAgent.StartAsync();
        await using var manager = await agent.ConnectAsync();
        var profile = TestAgent.Profile();
        var host = WorkerHost.CreateQueued(agent.Hub, profile);

        // The agent's own check refuses first; LaunchAsync has already named the pipe, the token and the session.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(host.LaunchAsync);
        Assert.Equal("Lisans hizmeti yapılandırılmadı (license-client.json).", refused.Message);

        // Behind it, as LaunchAsync goes on: the worker's start info (isolated data root) and an authorization of the test's own.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SyreTix"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory,
            ArgumentList = { "--worker", "--pipe", host.PipeName, "--token", host.Token, "--session", host.SessionId.ToString() },
            Environment = { ["ALROREX_DATA_DIR"] = agent.Root },
        };
        var authorization = new DeviceAuthorization("test", Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow.AddHours(1), LicenseClient.SupportedModelVersion);
        await host.StartLicensedAsync(info, profile, authorization, Stopwatch.GetTimestamp(), 0);

        var failed = await manager.WaitFor<SessionStatusMessage>(m => m.Status.ProfileId == profile.ProfileId && m.Status.State == SessionState.Error);
        Assert.Equal("Worker lisans denetimi başarısız: Lisans hizmeti yapılandırılmadı (license-client.json).", failed.Status.StateDetail);
        Assert.Equal(host.Identity!.Pid, failed.Status.WorkerPid);
        // The worker ends once its final status has reached the agent, which then drops it from the registry.
        await AgentHubTests.WaitUntil(() => agent.Hub.Registry.Load().All(e => e.SessionId != host.SessionId));
        await manager.WaitFor<SessionStatusMessage>(m => m.Status.ProfileId == profile.ProfileId && m.Status is { State: SessionState.Error, WorkerRunning: false });
    }
}
