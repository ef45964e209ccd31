using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alrorex.GameData;
using Alrorex.Shared;
using TallaRa.Data;

namespace TallaRa.Services;

/// <summary>Test edilecek proxy ucu. Parola yalnız testte kullanılır; <see cref="ToString"/> göstermez.</summary>
public sealed record ProxyEndpoint(ProxyProtocol Protocol, string Host, int Port, string? Username, string? Password)
{
    /// <summary>
    /// Credentials count as present when only a user name is set; a null password is then sent as
    /// empty.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrEmpty(Username);

    /// <summary>
    /// The password is never part of this text, and the user name appears only in masked form.
    /// </summary>
    public override string ToString() =>
        ProxyCapabilities.Display(Protocol) + " " + ProxyLibraryEntry.FormatAddress(Host, Port) +
        (HasCredentials ? " (kullanıcı " + ProxySettings.Mask(Username!) + ")" : string.Empty);
}

/// <summary>Proxy testinin bir aşaması: durumu, süresi ve ayrıntısı.</summary>
public sealed record ProxyTestStep(ProxyTestStage Stage, ProxyTestStepStatus Status, long ElapsedMs, string Detail)
{
    public string StageText => ProxyTester.StageText(Stage);
}

/// <summary>
/// Bir proxy'yi gerçekten dener: proxy'ye TCP bağlantısı, (SOCKS5'te) yöntem seçimi ve
/// kullanıcı/parola doğrulaması, gateway'e tünel (CONNECT) ve gateway'in ilk el sıkışma paketi
/// (0x5000). Gateway'e hiç veri yazılmaz; hesap bilgisi gönderilmez. Proxy'nin kendisi çalıştığı
/// hâlde tünel ya da el sıkışma başarısızsa sıradaki gateway adresi denenir.
/// </summary>
public sealed class ProxyTester
{
    private const ushort HandshakeOpcode = 0x5000;

    private readonly ProxyTestOptions _options;

    public ProxyTester(ProxyTestOptions? options) => _options = options ?? new ProxyTestOptions();

    public async Task<ProxyTestResult> TestAsync(ProxyEndpoint endpoint, GatewayTarget gateway, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var overall = Stopwatch.StartNew();
        var run = new Run();
        // Blank entries are dropped, the rest trimmed and de-duplicated case-insensitively, then
        // capped at MaxGatewayCandidates. At least one is kept even when that option is zero or
        // negative.
        var hosts = gateway.Hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(Math.Max(1, _options.MaxGatewayCandidates)).ToList();
        if (hosts.Count == 0 || gateway.Port is < 1 or > 65535)
        {
            return GameDataFailure(endpoint, "oyun verisinde gateway adresi ya da portu yok.");
        }

        // Invalid settings are reported against the ProxyTcp stage, because Fail records whatever
        // stage is current.
        if (Invalid(endpoint) is { } problem)
        {
            run.Begin(ProxyTestStage.ProxyTcp);
            run.Fail(ProxyTestErrorKind.InvalidSettings, problem);
            return Result(endpoint, gateway, run, started, overall, string.Empty, []);
        }

        IPAddress[] addresses;
        run.Begin(ProxyTestStage.ProxyTcp);
        try
        {
            addresses = await ResolveAsync(endpoint.Host, ct);
        }
        catch (Exception ex)
        {
            // Cancelled is reported only when the caller's token fired. A bare
            // OperationCanceledException otherwise comes from the DnsTimeout limit in
            // ResolveAsync.
            run.Fail(ct.IsCancellationRequested ? ProxyTestErrorKind.Cancelled : ProxyTestErrorKind.DnsFailure,
                ex is OperationCanceledException
                    ? $"proxy adresi '{endpoint.Host}' {Seconds(_options.DnsTimeout)} sn içinde çözülemedi."
                    : $"proxy adresi '{endpoint.Host}' çözülemedi: {ex.Message}");
            return Result(endpoint, gateway, run, started, overall, string.Empty, []);
        }

        var tried = new List<string>();
        var target = string.Empty;
        foreach (var host in hosts)
        {
            target = ProxyLibraryEntry.FormatAddress(host, gateway.Port);
            tried.Add(target);
            // Each gateway address gets a fresh Run, so only the last attempt's steps reach the
            // result. The DNS step begun above is dropped as well.
            run = new Run();
            await AttemptAsync(run, endpoint, addresses, host, gateway.Port, ct);
            // Proxy'nin kendisi çalışıyorsa (bağlantı ve doğrulama geçti) başka gateway adresi denenir.
            if (run.Kind == ProxyTestErrorKind.None || run.Kind == ProxyTestErrorKind.Cancelled
                || run.FailedStage is not (ProxyTestStage.Tunnel or ProxyTestStage.GatewayHandshake))
            {
                break;
            }
        }

        // target is the last address tried, and tried lists every address attempted, in order.
        return Result(endpoint, gateway, run, started, overall, target, tried);
    }

