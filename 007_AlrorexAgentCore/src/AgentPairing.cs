using System.Net.Security;
using System.Net.Sockets;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Remote;

namespace Alrorex.Agent.Core;

/// <summary>
/// Bir Manager ile tek seferlik eşleştirme: Manager'ın gösterdiği kod iki tarafça da kanıtlanır, Manager'ın
/// verdiği anahtar bu kullanıcıya korunarak saklanır.
/// </summary>
public static class AgentPairing
{
    public static async Task<PairedManager> PairAsync(AgentConfig config, string version, string host, int port, string code,
        Func<string, bool> confirmFingerprint, CancellationToken cancellationToken)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cancellationToken);
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        string? fingerprint = null;
        // Sertifika henüz bilinmiyor: parmak izi alınır, kullanıcı Manager ekranındakiyle karşılaştırır.
        await ssl.AuthenticateAsClientAsync(RemoteSecurity.ClientOptions(host, certificate =>
        {
            fingerprint = RemoteSecurity.Fingerprint(certificate);
            return true;
        }), cancellationToken);
        // Bu noktaya dek çağıranın bağlamında kalınır: onay penceresi arayüz iş parçacığında açılır.
        if (fingerprint is null || !confirmFingerprint(RemoteSecurity.FormatFingerprint(fingerprint)))
            throw new InvalidOperationException("Parmak izi onaylanmadı; eşleştirme yapılmadı.");

        await using var channel = new FramedJsonChannel(ssl, ownsStream: false);
        await channel.SendAsync(new PairRequestMessage(RemoteSecurity.PairProof(code, fingerprint, config.AgentId),
            config.AgentId, Environment.MachineName, version), cancellationToken).ConfigureAwait(false);
        var reply = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false) as PairResultMessage
            ?? throw new InvalidDataException("Manager eşleştirme yanıtı göndermedi.");
        if (!reply.Ok) throw new InvalidOperationException(reply.Message);
        // Manager da kodu bildiğini kanıtlar; kodu bilmeyen bir sunucunun verdiği anahtar saklanmaz.
        if (!RemoteSecurity.ProofEquals(reply.ManagerProof, RemoteSecurity.ManagerPairProof(code, fingerprint, config.AgentId)))
            throw new InvalidDataException("Manager'ın eşleştirme kanıtı doğrulanamadı; eşleştirme yapılmadı.");
        return new PairedManager
        {
            ManagerId = reply.ManagerId,
            Host = host,
            Port = port,
            Fingerprint = fingerprint,
            SecretProtected = SecretProtector.ProtectToBase64(reply.AgentSecret),
            PairedUtc = DateTime.UtcNow,
        };
    }
}
