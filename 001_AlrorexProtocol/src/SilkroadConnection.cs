/*
 * Runs one connection over a stream. A background receive loop feeds raw bytes to the security
 * layer, raises an event for packets with opcode 0x5000 or 0x9000, and queues all other packets
 * into a channel for ReceiveAsync. SendAsync passes a packet to the same security layer and then
 * flushes its outgoing buffers. That flush is serialized by a semaphore and also runs after every
 * read in the loop. Start must be called once; DisposeAsync cancels the loop, disposes the stream
 * and waits for the loop to finish.
 */
using System.Threading.Channels;
using Alrorex.Protocol.Security;

namespace Alrorex.Protocol;

/// <summary>
/// Bir akış üzerinde güvenlik katmanını yöneterek paket gönderip alan bağlantı:
/// alma döngüsü gelen paketleri kanala yazar, gönderimler "gönderme kapısı" ile sıralanır.
/// </summary>
public sealed class SilkroadConnection : IAsyncDisposable
{
    /// <summary>
    /// The connection disposes this stream in DisposeAsync.
    /// </summary>
    private readonly Stream _stream;
    /// <summary>
    /// Both tick fields stay 0 until the first read or write, so the UTC properties return
    /// DateTime.MinValue until then.
    /// </summary>
    private long _lastReceiveTicks;
    private long _lastSendTicks;
    private Task? _receiveTask;
    /// <summary>
    /// Ensures that only one FlushAsync, from the receive loop or a sender, writes to the stream at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private long _bytesReceived;
    /// <summary>
    /// Set to 1 once by DisposeAsync; read by SendAsync and the receive loop.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// -1 means no packet yet; any ushort opcode fits as a non-negative int.
    /// </summary>
    private int _lastReceivedOpcode = -1;
    private int _lastSentOpcode = -1;

    private readonly SecurityProtocol _security = new();

    /// <summary>
    /// The receive loop is the only writer; SingleReader means consumers must not read Incoming or
    /// ReceiveAsync concurrently.
    /// </summary>
    private readonly Channel<Packet> _incoming = Channel.CreateUnbounded<Packet>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

    public SilkroadConnection(Stream stream, string description)
    {
        _stream = stream;
        Description = description;
    }

    public string Description { get; }
    public bool HandshakeCompleted { get; private set; }
    public Exception? Fault { get; private set; }
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>Son ham baytların bağlantıdan okunduğu zaman (UTC) — kopukluk tespiti için.</summary>
    public DateTime LastReceiveUtc => new(Interlocked.Read(ref _lastReceiveTicks), DateTimeKind.Utc);

    /// <summary>Son baytların bağlantıya yazıldığı zaman (UTC).</summary>
    public DateTime LastSendUtc => new(Interlocked.Read(ref _lastSendTicks), DateTimeKind.Utc);

    /// <summary>
    /// Reading this directly skips the exception translation that ReceiveAsync performs.
    /// </summary>
    public ChannelReader<Packet> Incoming => _incoming.Reader;

    /// <summary>Son alınan paketin opcode'u; henüz paket alınmadıysa null.</summary>
    public ushort? LastReceivedOpcode => Volatile.Read(ref _lastReceivedOpcode) is >= 0 and var opcode ? (ushort)opcode : null;

    /// <summary>Son gönderilen paketin opcode'u; henüz gönderim olmadıysa null.</summary>
    public ushort? LastSentOpcode => Volatile.Read(ref _lastSentOpcode) is >= 0 and var opcode ? (ushort)opcode : null;

    /// <summary>Alma döngüsünün nasıl sonlandığı.</summary>
    public ReceiveEnd ReceiveEnd => (ReceiveEnd)Volatile.Read(ref _receiveEnd);
    /// <summary>
    /// 0 means no end has been recorded yet; MarkEnd relies on that.
    /// </summary>
    private int _receiveEnd;

    /// <summary>Alma döngüsünün sonlandığı zaman (UTC); hâlâ çalışıyorsa null.</summary>
    public DateTime? ReceiveEndUtc => Interlocked.Read(ref _receiveEndTicks) is > 0 and var ticks
        ? new DateTime(ticks, DateTimeKind.Utc) : null;
    /// <summary>
    /// 0 while the loop runs, which makes ReceiveEndUtc null.
    /// </summary>
    private long _receiveEndTicks;

    /// <summary>Gönderim sırasında oluşan ilk hata.</summary>
    private Exception? _sendFault;

    /// <summary>
    /// Only the first send failure is kept; later ones are rethrown but not stored.
    /// </summary>
    public Exception? SendFault => Volatile.Read(ref _sendFault);

