using System.Security.Cryptography;
using System.Text;

namespace Alrorex.Shared;

/// <summary>
/// Windows DPAPI sarmalayıcısı (mevcut kullanıcıya bağlı). Veriler yalnızca
/// şifrelendikleri hesapta açılabilir; kullanıcıya bağlı koruma
/// (DataProtectionScope.CurrentUser) ve sabit bir entropy kullanılır.
/// </summary>
public static class SecretProtector
{
    // Bu sabitin bir gizliliği yoktur, yalnız bir ayırt edicidir; koruma DPAPI'nin
    // kullanıcı kapsamından gelir.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ALROREX-Login-Manager/secrets/v1");

    /// <summary>
    /// Protect and Unprotect must use the same Entropy. Changing that string makes every stored
    /// blob unreadable.
    /// </summary>
    public static byte[] Protect(string plain) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);

    public static string Unprotect(byte[] blob) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));

    public static string ProtectToBase64(string plain) => Convert.ToBase64String(Protect(plain));

    /// <summary>
    /// Bad Base64 throws FormatException here. TryUnprotect only accepts bytes.
    /// </summary>
    public static string UnprotectFromBase64(string base64) => Unprotect(Convert.FromBase64String(base64));

    /// <summary>
    /// Boş veya çözülemeyen bir blob için istisna fırlatmak yerine false döndürür.
    /// </summary>
    public static bool TryUnprotect(byte[]? blob, out string plain)
    {
        plain = string.Empty;
        // A null or empty blob returns false and leaves plain empty.
        if (blob is null || blob.Length == 0)
        {
            return false;
        }
        try
        {
            plain = Unprotect(blob);
            return true;
        }
        catch (CryptographicException)
        {
            // Covers blobs made by another Windows user or with different entropy. Other
            // exceptions still propagate.
            return false;
        }
    }
}
