/*
 * Holds the shared licensing contracts: an exception for rejected license-service requests, a
 * client configuration read from disk, and records for license and membership state. The exception
 * keeps the service's error code and turns known codes into Turkish user messages. Load reads
 * license-client.json from the application directory using LicenseClient.Json options and checks
 * the result before returning it. MembershipStatus can nest a LicenseStatus, which may be null.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.Json;

namespace Alrorex.Shared.Licensing;

/// <summary>
/// Derives from HttpRequestException and passes the HTTP status to the base, so handlers that catch
/// HTTP failures also catch license rejections.
/// </summary>
public sealed class LicenseRejectedException : HttpRequestException
{
    public string ErrorCode { get; }

    public LicenseRejectedException(HttpStatusCode status, string errorCode)
        : base(Describe(errorCode), null, status) => ErrorCode = errorCode;

    /// <summary>
    /// Two codes share one message ("invalid_credentials", "invalid_token"). Any unlisted code
    /// falls to the default, which embeds the raw code; for example, "foo" ends with "(foo).".
    /// </summary>
    private static string Describe(string code) => code switch
    {
        "device_limit" => "Lisansın cihaz sınırına ulaşıldı.",
        "client_upgrade_required" => "Bu istemci lisans modelinin yeni sürümüyle uyumlu değil; güncelleme gerekli.",
        "license_suspended" => "Lisans askıya alındı.",
        "license_revoked" => "Lisans iptal edildi.",
        "license_expired" => "Lisansın süresi doldu.",
        "device_revoked" => "Bu cihazın yetkisi kaldırıldı.",
        "no_active_license" => "Hesap doğrulandı ancak aktif lisans yok; Worker başlatılamaz.",
        "email_not_verified" => "Önce e-posta adresinizi doğrulayın.",
        "account_locked" => "Hesap geçici olarak kilitlendi; daha sonra yeniden deneyin.",
        "invalid_account_credentials" => "E-posta/kullanıcı adı veya parola doğrulanamadı.",
        "invalid_credentials" or "invalid_token" => "Lisans veya cihaz kimliği doğrulanamadı.",
        _ => "Lisans hizmeti isteği kabul etmedi (" + code + ").",
    };
}

public sealed record LicenseConfiguration(
    Uri ApiBase,
    string PublicKeyPem,
    string Issuer = "alrorex-license",
    string Audience = "alrorex-windows")
{
    public static LicenseConfiguration Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "license-client.json");
        // A missing file throws before any parsing is tried.
        if (!File.Exists(path)) throw new InvalidDataException("Lisans hizmeti yapılandırılmadı (license-client.json).");
        var cfg = JsonSerializer.Deserialize<LicenseConfiguration>(File.ReadAllText(path), LicenseClient.Json);
        // Throws when deserialization yields null, when ApiBase is relative, not https, or carries
        // user info, a query or a fragment, or when Issuer, Audience or PublicKeyPem is blank in
        // the JSON.
        if (cfg?.ApiBase is not { IsAbsoluteUri: true } api || api.Scheme != "https" ||
            api.UserInfo != "" || api.Query != "" || api.Fragment != "" ||
            string.IsNullOrWhiteSpace(cfg.Issuer) || string.IsNullOrWhiteSpace(cfg.Audience) ||
            string.IsNullOrWhiteSpace(cfg.PublicKeyPem))
            throw new InvalidDataException("Lisans HTTPS adresi, imza anahtarı veya kimlik alanları geçersiz.");
        return cfg;
    }
}

public sealed record LicenseStatus(
    string AccessToken,
    string RefreshToken,
    Guid LicenseId,
    Guid DeviceId,
    string Plan,
    int? CharacterLimit,
    int MaxDevices,
    bool UnlimitedCharacters,
    string LicenseScope,
    int ActiveDevices,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset LicenseStartsAt,
    DateTimeOffset LicenseExpiresAt,
    DateTimeOffset LastValidatedAt,
    int RenewAfterSeconds,
    int ModelVersion,
    string MinimumClientVersion,
    string[] Permissions);

/// <summary>
/// License is nullable, and HasActiveLicense and LicenseState are separate fields.
/// </summary>
public sealed record MembershipStatus(
    Guid AccountId,
    string Username,
    string Email,
    bool EmailVerified,
    string AccountStatus,
    string RefreshToken,
    bool HasActiveLicense,
    string LicenseState,
    LicenseStatus? License);
