using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Remote;
using TallaRa.Data;

namespace TallaRa.Services;

/// <summary>
/// Uzak Agent'ların bağlandığı TLS dinleyicisi (tüm arabirimler). Bir bağlantı ya eşleştirme (Manager'ın
/// gösterdiği tek kullanımlık kodla) ya da eşleştirilmiş Agent'ın kimlik doğrulamasıdır (sınama/yanıt);
/// doğrulanan kanal <see cref="ManagerHub"/>'a geçer ve yerel boruyla aynı komut protokolü işler.
/// </summary>
public sealed class RemoteAgentListener : IAsyncDisposable
{
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);

    private readonly ManagerHub _hub;
    private readonly ManagerDatabase _db;
    private readonly X509Certificate2 _certificate;
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private ActivePairingCode? _code;

    public RemoteAgentListener(ManagerHub hub, ManagerDatabase db, X509Certificate2 certificate)
    {
        _hub = hub;
        _db = db;
        _certificate = certificate;
        Fingerprint = RemoteSecurity.Fingerprint(certificate);
        // Agent eşleştirmeleri bu kimlikle tutar; yeniden eşleştirme aynı kaydın yerine geçer.
        ManagerId = db.GetSetting("remote_manager_id") ?? Guid.NewGuid().ToString("N");
        db.SetSetting("remote_manager_id", ManagerId);
    }

    public string Fingerprint { get; }
    public string ManagerId { get; }
    public bool Listening { get { lock (_gate) return _listener is not null; } }
    public int Port { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Bir Agent eşleşti (makine adı); arayüz dışı bir iş parçacığından gelebilir.</summary>
    public event Action<string>? PairingCompleted;

    public static IEnumerable<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Distinct();

    public ActivePairingCode CreatePairingCode(TimeSpan lifetime)
    {
        var code = new ActivePairingCode(RemoteSecurity.NewPairingCode(), DateTime.UtcNow + lifetime);
        // A new code replaces the previous one, which stops being accepted at once.
        Volatile.Write(ref _code, code);
        return code;
    }

    public void Start(int port)
    {
        lock (_gate)
        {
            // Start with the same port while listening does nothing. Otherwise the current
            // listener and its connections are stopped first.
            if (_listener is not null && port == Port) return;
            StopCore();
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listener = listener;
                // Port holds the bound port, which differs from the argument when 0 lets the
                // system choose.
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                LastError = null;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, token));
            }
            catch (SocketException ex)
            {
                // A bind failure is not thrown; the listener stays stopped and the reason is kept
                // in LastError.
                LastError = $"TCP {port} dinlenemedi: {ex.Message}";
            }
        }
    }

    /// <summary>Dinlemeyi ve uzak Agent bağlantılarını kapatır.</summary>
    public void Stop()
    {
        lock (_gate) StopCore();
    }

    private void StopCore()
    {
        // Cancelling ends the accept loop, pending handshakes and attached remote channels that
        // use this token.
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cts = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        var clients = new List<Task>();
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            // Finished client tasks are pruned so the list does not grow with every connection.
            clients.RemoveAll(t => t.IsCompleted);
            clients.Add(Task.Run(() => HandleClientAsync(client, cancellationToken)));
        }
        try { await Task.WhenAll(clients).ConfigureAwait(false); } catch { }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        var channel = new FramedJsonChannel(ssl, ownsStream: true);
        try
        {
            ComputerRecord? computer;
            // The 15-second limit covers TLS, the first message and the whole pair or auth
            // exchange. The attached session afterwards runs only under the listener token.
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                handshake.CancelAfter(HandshakeTimeout);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    EnabledSslProtocols = RemoteSecurity.Protocols,
                    ClientCertificateRequired = false,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, handshake.Token).ConfigureAwait(false);
                switch (await channel.ReceiveAsync(handshake.Token).ConfigureAwait(false))
                {
                    case PairRequestMessage pair:
                        await PairAsync(channel, pair, remote, handshake.Token).ConfigureAwait(false);
                        // A pairing connection ends after its result; the Agent must reconnect and
                        // authenticate.
                        return;
                    case AuthHelloMessage hello:
                        computer = await AuthenticateAsync(channel, hello, remote, handshake.Token).ConfigureAwait(false);
                        break;
                    default:
                        return;
                }
            }
            if (computer is not null)
                await _hub.AttachRemoteAsync(computer.Id, channel, $"TLS {remote}", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException or InvalidDataException
            or JsonException or CryptographicException or FormatException or ObjectDisposedException) { }
        finally
        {
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task PairAsync(FramedJsonChannel channel, PairRequestMessage pair, string remote, CancellationToken cancellationToken)
    {
        // Expiry and proof are checked before the CompareExchange, so a wrong proof never consumes
        // the code. Of two concurrent correct proofs, only one wins the exchange; the other is
        // rejected.
        var code = Volatile.Read(ref _code);
        // Kod tek kullanımlıktır: doğru kanıtla gelen ilk Agent onu tüketir.
        var valid = code is not null && DateTime.UtcNow < code.ExpiresUtc
            && RemoteSecurity.ProofEquals(pair.CodeProof, RemoteSecurity.PairProof(code.Code, Fingerprint, pair.AgentId))
            && Interlocked.CompareExchange(ref _code, null, code) == code;
        if (!valid)
        {
            await channel.SendAsync(new PairResultMessage(false, "Eşleştirme kodu geçersiz ya da süresi dolmuş; Manager'da yeni kod üretin.",
                string.Empty, ManagerId, string.Empty), cancellationToken).ConfigureAwait(false);
            _hub.NotifyLocal(LogLevel.Warning, "-", $"Eşleştirme reddedildi ({pair.MachineName}, {remote}): kod geçersiz ya da süresi dolmuş.");
            return;
        }
        // The plain secret is sent only in the pairing reply; the database keeps the protected
        // form.
        var secret = Convert.ToBase64String(RemoteSecurity.NewSecret());
        // Re-pairing with the same AgentId overwrites that computer's record instead of adding
        // one.
        var existing = _db.GetComputers().FirstOrDefault(c => c.Kind == ComputerKind.Remote && c.AgentId == pair.AgentId);
        _db.UpsertComputer((existing ?? new ComputerRecord { Kind = ComputerKind.Remote }) with
        {
            Name = pair.MachineName,
            AgentId = pair.AgentId,
            SecretProtected = SecretProtector.Protect(secret),
            PairedUtc = DateTime.UtcNow,
            AgentVersion = pair.AgentVersion,
        });
        _hub.ReloadComputers();
        await channel.SendAsync(new PairResultMessage(true, "Eşleştirildi.", secret, ManagerId,
            RemoteSecurity.ManagerPairProof(code!.Code, Fingerprint, pair.AgentId)), cancellationToken).ConfigureAwait(false);
        _hub.NotifyLocal(LogLevel.Info, "-", $"{pair.MachineName} eşleştirildi ({remote}).");
        PairingCompleted?.Invoke(pair.MachineName);
    }

    /// <summary>Sınama/yanıt; Agent eşleştirilmiş ve anahtarı doğruysa kaydını döndürür.</summary>
    private async Task<ComputerRecord?> AuthenticateAsync(FramedJsonChannel channel, AuthHelloMessage hello, string remote, CancellationToken cancellationToken)
    {
        var computer = _db.GetComputers().FirstOrDefault(c => c.Kind == ComputerKind.Remote && c.AgentId == hello.AgentId);
        // The challenge goes out before the record is checked, so unknown and paired Agents see
        // the same exchange until the result.
        var nonce = RemoteSecurity.NewNonce();
        await channel.SendAsync(new AuthChallengeMessage(nonce), cancellationToken).ConfigureAwait(false);
        if (await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false) is not AuthResponseMessage response) return null;
        var ok = computer is not null && SecretProtector.TryUnprotect(computer.SecretProtected, out var secret)
            && RemoteSecurity.ProofEquals(response.Proof, RemoteSecurity.AuthProof(Convert.FromBase64String(secret), nonce, hello.AgentId, Fingerprint));
        await channel.SendAsync(new AuthResultMessage(ok, ok ? "Kimlik doğrulandı."
            : "Bu Agent eşleştirilmemiş ya da anahtarı geçersiz; Agent'ı Manager ile yeniden eşleştirin."), cancellationToken).ConfigureAwait(false);
        if (!ok)
        {
            _hub.NotifyLocal(LogLevel.Warning, "-", $"Uzak Agent reddedildi ({hello.MachineName}, {remote}): eşleştirilmemiş ya da anahtar geçersiz.");
            return null;
        }
        var seen = computer! with { LastSeenUtc = DateTime.UtcNow, AgentVersion = hello.AgentVersion };
        _db.UpsertComputer(seen);
        return seen;
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        lock (_gate)
        {
            loop = _acceptLoop;
            StopCore();
        }
        // The accept loop waits for its client handlers, so this returns after they finish.
        try { if (loop is not null) await loop.ConfigureAwait(false); } catch { }
    }
}
