using System.IO;
using System.Net.Sockets;
using Alrorex.Engine.Game;
using Alrorex.Protocol;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>
/// Oyun sunucusu bağlantısının kapanış kaydı: bağlantı boyunca notları, sunucu iletilerini ve canlı tutma
/// zamanını toplar; bağlantı kapanınca kapanışı sınıflandırır (<see cref="Classify"/>), <see cref="ConnectionCloseInfo"/>
/// üretir ve teşhis klasörü varsa son olayların dökümünü diske yazar. Yazılan her metin maskelenir.
/// </summary>
public sealed class ConnectionCloseRecorder
{
    private readonly SilkroadConnection _connection;
    private readonly string _endpoint;
    private readonly bool _viaProxy;
    private readonly string? _diagnosticDirectory;
    private readonly Func<string, string> _redact;
    private readonly object _gate = new();
    private DateTime? _lastKeepAliveUtc;
    private string? _serverMessage;

    public ConnectionCloseRecorder(SilkroadConnection connection, string endpoint, bool viaProxy,
        string? diagnosticDirectory, Func<string, string> redact, RecentEventRing? ring)
    {
        _connection = connection;
        _endpoint = endpoint;
        _viaProxy = viaProxy;
        _diagnosticDirectory = diagnosticDirectory;
        _redact = redact;
        // Without a ring of its own the recorder keeps the full default history for the dump.
        Ring = ring ?? new RecentEventRing();
    }

    /// <summary>Son olaylar; açık paket kaydı da buraya yazar.</summary>
    public RecentEventRing Ring { get; }

    /// <summary>Oturumun paket kaydı; açıkken notlar oraya da yazılır.</summary>
    public PacketJournal? Journal { get; set; }

    public void Note(string text)
    {
        var journal = Journal;
        // An open journal feeds the same ring, so the line is written once.
        if (journal != null) journal.Note(text);
        else Ring.Add($"{DateTime.Now:HH:mm:ss.fff} --- {_redact(text)}");
    }

    /// <summary>Sunucunun duyuru/GM iletisi; kapanıştan önceki son ileti kapanış kaydına girer.</summary>
    public void NoteServerNotice(DateTime utc, string kind, string text)
    {
        lock (_gate) _serverMessage = $"{utc.ToLocalTime():HH:mm:ss} sunucu {kind}: {text}";
        Note($"Sunucu {kind}: {text}");
    }

    public void NoteKeepAlive(DateTime utc)
    {
        lock (_gate) _lastKeepAliveUtc = utc;
    }

    /// <summary>İstisna zincirindeki ilk soket hatası; yoksa <c>null</c>.</summary>
    public static SocketError? FindSocketError(Exception? exception)
    {
        for (var e = exception; e != null; e = e.InnerException)
            if (e is SocketException socket) return socket.SocketErrorCode;
        return null;
    }

    public static string SocketText(SocketError error) => error switch
    {
        SocketError.ConnectionReset => "RST (ConnectionReset)",
        SocketError.ConnectionAborted => "bağlantı yerel olarak kesildi (ConnectionAborted)",
        SocketError.TimedOut => "zaman aşımı (TimedOut)",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable => $"ağa ulaşılamıyor ({error})",
        SocketError.Shutdown => "soket kapatıldı (Shutdown)",
        _ => error.ToString(),
    };

