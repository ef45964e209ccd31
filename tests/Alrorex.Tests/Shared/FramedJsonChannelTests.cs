using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Licensing;
using Xunit;

namespace Alrorex.Tests.Shared;

public class FramedJsonChannelTests
{
    [Fact]
    public async Task CarriesMessagesBothWaysOverAPipe()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var ct = timeout.Token;
        var name = "alrorex-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(ct), client.ConnectAsync(ct));
        await using var agent = new FramedJsonChannel(client, ownsStream: false);
        await using var worker = new FramedJsonChannel(server, ownsStream: false);

        var profile = new SessionProfile { ProfileId = Guid.NewGuid(), ProfileName = "Hesap-01", Username = "u", Password = "p4ss" };
        var settings = new BotSettings();
        settings.Training.Areas.Add(new TrainingArea { Name = "Alan", Region = 24744, X = 10, Y = 20 });
        // Agent → worker.
        await agent.SendAsync(new AgentAttachMessage("TOKEN", 5), ct);
        await agent.SendAsync(new WorkerStartMessage(profile)
        {
            DeviceAuthorization = new DeviceAuthorization("jwt", Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UnixEpoch, 2),
        }, ct);
        await agent.SendAsync(new WorkerBotMessage(BotAction.Start, settings) { Origin = "test" }, ct);
        await agent.SendAsync(new WorkerGameMessage(GameAction.Walk, new GameActionArgs { X = 1.5f, Y = -2f }), ct);
        // Worker → agent, with two sends racing on the same channel.
        var status = new SessionStatus { ProfileId = profile.ProfileId, State = SessionState.InGame, EngineCapabilities = EngineCapability.All };
        await Task.WhenAll(
            worker.SendAsync(new SessionStatusMessage(status), ct),
            worker.SendAsync(new LogBatchMessage([new LogEntry(1, DateTime.UtcNow, LogLevel.Warning, "PC", "Hesap-01", "uyarı")]), ct));
        await worker.SendAsync(new CommandResultMessage(Guid.NewGuid(), true, "tamam"), ct);

        Assert.Equal(new AgentAttachMessage("TOKEN", 5), await worker.ReceiveAsync(ct));
        var start = Assert.IsType<WorkerStartMessage>(await worker.ReceiveAsync(ct));
        Assert.Equal(profile.ProfileId, start.Profile.ProfileId);
        Assert.Equal("p4ss", start.Profile.Password);
        Assert.Equal("jwt", start.DeviceAuthorization.AccessToken);
        var bot = Assert.IsType<WorkerBotMessage>(await worker.ReceiveAsync(ct));
        Assert.Equal(BotAction.Start, bot.Action);
        Assert.Equal("Alan", bot.Settings.Training.Areas.Single().Name);
        var game = Assert.IsType<WorkerGameMessage>(await worker.ReceiveAsync(ct));
        Assert.Equal((GameAction.Walk, 1.5f, -2f), (game.Action, game.Args.X, game.Args.Y));

        var received = new[] { await agent.ReceiveAsync(ct), await agent.ReceiveAsync(ct) };
        Assert.Equal(EngineCapability.All, received.OfType<SessionStatusMessage>().Single().Status.EngineCapabilities);
        Assert.Equal(LogLevel.Warning, received.OfType<LogBatchMessage>().Single().Entries.Single().Level);
        Assert.True(Assert.IsType<CommandResultMessage>(await agent.ReceiveAsync(ct)).Accepted);

        // Closing the worker's end is a clean end of stream for the agent.
        server.Disconnect();
        Assert.Null(await agent.ReceiveAsync(ct));
    }

    public static TheoryData<byte[], Type> BadFrames() => new()
    {
        { Frame(0, []), typeof(InvalidDataException) },
        { Frame(FramedJsonChannel.MaxFrameBytes + 1, []), typeof(InvalidDataException) },
        { Frame(10, Encoding.UTF8.GetBytes("{\"$ty")), typeof(InvalidDataException) },
        { new byte[] { 5, 0 }, typeof(InvalidDataException) },
        { Frame(4, Encoding.UTF8.GetBytes("null")), typeof(InvalidDataException) },
        { Frame(9, Encoding.UTF8.GetBytes("{\"x\": 1]!")), typeof(InvalidDataException) },
        { Frame(35, Encoding.UTF8.GetBytes("{\"$type\":\"PingMessage\",\"ticks\":\"a\"}")), typeof(JsonException) },
        { Frame(21, Encoding.UTF8.GetBytes("{\"$type\":\"Unknown\"}  ")), typeof(JsonException) },
    };

    [Theory]
    [MemberData(nameof(BadFrames))]
    public async Task RejectsABadFrame(byte[] bytes, Type expected)
    {
        await using var channel = new FramedJsonChannel(new MemoryStream(bytes));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => channel.ReceiveAsync());
        Assert.IsAssignableFrom(expected, error);
    }

    private static byte[] Frame(int length, byte[] payload)
    {
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        payload.CopyTo(frame, 4);
        return frame;
    }
}