    private async Task AttemptAsync(Run run, ProxyEndpoint endpoint, IPAddress[] addresses, string host, int port, CancellationToken ct)
    {
        var connection = Stopwatch.StartNew();
        try
        {
            // ConnectTimeout bounds the TCP connect and the whole proxy negotiation together, not
            // each step. The gateway wait gets its own GatewayTimeout after this block.
            using (var connectLimit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectLimit.CancelAfter(_options.ConnectTimeout);
                run.Begin(ProxyTestStage.ProxyTcp);
                var socket = await ConnectAsync(addresses, endpoint.Port, connectLimit.Token);
                // The stream owns the socket, so disposing it in finally closes the connection.
                run.Stream = new NetworkStream(socket, ownsSocket: true);
                run.Pass($"{ProxyLibraryEntry.FormatAddress(endpoint.Host, endpoint.Port)} ({socket.RemoteEndPoint}) bağlantısı kuruldu.");
                var target = ProxyLibraryEntry.FormatAddress(host, port);
                switch (endpoint.Protocol)
                {
                    case ProxyProtocol.Socks5:
                        await Socks5Async(run, endpoint, host, port, connectLimit.Token);
                        break;
                    case ProxyProtocol.Socks4:
                        await Socks4Async(run, endpoint, host, port, connectLimit.Token);
                        break;
                    default:
                        await HttpConnectAsync(run, endpoint, target, connectLimit.Token);
                        break;
                }

                run.Pass($"{target} adresine tünel açıldı.");
                run.ConnectionMs = connection.ElapsedMilliseconds;
            }

            using var gatewayLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            gatewayLimit.CancelAfter(_options.GatewayTimeout);
            run.Begin(ProxyTestStage.GatewayHandshake);
            // Header layout: 2-byte little-endian size, 2-byte opcode, then 2 bytes that are not
            // inspected. For example, bytes 25 00 00 50 give size 37 and opcode 0x5000.
            var header = new byte[6];
            await run.Stream.ReadExactlyAsync(header, gatewayLimit.Token);
            // The top bit of the first word is masked off, so size ranges from 0 to 32767.
            var size = BinaryPrimitives.ReadUInt16LittleEndian(header) & 0x7FFF;
            var opcode = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            if (opcode != HandshakeOpcode)
            {
                throw new StepFailure(ProxyTestErrorKind.GatewayProtocol,
                    $"gateway'in ilk paketi el sıkışma (0x5000) değil: 0x{opcode:X4}.");
            }

            // The payload is only read to confirm the gateway sent the whole packet; its content
            // is discarded.
            await run.Stream.ReadExactlyAsync(new byte[size], gatewayLimit.Token);
            run.PayloadBytes = size;
            run.Pass($"gateway el sıkışma paketini gönderdi (0x5000, {size} bayt).");
        }
        catch (Exception ex)
        {
            // A failure in the gateway stage keeps the connection time already set on success, so
            // a slow gateway does not inflate it.
            if (run.Stage != ProxyTestStage.GatewayHandshake)
            {
                run.ConnectionMs = connection.ElapsedMilliseconds;
            }

            // StepFailure is matched first. A canceled operation is split between the caller's
            // token (Cancelled) and the local limits (Timeout). EndOfStreamException is an
            // IOException, so both map to ConnectionClosed.
            var (kind, detail) = ex switch
            {
                StepFailure f => (f.Kind, f.Message),
                OperationCanceledException when ct.IsCancellationRequested => (ProxyTestErrorKind.Cancelled, "test iptal edildi."),
                OperationCanceledException => (ProxyTestErrorKind.Timeout,
                    $"{Seconds(run.Stage == ProxyTestStage.GatewayHandshake ? _options.GatewayTimeout : _options.ConnectTimeout)} sn içinde yanıt gelmedi."),
                SocketException { SocketErrorCode: SocketError.ConnectionRefused } => (ProxyTestErrorKind.ConnectionRefused, "proxy bağlantıyı reddetti (port kapalı)."),
                SocketException { SocketErrorCode: SocketError.TimedOut } s => (ProxyTestErrorKind.Timeout, s.Message),
                SocketException s => (ProxyTestErrorKind.Unreachable, s.Message),
                EndOfStreamException or IOException => (ProxyTestErrorKind.ConnectionClosed, "karşı taraf bağlantıyı kapattı."),
                _ => (ProxyTestErrorKind.ManagerSide, ex.Message),
            };
            run.Fail(kind, detail);
        }
        finally
        {
            // Nothing is ever written to the gateway; the connection is closed even after a
            // successful handshake.
            run.Stream?.Dispose();
        }
    }

