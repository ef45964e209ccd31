using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// Herhangi bir akış (boru, TLS) üzerinde çerçeveli JSON mesajları: her çerçeve 4 baytlık küçük-uçlu
/// uzunluk ve ardından o kadar bayt UTF-8 JSON'dur. İki uç aynı sınıfı kullanır. Gönderimler kendi
/// aralarında sıralanır; bir gönderim, süren bir okumayla yan yana çalışabilir.
/// </summary>
public sealed class FramedJsonChannel : IAsyncDisposable
{
    /// <summary>Tek çerçevenin üst sınırı; daha büyük uzunluk bozuk çerçeve sayılır.</summary>
    public const int MaxFrameBytes = 64 * 1024 * 1024;

    /// <summary>Kanalın ve dosyaların ortak JSON seçenekleri: web varsayılanları (camelCase), enum adları metin.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Stream _stream;
    private readonly bool _ownsStream;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly SemaphoreSlim _receiveGate = new(1, 1);
    private int _disposed;

    public FramedJsonChannel(Stream stream, bool ownsStream = true)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _ownsStream = ownsStream;
    }

    public async Task SendAsync(IpcMessage message, CancellationToken ct = default)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        if (payload.Length > MaxFrameBytes)
            throw new InvalidDataException($"Mesaj çerçeve sınırını aşıyor ({payload.Length:N0} bayt).");
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Sıradaki mesaj; akış bir çerçeve sınırında düzgün biterse null. Bozuk uzunluk, yarım çerçeve ya da
    /// okunamayan içerik <see cref="InvalidDataException"/> veya <see cref="JsonException"/> atar.
    /// </summary>
    public async Task<IpcMessage?> ReceiveAsync(CancellationToken ct = default)
    {
        await _receiveGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var header = new byte[4];
            int got = await ReadFullyAsync(header, ct).ConfigureAwait(false);
            if (got == 0) return null;
            if (got < header.Length) throw new InvalidDataException("Çerçeve başlığı yarım kaldı.");
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length <= 0 || length > MaxFrameBytes)
                throw new InvalidDataException($"Geçersiz çerçeve uzunluğu: {length}.");
            var payload = new byte[length];
            if (await ReadFullyAsync(payload, ct).ConfigureAwait(false) < length)
                throw new InvalidDataException("Çerçeve içeriği yarım kaldı.");
            try
            {
                return JsonSerializer.Deserialize<IpcMessage>(payload, JsonOptions)
                       ?? throw new InvalidDataException("Çerçeve boş mesaj (null) taşıyor.");
            }
            catch (NotSupportedException e)
            {
                // A frame without a known "$type" cannot become a message.
                throw new InvalidDataException("Çerçevede mesaj türü yok: " + e.Message, e);
            }
        }
        finally
        {
            _receiveGate.Release();
        }
    }

    private async Task<int> ReadFullyAsync(byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await _stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_ownsStream) await _stream.DisposeAsync().ConfigureAwait(false);
    }
}
