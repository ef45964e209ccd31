// Stand-in for the Windows data-protection API (System.Security.Cryptography.ProtectedData, DPAPI) on
// builds off Windows. Data is sealed with AES-GCM under a random 256-bit key kept in a per-user key file
// (readable only by its owner); the optional entropy is bound as associated data, so a blob opens only
// for the same user with the same entropy, and any change to it is rejected. On Windows the real
// package is used instead.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int KeyBytes = 32, NonceBytes = 12, TagBytes = 16;
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("ADPS");
    private static readonly object KeyGate = new();
    private static byte[]? _userKey;

    /// <summary>Kullanıcının anahtar dosyası (yerel uygulama verisi altında, yalnız sahibi okur).</summary>
    public static string KeyFilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "alrorex-dpapi", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = KeyFor(scope);
        var blob = new byte[Header.Length + 1 + NonceBytes + TagBytes + userData.Length];
        Header.CopyTo(blob, 0);
        blob[Header.Length] = FormatVersion;
        var nonce = blob.AsSpan(Header.Length + 1, NonceBytes);
        var tag = blob.AsSpan(Header.Length + 1 + NonceBytes, TagBytes);
        var cipher = blob.AsSpan(Header.Length + 1 + NonceBytes + TagBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy ?? []);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        int prefix = Header.Length + 1 + NonceBytes + TagBytes;
        if (encryptedData.Length < prefix || !encryptedData.AsSpan(0, Header.Length).SequenceEqual(Header)
            || encryptedData[Header.Length] != FormatVersion)
            throw new CryptographicException("Korunmuş veri tanınmadı.");
        var key = KeyFor(scope);
        var plain = new byte[encryptedData.Length - prefix];
        using var aes = new AesGcm(key, TagBytes);
        // A wrong key, wrong entropy or any changed byte fails the tag check and throws.
        aes.Decrypt(encryptedData.AsSpan(Header.Length + 1, NonceBytes),
            encryptedData.AsSpan(prefix), encryptedData.AsSpan(Header.Length + 1 + NonceBytes, TagBytes),
            plain, optionalEntropy ?? []);
        return plain;
    }

    private static byte[] KeyFor(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser)
            throw new PlatformNotSupportedException("Bu ortamda yalnız CurrentUser kapsamı vardır.");
        lock (KeyGate)
        {
            return _userKey ??= LoadOrCreateKey(KeyFilePath);
        }
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path)) return ReadKey(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options))
            stream.Write(RandomNumberGenerator.GetBytes(KeyBytes));
        try
        {
            // Another process may create the key first; its key wins so both use the same one.
            File.Move(temp, path, overwrite: false);
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(temp);
        }
        return ReadKey(path);
    }

    private static byte[] ReadKey(string path)
    {
        var key = File.ReadAllBytes(path);
        if (key.Length != KeyBytes) throw new CryptographicException("Kullanıcı anahtar dosyası bozuk: " + path);
        return key;
    }
}