    private void MarkEnd(ReceiveEnd end)
    {
        // Yalnızca ilk sonlanma nedeni kaydedilir.
        if (Interlocked.CompareExchange(ref _receiveEnd, (int)end, 0) == 0)
            Interlocked.Exchange(ref _receiveEndTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>Handshake paketleri (0x5000/0x9000) kanala yazılmaz, bu olayla iletilir.</summary>
    public event Action<Packet>? HandshakePacketReceived;

    /// <summary>
    /// A second call throws.
    /// </summary>
    public void Start()
    {
        if (_receiveTask is not null)
            throw new InvalidOperationException("Bağlantı zaten başlatıldı.");
        _receiveTask = Task.Run(ReceiveLoopAsync);
    }

    public async Task SendAsync(Packet packet, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // The packet is locked before it reaches the security layer, so its payload is final.
        if (!packet.Locked)
            packet.Lock();

        _security.Send(packet);
        try
        {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Only the first send fault is stored.
            Interlocked.CompareExchange(ref _sendFault, ex, null);
            throw;
        }

        // The opcode is recorded only after a successful flush.
        Volatile.Write(ref _lastSentOpcode, packet.Opcode);
    }

    public async Task<Packet> ReceiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Packets queued before the channel completed are still returned; after that, the
            // completion error arrives as ChannelClosedException.
            return await _incoming.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException ex)
        {
            // A remote close is rebuilt from its own inner exception, so the new exception does
            // not wrap another ConnectionClosedException. If the inner exception and Fault are
            // both null, the remote-closed message is used.
            if ((ex.InnerException ?? Fault) is ConnectionClosedException closed)
                throw new ConnectionClosedException(Description, closed.InnerException);

            throw new ConnectionClosedException(Description, ex.InnerException ?? Fault);
        }
    }

    private async Task FlushAsync(CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before anything is written.
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The outgoing buffers are materialized before the awaited writes.
            var buffers = _security.TransferOutgoing().ToList();
            foreach (var bytes in buffers)
                await _stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);

            // Flushing and the send timestamp happen only when bytes were actually written.
            if (buffers.Count > 0)
            {
                await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                Interlocked.Exchange(ref _lastSendTicks, DateTime.UtcNow.Ticks);
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // One read may contain part of a packet or several packets; framing is done by the
        // security layer.
        byte[] buffer = new byte[8192];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                int read = await _stream.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
                // A read of zero bytes means the remote end closed the stream.
                if (read == 0)
                {
                    var closed = new ConnectionClosedException(Description, null);
                    Fault = closed;
                    MarkEnd(ReceiveEnd.RemoteClosed);
                    // Completing with the exception lets ReceiveAsync drain the queued packets
                    // before it reports the close.
                    _incoming.Writer.TryComplete(closed);
                    return;
                }

                Interlocked.Exchange(ref _lastReceiveTicks, DateTime.UtcNow.Ticks);
                Interlocked.Add(ref _bytesReceived, read);

                _security.Recv(buffer, 0, read);
                var packets = _security.TransferIncoming();
                if (packets is not null)
                {
                    foreach (var packet in packets)
                    {
                        // The handler runs synchronously on the receive loop, so a slow handler
                        // delays further reads.
                        if (packet.Opcode is 0x5000 or 0x9000)
                        {
                            HandshakePacketReceived?.Invoke(packet);
                        }
                        else
                        {
                            // Set by the first packet that is not a handshake packet.
                            HandshakeCompleted = true;
                            Volatile.Write(ref _lastReceivedOpcode, packet.Opcode);
                            _incoming.Writer.TryWrite(packet);
                        }
                    }
                }

                // Flushes after every chunk, so whatever the security layer queued while
                // processing the input goes out without waiting for a send.
                await FlushAsync(_cts.Token).ConfigureAwait(false);
            }

            // Reached only when cancellation is seen between reads.
            MarkEnd(ReceiveEnd.LocalClosed);
            _incoming.Writer.TryComplete();
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            MarkEnd(ReceiveEnd.LocalClosed);
            _incoming.Writer.TryComplete();
        }
        catch (Exception ex)
        {
            Fault = ex;
            // Errors that occur after cancellation or disposal, such as from the disposed stream,
            // are recorded as a local close rather than a fault.
            MarkEnd(_cts.IsCancellationRequested || Volatile.Read(ref _disposed) != 0
                ? ReceiveEnd.LocalClosed
                : ReceiveEnd.Faulted);
            _incoming.Writer.TryComplete(ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first makes the loop treat the coming stream error as a local close;
        // disposing the stream unblocks a pending read.
        _cts.Cancel();
        try
        {
            _stream.Dispose();
        }
        catch
        {
            // Kapanış sırasında akış hataları yok sayılır.
        }

        if (_receiveTask is not null)
        {
            try
            {
                // The loop is awaited so it cannot flush after the semaphore and token source are
                // disposed.
                await _receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // Alma döngüsünün hatası Fault üzerinden zaten kaydedildi.
            }
        }

        _cts.Dispose();
        _sendGate.Dispose();
    }
}
