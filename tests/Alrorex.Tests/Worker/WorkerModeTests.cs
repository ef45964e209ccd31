using System.Diagnostics;
using System.IO.Pipes;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Xunit;

namespace Alrorex.Tests.Worker;

/// <summary>The built SyreTix process in worker mode, attached over its pipe as the agent's WorkerHost attaches.</summary>
public class WorkerModeTests
{
    [Fact]
    public async Task AStartIsRefusedByTheLicenceCheckAndTheWorkerEnds()
    {
        using var worker = Launch(out var pipe, out var token, out var session);
        var (intruder, refused) = await AttachAsync(pipe, "00000000000000000000000000000000");
        await intruder.DisposeAsync();
        Assert.Null(refused);

        var (agent, reply) = await AttachAsync(pipe, token);
        await using var attached = agent;
        var hello = Assert.IsType<WorkerHelloMessage>(reply);
        Assert.Equal((session, worker.Id, false), (hello.SessionId, hello.Pid, hello.LoginStarted));
        await agent.SendAsync(new WorkerStartMessage(new SessionProfile
            { ProfileId = Guid.NewGuid(), ProfileName = "Hesap-01", Username = "deneme", Password = "parola1", SilkroadDirectory = "/oyun" }));

        SessionStatus? status = null;
        var wait = Seconds(30);
        while (status is not { State: SessionState.Error, WorkerRunning: false })
            status = (await agent.ReceiveAsync(wait) as SessionStatusMessage)?.Status ?? status;
        Assert.Equal("Worker lisans denetimi başarısız: Lisans hizmeti yapılandırılmadı (license-client.json).", status.StateDetail);
        await worker.WaitForExitAsync(Seconds(30));
    }

    [Fact]
    public async Task AStopBeforeAnyStartEndsTheProcess()
    {
        using var worker = Launch(out var pipe, out var token, out _);
        var (agent, reply) = await AttachAsync(pipe, token);
        await using var attached = agent;
        Assert.IsType<WorkerHelloMessage>(reply);

        await agent.SendAsync(new WorkerStopMessage("test"));

        await worker.WaitForExitAsync(Seconds(20));
        Assert.Equal(0, worker.ExitCode);
    }

    private static CancellationToken Seconds(int n) => new CancellationTokenSource(TimeSpan.FromSeconds(n)).Token;

    /// <summary>Starts SyreTix from the test output (the apphost, or the dll through dotnet) with the agent's worker arguments.</summary>
    private static Process Launch(out string pipe, out string token, out Guid session)
    {
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SyreTix.exe" : "SyreTix");
        var info = File.Exists(apphost) ? new ProcessStartInfo(apphost) : new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "SyreTix.dll") } };
        session = Guid.NewGuid();
        pipe = $"ALROREX.Worker.{session:N}";
        token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
        foreach (var arg in new[] { "--worker", "--pipe", pipe, "--token", token, "--session", session.ToString() })
            info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>
    /// Attaches and reads the worker's first answer. A connection that lands on the pipe the worker is
    /// still closing after the previous attach is reset; it is tried again, as the agent retries.
    /// </summary>
    private static async Task<(FramedJsonChannel, IpcMessage?)> AttachAsync(string pipe, string token)
    {
        for (var attempt = 1; ; attempt++)
        {
            var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await stream.ConnectAsync(20000);
            var channel = new FramedJsonChannel(stream);
            try
            {
                await channel.SendAsync(new AgentAttachMessage(token, 0));
                return (channel, await channel.ReceiveAsync(Seconds(20)));
            }
            catch (IOException) when (attempt < 5)
            {
                await channel.DisposeAsync();
            }
        }
    }
}