    /// <summary>
    /// Kapanışın türü ve başlatanı. Sıra: durdurma isteği, sunucunun çıkış bildirimi (0x300A), bizim hatamız,
    /// soket hatası, en son düzgün kapanış (FIN). Proxy üzerinden gelen FIN/RST proxy ile sunucu arasında
    /// ayırt edilemez.
    /// </summary>
    public static CloseClassification Classify(CloseFacts facts, ushort? lastReceivedOpcode)
    {
        var socket = FindSocketError(facts.Error);
        var socketText = socket is { } se ? SocketText(se) : null;
        var detail = facts.Error is null
            ? $"alma döngüsü: {facts.TransportEnd}"
            : $"alma döngüsü: {facts.TransportEnd}; {facts.Error.GetType().Name}: {facts.Error.Message}";
        if (facts.StopRequested)
        {
            var origin = facts.Stop?.Source.Origin ?? string.Empty;
            var initiator = origin.StartsWith("Manager", StringComparison.OrdinalIgnoreCase) ? ConnectionCloseInitiator.Manager
                : origin.StartsWith("Agent", StringComparison.OrdinalIgnoreCase) ? ConnectionCloseInitiator.Agent
                : ConnectionCloseInitiator.Worker;
            return new(ConnectionCloseKind.LocalLogout, initiator, socketText,
                "Durdurma isteğiyle kapatıldı" + (facts.Stop is { } stop ? " (" + stop.Reason + ")" : string.Empty), detail);
        }
        if (lastReceivedOpcode == 0x300A)
            return new(ConnectionCloseKind.ServerLogout, ConnectionCloseInitiator.Server, socketText,
                "Sunucu oturumu kapattı (0x300A)" + (facts.InGame ? string.Empty : "; oyuna girilmeden"), detail);
        if (facts.Error is not null and not ConnectionClosedException && socket is null)
            return new(ConnectionCloseKind.LocalError, ConnectionCloseInitiator.Worker, null,
                "Worker bağlantıyı hatayla kapattı: " + facts.Error.Message, detail);
        if (socket is not null || facts.TransportEnd == ReceiveEnd.Faulted || facts.KeepAliveFailed)
            return new(facts.ViaProxy ? ConnectionCloseKind.ProxyClosed : ConnectionCloseKind.RemoteReset, ConnectionCloseInitiator.Network, socketText,
                "Bağlantı koptu" + (socketText is null ? string.Empty : ": " + socketText)
                + (facts.KeepAliveFailed ? "; canlı tutma gönderilemedi" : string.Empty), detail);
        return facts.ViaProxy
            ? new(ConnectionCloseKind.ProxyClosed, ConnectionCloseInitiator.Network, null,
                "Proxy tüneli kapandı (FIN; proxy mi sunucu mu kapattı ayırt edilemez)", detail)
            : new(ConnectionCloseKind.RemoteClosed, ConnectionCloseInitiator.Server, null,
                "Sunucu bağlantıyı kapattı (FIN, 0x300A olmadan)", detail);
    }

    /// <summary>Kapanışı sınıflandırır, teşhis dökümünü yazar ve kaydı döner.</summary>
    public ConnectionCloseInfo Close(CloseFacts facts, DateTime? inGameSinceUtc)
    {
        var c = _connection;
        var classification = Classify(facts, c.LastReceivedOpcode);
        DateTime? lastKeepAlive;
        string? serverMessage;
        lock (_gate) { lastKeepAlive = _lastKeepAliveUtc; serverMessage = _serverMessage; }
        var info = new ConnectionCloseInfo
        {
            Utc = DateTime.UtcNow,
            Kind = classification.Kind,
            Initiator = classification.Initiator,
            Summary = classification.Summary,
            LastReceiveUtc = c.LastReceiveUtc.Ticks == 0 ? null : c.LastReceiveUtc,
            LastSendUtc = c.LastSendUtc.Ticks == 0 ? null : c.LastSendUtc,
            LastKeepAliveUtc = lastKeepAlive,
            LastReceivedOpcode = c.LastReceivedOpcode,
            LastSentOpcode = c.LastSentOpcode,
            BytesReceived = c.BytesReceived,
            SocketError = classification.SocketError,
            ServerMessage = serverMessage,
            StopCommandId = facts.StopRequested ? facts.Stop?.Source.CommandId : null,
            StopOrigin = facts.StopRequested ? facts.Stop?.Source.Origin : null,
            StopReason = facts.StopRequested ? facts.Stop?.Reason : null,
            InGameSinceUtc = inGameSinceUtc,
            Endpoint = _endpoint + (_viaProxy ? " (proxy üzerinden)" : string.Empty),
            Detail = classification.Detail,
        };
        Note("Bağlantı kapandı: " + string.Join("; ", info.DescribeLines()));
        return info with { DiagnosticPath = WriteDump(info) };
    }

    private string? WriteDump(ConnectionCloseInfo info)
    {
        if (_diagnosticDirectory is null) return null;
        try
        {
            Directory.CreateDirectory(_diagnosticDirectory);
            var name = string.Concat(_endpoint.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
            var path = Path.Combine(_diagnosticDirectory, $"kapanis-{info.Utc.ToLocalTime():yyyyMMdd-HHmmss}-{name}.txt");
            var lines = info.DescribeLines().Select(_redact)
                .Append(string.Empty).Append($"Son olaylar ({Ring.Count} satır, düşen {Ring.Dropped}):")
                .Concat(Ring.Snapshot().Select(_redact));
            File.WriteAllLines(path, lines);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ring.Add($"{DateTime.Now:HH:mm:ss.fff} --- Kapanış dökümü yazılamadı: {ex.Message}");
            return null;
        }
    }
}
