using System.IO;
using System.Security.Cryptography;
using System.Text;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>Bir hesabı aynı anda tek sürecin kullanmasını sağlayan kilit kaynağı.</summary>
public interface IAccountLockProvider
{
    /// <summary>Kilidi alır; başka bir süreç tutuyorsa <c>null</c> döner. Bırakmak için sonucu Dispose edin.</summary>
    IDisposable? TryAcquire(string key, string tag);

    /// <summary>Kilidin nerede tutulduğu (günlük için).</summary>
    string Description { get; }
}

/// <summary>Hesap kilidi anahtarları: aynı kimlik alanındaki aynı kullanıcı adı aynı anahtarı verir.</summary>
public static class AccountLock
{
    /// <summary>Kullanıcı adı büyük/küçük harf ve baştaki/sondaki boşluklardan bağımsızdır.</summary>
    public static string KeyFor(string username, string domain)
        => domain + "|" + username.Trim().ToUpperInvariant();

    /// <summary>Kimlik doğrulama alanı: istemci bölgesi (locale) ve DIVISIONINFO bölümü.</summary>
    public static string AuthDomain(byte locale, string? division)
        => $"locale {locale}/{(string.IsNullOrWhiteSpace(division) ? "-" : division.Trim().ToUpperInvariant())}";
}

/// <summary>
/// Bu bilgisayardaki süreçler arasında dosya kilidiyle çalışan hesap kilidi: anahtar başına bir dosya,
/// paylaşımsız açılır; tutan süreç kapanınca (çökse bile) işletim sistemi kilidi bırakır.
/// </summary>
public sealed class FileAccountLockProvider : IAccountLockProvider
{
    private readonly string _directory;

    public FileAccountLockProvider(string directory) => _directory = directory;

    /// <summary>Veri kökündeki ortak kilit klasörü.</summary>
    public static FileAccountLockProvider Machine { get; } = new(Path.Combine(AppPaths.Root, "hesap-kilitleri"));

    public string Description => "dosya kilidi: " + _directory;

    public IDisposable? TryAcquire(string key, string tag)
    {
        // The key may hold a user name, so only its hash goes into the file name.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24] + ".lock";
        var path = Path.Combine(AppPaths.Ensure(_directory), name);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        // The holder is written for diagnosis only; nothing reads it back.
        var text = Encoding.UTF8.GetBytes($"{tag} (pid {Environment.ProcessId}, {DateTime.UtcNow:O})");
        stream.SetLength(0);
        stream.Write(text);
        stream.Flush();
        return stream;
    }
}
