// Stand-in: oyunun gateway/agent sunucularında tek bir istemci bağlantısı (TCP akışı + güvenlik katmanı).
using Alrorex.Protocol;

namespace GameServer;

/// <summary>
/// El sıkışmayı yürütür, ardından sunucu kimliğini (0x2001) gönderir; sonra paket alıp göndermeye
/// hazırdır. Alma tek okuyucudan yapılır; gönderimler bir kapıyla sıralanır.
/// </summary>
public sealed class ServerConnection(Stream stream) : IAsyncDisposable
{
    private readonly ServerSecurity _security = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Queue<Packet> _received = new();
    private readonly byte[] _buffer = new byte[8192];

    public async Task HandshakeAsync(string identity, CancellationToken cancellationToken)
    {
        await FlushAsync(cancellationToken);
        while (!_security.Ready)
            await ReadAsync(cancellationToken);
        await SendAsync(new Packet(0x2001).WriteString(identity), cancellationToken);
    }

    public async Task SendAsync(Packet packet, CancellationToken cancellationToken)
    {
        _security.Send(packet);
        await FlushAsync(cancellationToken);
    }

    public async Task<Packet> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (_received.Count == 0)
            await ReadAsync(cancellationToken);
        return _received.Dequeue();
    }

    private async Task ReadAsync(CancellationToken cancellationToken)
    {
        int read = await stream.ReadAsync(_buffer, cancellationToken);
        if (read == 0)
            throw new EndOfStreamException("İstemci bağlantıyı kapattı.");
        _security.Recv(_buffer, 0, read);
        foreach (var packet in _security.TransferIncoming())
            _received.Enqueue(packet);
        await FlushAsync(cancellationToken);
    }

    private async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            foreach (var frame in _security.TransferOutgoing())
                await stream.WriteAsync(frame, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
