using System.Net;
using System.Net.Sockets;
using System.Text;
using TallaRa.Data;
using TallaRa.Services;
using Xunit;

namespace Alrorex.Tests.Manager;

public class ProxyTesterTests
{
    private static readonly ProxyTestOptions Options = new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(5), GatewayTimeout = TimeSpan.FromSeconds(5),
    };

    [Theory]
    [InlineData("alrorex", "dogru", ProxyTestErrorKind.None, ProxyTestStepStatus.Passed)]
    [InlineData("alrorex", "yanlis", ProxyTestErrorKind.AuthenticationFailed, ProxyTestStepStatus.Failed)]
    [InlineData(null, null, ProxyTestErrorKind.AuthenticationRequired, ProxyTestStepStatus.Failed)]
    public async Task TestsSocks5ProxyThroughToTheGatewayHandshake(string? user, string? password,
        ProxyTestErrorKind expected, ProxyTestStepStatus authStep)
    {
        using var gateway = new FakeGateway();
        using var proxy = new Socks5Server("alrorex", "dogru");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var result = await new ProxyTester(Options).TestAsync(
            new ProxyEndpoint(ProxyProtocol.Socks5, "127.0.0.1", proxy.Port, user, password),
            new GatewayTarget(["127.0.0.1"], gateway.Port, "test"), timeout.Token);

        Assert.Equal(expected, result.ErrorKind);
        Assert.Equal(expected == ProxyTestErrorKind.None, result.Success);
        Assert.Equal(ProxyTestStepStatus.Passed, result.Steps[0].Status);
        Assert.Equal(authStep, result.Steps[1].Status);
        Assert.Equal(result.Success ? ProxyTestStepStatus.Passed : ProxyTestStepStatus.NotRun, result.Steps[3].Status);
        Assert.Equal(result.Success ? FakeGateway.Payload.Length : 0, result.HandshakePayloadBytes);
        Assert.DoesNotContain("dogru", result.ProxyDisplay + result.Message);
    }

    [Fact]
    public async Task RefusedGatewayMovesOnToTheNextCandidate()
    {
        using var gateway = new FakeGateway();
        using var proxy = new Socks5Server(null, null);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Proxy ilk adrese tüneli reddeder (yanıt 5); proxy çalıştığı için ikinci adres denenir.
        var result = await new ProxyTester(Options).TestAsync(
            new ProxyEndpoint(ProxyProtocol.Socks5, "127.0.0.1", proxy.Port, null, null),
            new GatewayTarget(["kapali.test", "127.0.0.1"], gateway.Port, "test"), timeout.Token);

        Assert.True(result.Success, result.Message);
        Assert.Equal(2, result.TriedTargets.Count);
        Assert.Equal(1, proxy.Refused);
    }

    /// <summary>Bağlanana 0x5000 el sıkışma çerçevesi gönderen gateway yerine geçen dinleyici.</summary>
    private sealed class FakeGateway : IDisposable
    {
        public static readonly byte[] Payload = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public FakeGateway()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    byte[] frame = [(byte)Payload.Length, 0, 0x00, 0x50, 0, 0, .. Payload];
                    await client.GetStream().WriteAsync(frame);
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();
    }

    /// <summary>Testin kendi küçük SOCKS5 sunucusu: isteğe bağlı kullanıcı/parola, CONNECT ve aktarma.
    /// "kapali.test" adına gelen CONNECT'i hedef kapalıymış gibi reddeder (yanıt 5).</summary>
    private sealed class Socks5Server : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string? _user, _password;
        private int _refused;

        public Socks5Server(string? user, string? password)
        {
            (_user, _password) = (user, password);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeAsync(client));
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Refused => Volatile.Read(ref _refused);

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var s = client.GetStream();
            var head = await Read(s, 2);
            var methods = await Read(s, head[1]);
            var method = _user is null ? 0 : methods.Contains((byte)2) ? 2 : 0xFF;
            await s.WriteAsync(new byte[] { 5, (byte)method });
            if (method == 0xFF) return;
            if (method == 2)
            {
                var user = Encoding.UTF8.GetString(await Read(s, (await Read(s, 2))[1]));
                var password = Encoding.UTF8.GetString(await Read(s, (await Read(s, 1))[0]));
                var ok = user == _user && password == _password;
                await s.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) });
                if (!ok) return;
            }

            var request = await Read(s, 4);
            var host = request[3] == 3
                ? Encoding.ASCII.GetString(await Read(s, (await Read(s, 1))[0]))
                : new IPAddress(await Read(s, request[3] == 1 ? 4 : 16)).ToString();
            var portBytes = await Read(s, 2);
            if (host == "kapali.test")
            {
                Interlocked.Increment(ref _refused);
                await s.WriteAsync(new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 });
                return;
            }

            using var target = new TcpClient();
            await target.ConnectAsync(host, portBytes[0] << 8 | portBytes[1]);
            await s.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
            await Task.WhenAny(target.GetStream().CopyToAsync(s), s.CopyToAsync(target.GetStream()));
        }

        private static async Task<byte[]> Read(Stream s, int count)
        {
            var buffer = new byte[count];
            await s.ReadExactlyAsync(buffer);
            return buffer;
        }

        public void Dispose() => _listener.Stop();
    }
}