    /// <summary>RFC 1928 yöntem seçimi, RFC 1929 kullanıcı/parola ve CONNECT.</summary>
    private static async Task Socks5Async(Run run, ProxyEndpoint endpoint, string host, int port, CancellationToken ct)
    {
        var stream = run.Stream!;
        run.Begin(ProxyTestStage.Authentication);
        // Version 5, then a method count and methods: 0 (none) always, plus 2 (user/password) only
        // when credentials exist.
        await stream.WriteAsync(endpoint.HasCredentials ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, ct);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, ct);
        if (choice[0] != 5)
        {
            throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, $"proxy SOCKS5 yanıtı vermedi (sürüm baytı {choice[0]}).");
        }

        switch (choice[1])
        {
            case 0:
                run.NotRequired("proxy kimlik doğrulama istemedi.");
                break;
            // Method 2 is accepted only if it was offered. A proxy choosing it without credentials
            // falls to the default case as a protocol mismatch.
            case 2 when endpoint.HasCredentials:
                var user = Encoding.UTF8.GetBytes(endpoint.Username!);
                var password = Encoding.UTF8.GetBytes(endpoint.Password ?? string.Empty);
                // RFC 1929 sub-negotiation version 1. Both lengths fit one byte because Invalid
                // rejects anything over 255 bytes. For example, "ab"/"cd" gives 01 02 61 62 02 63
                // 64.
                await stream.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)password.Length, .. password], ct);
                var status = new byte[2];
                await stream.ReadExactlyAsync(status, ct);
                // Only the status byte is checked; the version byte of the reply is not.
                if (status[1] != 0)
                {
                    throw new StepFailure(ProxyTestErrorKind.AuthenticationFailed, $"proxy kullanıcı adını ya da parolayı kabul etmedi (durum {status[1]}).");
                }

                run.Pass("kullanıcı/parola kabul edildi.");
                break;
            // 0xFF means the proxy accepted none of the offered methods.
            case 0xFF when !endpoint.HasCredentials:
                throw new StepFailure(ProxyTestErrorKind.AuthenticationRequired, "proxy kullanıcı adı ve parola istiyor.");
            case 0xFF:
                throw new StepFailure(ProxyTestErrorKind.AuthenticationFailed, "proxy kullanıcı/parola yöntemini kabul etmedi.");
            default:
                throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, $"proxy teklif edilmeyen bir yöntem seçti ({choice[1]}).");
        }

        run.Begin(ProxyTestStage.Tunnel);
        // Address type 1 is IPv4 and 4 is IPv6. Any other host goes as type 3: a name with a
        // one-byte ASCII length prefix.
        byte[] address = IPAddress.TryParse(host, out var ip)
            ? [ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4, .. ip.GetAddressBytes()]
            : [3, (byte)Encoding.ASCII.GetByteCount(host), .. Encoding.ASCII.GetBytes(host)];
        // The port is big-endian; 443 is sent as 01 BB.
        await stream.WriteAsync((byte[])[5, 1, 0, .. address, (byte)(port >> 8), (byte)port], ct);
        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply, ct);
        if (reply[0] != 5)
        {
            throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, $"CONNECT yanıtı SOCKS5 değil (sürüm baytı {reply[0]}).");
        }

        if (reply[1] != 0)
        {
            throw new StepFailure(ProxyTestErrorKind.TunnelRejected, "proxy gateway'e bağlanamadı: " + Socks5ReplyText(reply[1]));
        }

        // Bağlanılan adres (BND.ADDR, BND.PORT) okunup atılır; ardından gelen baytlar gateway'indir.
        var length = reply[3] switch
        {
            1 => 4,
            4 => 16,
            3 => (await ReadByteAsync(stream, ct)),
            _ => throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, $"CONNECT yanıtında bilinmeyen adres türü {reply[3]}."),
        };
        // The bound address and the 2 port bytes must be consumed here, or the gateway header read
        // would start inside them.
        await stream.ReadExactlyAsync(new byte[length + 2], ct);
    }

    /// <summary>SOCKS4; adı çözülmemiş hedefte SOCKS4a biçimi. Kimlik doğrulaması yoktur, kullanıcı adı kimlik olarak gider.</summary>
    private static async Task Socks4Async(Run run, ProxyEndpoint endpoint, string host, int port, CancellationToken ct)
    {
        var stream = run.Stream!;
        run.Begin(ProxyTestStage.Authentication);
        run.NotRequired("SOCKS4'te kimlik doğrulama yoktur.");
        run.Begin(ProxyTestStage.Tunnel);
        var v4 = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
        byte[] request =
        [
            4, 1, (byte)(port >> 8), (byte)port, .. v4 ? ip!.GetAddressBytes() : [0, 0, 0, 1],
            .. Encoding.ASCII.GetBytes(endpoint.Username ?? string.Empty), 0,
            .. v4 ? Array.Empty<byte>() : [.. Encoding.ASCII.GetBytes(host), 0],
        ];
        await stream.WriteAsync(request, ct);
        // The reply is 8 bytes: a null version byte, then 0x5A for granted. The remaining port and
        // address bytes are ignored.
        var reply = new byte[8];
        await stream.ReadExactlyAsync(reply, ct);
        if (reply[0] != 0)
        {
            throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, $"proxy SOCKS4 yanıtı vermedi (ilk bayt {reply[0]}).");
        }

        if (reply[1] != 0x5A)
        {
            throw new StepFailure(ProxyTestErrorKind.TunnelRejected, $"proxy isteği reddetti (kod 0x{reply[1]:X2}).");
        }
    }

    /// <summary>HTTP CONNECT; kullanıcı varsa Basic doğrulaması istekle birlikte gider.</summary>
    private static async Task HttpConnectAsync(Run run, ProxyEndpoint endpoint, string target, CancellationToken ct)
    {
        var stream = run.Stream!;
        run.Begin(ProxyTestStage.Tunnel);
        var request = $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n" + (endpoint.HasCredentials
            ? "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(endpoint.Username + ":" + endpoint.Password)) + "\r\n"
            : string.Empty) + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request), ct);
        // Başlık bayt bayt okunur; boş satırdan sonrası gateway'e aittir.
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (head.Length > 8192)
            {
                throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, "proxy yanıtının başlığı bitmedi.");
            }

            head.Append((char)await ReadByteAsync(stream, ct));
        }

        // The status code is the second space-separated field; "HTTP/1.1 200 Connection
        // established" gives 200.
        var status = head.ToString().Split("\r\n")[0];
        var parts = status.Split(' ');
        if (!status.StartsWith("HTTP/", StringComparison.Ordinal) || parts.Length < 2 || !int.TryParse(parts[1], out var code))
        {
            throw new StepFailure(ProxyTestErrorKind.ProtocolMismatch, "proxy HTTP yanıtı vermedi: " + status);
        }

        // One response decides both authentication and tunnel. At keeps the clock running, so both
        // steps record time since the Tunnel stage began.
        run.At(ProxyTestStage.Authentication);
        if (code == 407)
        {
            throw endpoint.HasCredentials
                ? new StepFailure(ProxyTestErrorKind.AuthenticationFailed, "proxy kullanıcı adını ya da parolayı kabul etmedi (407).")
                : new StepFailure(ProxyTestErrorKind.AuthenticationRequired, "proxy kullanıcı adı ve parola istiyor (407).");
        }

        if (endpoint.HasCredentials)
        {
            run.Pass("Basic doğrulaması CONNECT isteğiyle gönderildi ve reddedilmedi.");
        }
        else
        {
            run.NotRequired("proxy kimlik doğrulama istemedi.");
        }

        run.At(ProxyTestStage.Tunnel);
        // Any non-2xx code other than 407 counts as a tunnel rejection.
        if (code is < 200 or > 299)
        {
            throw new StepFailure(ProxyTestErrorKind.TunnelRejected, "proxy CONNECT isteğini reddetti: " + status);
        }
    }

    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        await stream.ReadExactlyAsync(one, ct);
        return one[0];
    }

    /// <summary>
    /// Resolved addresses are tried in order, and only a SocketException moves on to the next.
    /// addresses is non-empty because ResolveAsync throws on an empty result.
    /// </summary>
    private static async Task<Socket> ConnectAsync(IPAddress[] addresses, int port, CancellationToken ct)
    {
        SocketException? last = null;
        foreach (var address in addresses)
        {
            // NoDelay sends the small negotiation writes without Nagle buffering.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(address, port, ct);
                return socket;
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                last = ex;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        throw last!;
    }

    private async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        // An IP literal skips DNS and its timeout.
        if (IPAddress.TryParse(host, out var literal))
        {
            return [literal];
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_options.DnsTimeout);
        var resolve = _options.Resolve ?? ((name, token) => Dns.GetHostAddressesAsync(name, token));
        var addresses = await resolve(host, limit.Token);
        // An empty lookup is turned into HostNotFound, which TestAsync reports as DnsFailure.
        return addresses.Length > 0 ? addresses : throw new SocketException((int)SocketError.HostNotFound);
    }

    private static string? Invalid(ProxyEndpoint endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint.Host))
        {
            return "proxy adresi boş.";
        }

        if (endpoint.Port is < 1 or > 65535)
        {
            return "proxy portu 1–65535 arasında olmalı.";
        }

        if (!Enum.IsDefined(endpoint.Protocol))
        {
            return "proxy türü tanınmadı.";
        }

        // The 255-byte limit applies only to SOCKS5, whose RFC 1929 length fields are one byte
        // each.
        return endpoint.Protocol == ProxyProtocol.Socks5 && endpoint.HasCredentials
            && (Encoding.UTF8.GetByteCount(endpoint.Username!) > 255 || Encoding.UTF8.GetByteCount(endpoint.Password ?? string.Empty) > 255)
            ? "SOCKS5 kullanıcı adı ve parolası 255 baytı aşamaz."
            : null;
    }

    private static string Socks5ReplyText(byte code) => code switch
    {
        1 => "genel hata (1).",
        2 => "proxy kuralları bağlantıya izin vermiyor (2).",
        3 => "ağa ulaşılamıyor (3).",
        4 => "gateway'e ulaşılamıyor (4).",
        5 => "gateway bağlantıyı reddetti (5).",
        6 => "zaman aşımı (6).",
        7 => "komut desteklenmiyor (7).",
        8 => "adres türü desteklenmiyor (8).",
        _ => $"bilinmeyen yanıt ({code}).",
    };

    /// <summary>
    /// Invariant culture with one optional decimal: 7.5 s gives "7.5" and 10 s gives "10".
    /// </summary>
    private static string Seconds(TimeSpan span) => span.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture);

    private static ProxyTestResult Result(ProxyEndpoint endpoint, GatewayTarget gateway, Run run, DateTime started,
        Stopwatch overall, string target, IReadOnlyList<string> tried)
    {
        var message = run.Kind switch
        {
            ProxyTestErrorKind.None => $"Proxy çalışıyor: {target} gateway'i proxy üzerinden el sıkışma paketini gönderdi (bağlantı {run.ConnectionMs} ms).",
            ProxyTestErrorKind.Cancelled => "Test iptal edildi.",
            _ => $"{StageText(run.FailedStage ?? ProxyTestStage.ProxyTcp)} başarısız ({ErrorKindText(run.Kind)}): {run.Detail}",
        };
        return new ProxyTestResult
        {
            Success = run.Kind == ProxyTestErrorKind.None,
            ErrorKind = run.Kind,
            FailedStage = run.FailedStage,
            Message = message,
            Steps = run.Steps,
            ConnectionMs = run.ConnectionMs,
            OverallMs = overall.ElapsedMilliseconds,
            Target = target,
            GatewaySource = gateway.Source,
            TriedTargets = tried,
            HandshakePayloadBytes = run.PayloadBytes,
            StartedUtc = started,
            ProxyDisplay = endpoint.ToString(),
        };
    }

    /// <summary>Bağlantı kurulmadan iptal edilen testin sonucu.</summary>
    public static ProxyTestResult CancelledResult(ProxyEndpoint endpoint) =>
        NotRun(endpoint, ProxyTestErrorKind.Cancelled, "Test iptal edildi.");

    /// <summary>Gateway adresi oyun verisinden okunamadığı için yapılmayan testin sonucu.</summary>
    public static ProxyTestResult GameDataFailure(ProxyEndpoint endpoint, string problem) =>
        NotRun(endpoint, ProxyTestErrorKind.GameData, "Test yapılmadı — gateway adresi alınamadı: " + problem);

    /// <summary>
    /// A test that never ran keeps every step NotRun, with zero timings.
    /// </summary>
    private static ProxyTestResult NotRun(ProxyEndpoint endpoint, ProxyTestErrorKind kind, string message) => new()
    {
        Success = false,
        ErrorKind = kind,
        Message = message,
        Steps = new Run().Steps,
        Target = string.Empty,
        StartedUtc = DateTime.UtcNow,
        ProxyDisplay = endpoint.ToString(),
    };

    public static string StageText(ProxyTestStage stage) => stage switch
    {
        ProxyTestStage.ProxyTcp => "Proxy TCP bağlantısı",
        ProxyTestStage.Authentication => "Kimlik doğrulama",
        ProxyTestStage.Tunnel => "Gateway tüneli (CONNECT)",
        _ => "Gateway el sıkışması",
    };

    public static string ErrorKindText(ProxyTestErrorKind kind) => kind switch
    {
        ProxyTestErrorKind.None => "yok",
        ProxyTestErrorKind.InvalidSettings => "geçersiz proxy ayarı",
        ProxyTestErrorKind.GameData => "oyun verisi (gateway adresi)",
        ProxyTestErrorKind.DnsFailure => "proxy adresi çözülemedi (DNS)",
        ProxyTestErrorKind.ConnectionRefused => "bağlantı reddedildi",
        ProxyTestErrorKind.Unreachable => "proxy'ye ulaşılamadı",
        ProxyTestErrorKind.Timeout => "zaman aşımı",
        ProxyTestErrorKind.ProtocolMismatch => "protokol uyuşmazlığı",
        ProxyTestErrorKind.AuthenticationRequired => "kimlik doğrulama gerekli",
        ProxyTestErrorKind.AuthenticationFailed => "kimlik doğrulama başarısız",
        ProxyTestErrorKind.TunnelRejected => "tünel reddedildi",
        ProxyTestErrorKind.ConnectionClosed => "bağlantı kapandı",
        ProxyTestErrorKind.GatewayProtocol => "gateway yanıtı beklenmedik",
        ProxyTestErrorKind.Cancelled => "iptal edildi",
        _ => "Manager tarafında hata",
    };

    /// <summary>Bir denemenin adımları; <see cref="Begin"/> ile başlayan aşama Pass, NotRequired ya da Fail ile biter.</summary>
    private sealed class Run
    {
        private readonly Stopwatch _clock = new();

        /// <summary>
        /// Set indexes this array by (int)stage, so ProxyTestStage values must stay zero-based,
        /// contiguous and in order.
        /// </summary>
        public ProxyTestStep[] Steps { get; } = Enum.GetValues<ProxyTestStage>()
            .Select(s => new ProxyTestStep(s, ProxyTestStepStatus.NotRun, 0, string.Empty)).ToArray();

        public ProxyTestStage Stage { get; private set; }
        public ProxyTestErrorKind Kind { get; private set; }
        public ProxyTestStage? FailedStage { get; private set; }
        public string Detail { get; private set; } = string.Empty;
        public long ConnectionMs { get; set; }
        public int PayloadBytes { get; set; }
        public Stream? Stream { get; set; }

        public void Begin(ProxyTestStage stage)
        {
            Stage = stage;
            _clock.Restart();
        }

        /// <summary>Saati yeniden başlatmadan aşamayı değiştirir (tek istekte biten aşamalar için).</summary>
        public void At(ProxyTestStage stage) => Stage = stage;

        public void Pass(string detail) => Set(ProxyTestStepStatus.Passed, detail);

        public void NotRequired(string detail) => Set(ProxyTestStepStatus.NotRequired, detail);

        /// <summary>
        /// FailedStage takes the current Stage, so Begin or At must set the right stage before
        /// Fail.
        /// </summary>
        public void Fail(ProxyTestErrorKind kind, string detail)
        {
            Kind = kind;
            FailedStage = Stage;
            Detail = detail;
            Set(ProxyTestStepStatus.Failed, detail);
        }

        private void Set(ProxyTestStepStatus status, string detail) =>
            Steps[(int)Stage] = new ProxyTestStep(Stage, status, _clock.ElapsedMilliseconds, detail);
    }

    private sealed class StepFailure(ProxyTestErrorKind kind, string message) : Exception(message)
    {
        public ProxyTestErrorKind Kind { get; } = kind;
    }

    /// <summary>
    /// Hesabın gateway adreslerini ve portunu oyun klasöründeki Media.pk2'den okur. Oturumun
    /// kendisi gibi: aralık dışı bölüm sırası ilk bölüme düşer.
    /// </summary>
    public static GatewayTarget ReadGateway(string silkroadDirectory, int divisionIndex)
    {
        var info = GameClientInfoReader.Read(silkroadDirectory, "169841");
        // An out-of-range division index falls back to the first division; an empty division list
        // throws.
        var division = info.Divisions.ElementAtOrDefault(divisionIndex) ?? info.Divisions.FirstOrDefault()
            ?? throw new InvalidDataException("Media.pk2'de gateway bölümü yok (DIVISIONINFO.TXT boş).");
        return new GatewayTarget(division.Hosts, info.GatePort,
            $"{Path.Combine(silkroadDirectory, "Media.pk2")} — bölüm {division.Name}, port {info.GatePort}");
    }
}
