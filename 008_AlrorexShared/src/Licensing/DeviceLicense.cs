/*
 * Checks a three-part RS256 token against a configured public key, issuer, audience and time
 * window, and keeps a device license alive by polling status in the background. DeviceLicense
 * hands the authorization to the client for verification when it is built. It then arms a
 * cancellation token to fire at the authorization's expiry and starts a loop. Each successful
 * status poll moves that expiry forward, revocation-type rejections fire it at once, and other
 * failures make the loop retry sooner. Callers watch Expired and must dispose the instance to stop
 * the loop.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace Alrorex.Shared.Licensing;

internal sealed record DeviceRegistration(
    Guid DeviceId,
    string DeviceSecret,
    LicenseStatus Status,
    MembershipStatus? Membership = null,
    string? HwidHash = null,
    int HwidVersion = 0);

internal sealed record TicketClaims(
    string Iss,
    string Aud,
    Guid Sub,
    string Jti,
    long Iat,
    long Nbf,
    long Exp,
    [property: System.Text.Json.Serialization.JsonPropertyName("device_id")]
    Guid DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("model_version")]
    int ModelVersion);

public sealed record DeviceAuthorization(
    string AccessToken,
    Guid LicenseId,
    Guid DeviceId,
    DateTimeOffset ExpiresAt,
    int ModelVersion);

internal static class SignedTicket
{
    public static TicketClaims Verify(string token, LicenseConfiguration config, string audience, DateTimeOffset now)
    {
        try
        {
            // Tokens longer than 32,768 characters are rejected before any splitting or decoding.
            if (string.IsNullOrEmpty(token) || token.Length > 32_768) throw new InvalidDataException("Lisans yetki belgesi eksik veya geçersiz.");
            var parts = token.Split('.');
            if (parts.Length != 3) throw new FormatException();
            using var header = JsonDocument.Parse(Decode(parts[0]));
            // Only RS256 is accepted; a header without an alg property throws
            // KeyNotFoundException, which the catch below rewraps.
            if (header.RootElement.GetProperty("alg").GetString() != "RS256") throw new CryptographicException();
            using RSA key = RSA.Create();
            key.ImportFromPem(config.PublicKeyPem.AsSpan());
            // The signature covers the ASCII bytes of the first two segments joined by a dot; a
            // key under 2048 bits fails the same way as a bad signature.
            if (key.KeySize < 2048 || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException();
            var claims = JsonSerializer.Deserialize<TicketClaims>(Decode(parts[1]), LicenseClient.Json)!;
            long at = now.ToUnixTimeSeconds();
            // Iat and Nbf may be up to 30 seconds ahead of now to allow for clock skew, and Exp
            // must be later than both now and Nbf; at now=1000, Nbf=1025 passes but Nbf=1031
            // fails.
            if (claims is null || claims.Iss != config.Issuer || claims.Aud != audience || claims.Sub == Guid.Empty || claims.DeviceId == Guid.Empty || string.IsNullOrWhiteSpace(claims.Jti) || claims.Iat <= 0 || claims.Iat > at + 30 || claims.Nbf <= 0 || claims.Nbf > at + 30 || claims.Exp <= at || claims.Exp <= claims.Nbf) throw new InvalidDataException("Lisans yetkisinin kimliği, hedefi veya süresi geçersiz.");
            return claims;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException or KeyNotFoundException or InvalidOperationException) { throw new InvalidDataException("Lisans belgesi güvenilen sunucu imzasıyla doğrulanamadı.", ex); }
    }
    /// <summary>
    /// Turns base64url into standard base64 and pads it to a multiple of four; a 6-character part
    /// gets (6+3)/4*4 = 8, so two '=' are added.
    /// </summary>
    private static byte[] Decode(string part) => Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight((part.Length + 3) / 4 * 4, '='));
}

public sealed class DeviceLicense : IAsyncDisposable
{
    private readonly LicenseClient _client;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Fires when the last verified expiry passes or on revocation, and each successful poll
    /// reschedules it.
    /// </summary>
    private readonly CancellationTokenSource _expiry = new();
    private readonly Action<string> _log;
    private readonly Task _loop;
    private DateTimeOffset _expiresAt;

    public DeviceLicense(LicenseClient client, DeviceAuthorization authorization, Action<string> log)
    {
        client.VerifyDeviceAuthorization(authorization);
        // Expiry is armed before the loop starts, so Expired is live at once and the loop's linked
        // source already sees it.
        _client = client; _log = log; _expiresAt = authorization.ExpiresAt; ArmExpiry(_expiresAt);
        _loop = RunAsync();
    }
    public CancellationToken Expired => _expiry.Token;
    private void ArmExpiry(DateTimeOffset expiresAt)
    {
        var wait = expiresAt - DateTimeOffset.UtcNow;
        // A past expiry becomes a zero delay, so the token cancels right away instead of
        // CancelAfter throwing on a negative span.
        _expiry.CancelAfter(wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
    }
    private async Task RunAsync()
    {
        // The loop ends on either disposal or expiry.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _expiry.Token);
        try
        {
            // The poll interval comes from the cached status, defaults to 300 s and is clamped to
            // 30–3600 s, so 10 becomes 30; it is computed only once.
            var normal = TimeSpan.FromSeconds(Math.Clamp(_client.CachedStatus?.RenewAfterSeconds ?? 300, 30, 3600));
            TimeSpan delay = normal;
            while (!life.IsCancellationRequested)
            {
                await Task.Delay(delay, life.Token).ConfigureAwait(false);
                try
                {
                    var status = await _client.GetStatusAsync(false, life.Token).ConfigureAwait(false);
                    // Rechecked so that a result arriving after cancellation does not re-arm the
                    // expiry.
                    life.Token.ThrowIfCancellationRequested();
                    _expiresAt = status.ExpiresAt;
                    ArmExpiry(_expiresAt);
                    delay = normal;
                }
                catch (LicenseRejectedException ex) when (ex.ErrorCode is "license_revoked" or "device_revoked" or "license_suspended" or "license_expired")
                {
                    _log("Cihaz lisans yetkisi sonlandırıldı: " + ex.ErrorCode);
                    // Cancelling _expiry also cancels life, which ends the loop at its next check.
                    _expiry.Cancel();
                }
                catch (Exception ex) when (!life.IsCancellationRequested)
                {
                    _log("Cihaz lisansı yenilemesi bekliyor; son imzalı yetki süresi boyunca oyun bağlantısı korunuyor. " + ex.GetType().Name);
                    // Transient failures keep the current expiry and retry after min(15, normal)
                    // seconds, so 15 s when normal is 300 s.
                    delay = TimeSpan.FromSeconds(Math.Min(15, normal.TotalSeconds));
                }
            }
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested) { }
    }
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // The loop is awaited before the sources are disposed, so it never touches a disposed
        // source.
        try { await _loop.ConfigureAwait(false); }
        finally { _expiry.Dispose(); _stop.Dispose(); }
    }
}
