// Stand-in: oyunun gateway/agent sunucusu için loopback üzerinde dinleyen TCP sunucusu.
using System.Net;
using System.Net.Sockets;

namespace GameServer;

/// <summary>
/// Loopback'te dinler; her bağlantıda el sıkışmayı yapıp kimliğini gönderir, sonra bağlantıyı
/// işleyiciye verir (giriş ve dünya işleyicileri sonradan buraya bağlanır). Port 0 boş bir port seçer.
/// </summary>
public sealed class GameServerHost(string identity, int port, Func<ServerConnection, CancellationToken, Task> handler) : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptTask;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _acceptTask = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) when (_cts.IsCancellationRequested) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        await using var connection = new ServerConnection(client.GetStream());
        try
        {
            await connection.HandshakeAsync(identity, _cts.Token);
            await handler(connection, _cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"[{identity}] bağlantı kapandı: {ex.Message}");
        }
        finally
        {
            client.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        if (_acceptTask is not null) await _acceptTask;
        _cts.Dispose();
    }
}
