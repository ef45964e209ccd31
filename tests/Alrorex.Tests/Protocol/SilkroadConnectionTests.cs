using System.Net;
using System.Net.Sockets;
using Alrorex.Protocol;
using GameServer;
using Xunit;

namespace Alrorex.Tests.Protocol;

public class SilkroadConnectionTests
{
    [Fact]
    public async Task Handshake_completes_and_packets_arrive_intact_both_ways()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var massive = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
        var fromClient = new TaskCompletionSource<Packet[]>();
        await using var server = new GameServerHost("GatewayServer", 0, async (c, ct) =>
        {
            await c.SendAsync(new Packet(0x3001).WriteUInt(7).WriteString("düz"), ct);
            await c.SendAsync(new Packet(0x3002, encrypted: true).WriteString("şifreli"), ct);
            await c.SendAsync(new Packet(0x3003, massive: true).WriteBytes(massive), ct);
            fromClient.SetResult([await c.ReceiveAsync(ct), await c.ReceiveAsync(ct)]);
        });
        server.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, server.Port, timeout.Token);
        await using var conn = new SilkroadConnection(tcp.GetStream(), "test");
        conn.Start();

        var identity = await conn.ReceiveAsync(timeout.Token);
        Assert.Equal((0x2001, "GatewayServer"), (identity.Opcode, identity.ReadString()));
        Assert.True(conn.HandshakeCompleted);
        var plain = await conn.ReceiveAsync(timeout.Token);
        Assert.Equal((0x3001, false, 7u, "düz"), (plain.Opcode, plain.Encrypted, plain.ReadUInt(), plain.ReadString()));
        var secret = await conn.ReceiveAsync(timeout.Token);
        Assert.Equal((0x3002, true, "şifreli"), (secret.Opcode, secret.Encrypted, secret.ReadString()));
        var big = await conn.ReceiveAsync(timeout.Token);
        Assert.Equal((0x3003, true), (big.Opcode, big.Massive));
        Assert.Equal(massive, big.GetBytes());

        await conn.SendAsync(new Packet(0x7001).WriteString("istemci"), timeout.Token);
        await conn.SendAsync(new Packet(0x7002, encrypted: true).WriteUInt(0xDEADBEEF), timeout.Token);
        var received = await fromClient.Task.WaitAsync(timeout.Token);
        Assert.Equal((0x7001, false, "istemci"), (received[0].Opcode, received[0].Encrypted, received[0].ReadString()));
        Assert.Equal((0x7002, true, 0xDEADBEEF), (received[1].Opcode, received[1].Encrypted, received[1].ReadUInt()));
    }

    [Fact]
    public async Task Broken_handshake_ends_as_handshake_failure()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, timeout.Token);
        using var peer = await listener.AcceptTcpClientAsync(timeout.Token);
        // 0x5000 with an empty body: the key exchange values are missing.
        await peer.GetStream().WriteAsync(new byte[] { 0, 0, 0x00, 0x50, 0, 0 }, timeout.Token);

        await using var conn = new SilkroadConnection(tcp.GetStream(), "test");
        conn.Start();
        var ex = await Assert.ThrowsAsync<ConnectionClosedException>(() => conn.ReceiveAsync(timeout.Token));
        Assert.True(ex.IsHandshakeFailure);
        Assert.Equal(ReceiveEnd.Faulted, conn.ReceiveEnd);
    }
}
