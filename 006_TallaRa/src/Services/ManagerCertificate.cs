using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrorex.Shared;
using Alrorex.Shared.Remote;

namespace TallaRa.Services;

/// <summary>
/// Uzak Agent bağlantılarında Manager'ın TLS sertifikası. Bir kez üretilir ve bu kullanıcıya korunarak
/// saklanır; eşleştirilmiş Agent'lar parmak izini sabitlediği için aynı sertifika hep yeniden yüklenir.
/// </summary>
public static class ManagerCertificate
{
    public static X509Certificate2 LoadOrCreate()
    {
        var path = Path.Combine(AppPaths.Ensure(AppPaths.Manager), "remote-certificate.bin");
        if (File.Exists(path) && SecretProtector.TryUnprotect(File.ReadAllBytes(path), out var pfx))
        {
            try { return RemoteSecurity.LoadForServer(Convert.FromBase64String(pfx)); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        // Okunamayan sertifikanın yerine yenisi üretilir; eşleştirilmiş Agent'lar yeniden eşleştirilmelidir.
        var created = RemoteSecurity.CreateSelfSigned("ALROREX Manager " + Environment.MachineName);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, SecretProtector.Protect(Convert.ToBase64String(created.Export(X509ContentType.Pfx))));
        File.Move(temp, path, overwrite: true);
        return created;
    }
}
