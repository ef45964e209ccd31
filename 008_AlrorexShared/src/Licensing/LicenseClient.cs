/*
 * Keeps one encrypted registration file per user holding a random device id and secret plus the
 * last license status and account membership. Every operation that may write that file first takes
 * an exclusive lock file. There are two server paths: v1 key activation and refresh, and v2
 * account login and refresh. Any returned license is stored only after ValidateStatus has matched
 * its signed ticket to the device. Cached results are served without a network call while they
 * expire more than 30 seconds from now. Worker authorizations are built from that status and later
 * cross-checked against the stored registration.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Alrorex.Shared.Licensing;

/// <summary>
/// Device-bound account and license client. Every license response is checked
/// against a signed ticket bound to this device before it is stored.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Sent in v1 requests and required in both the ticket claims and the status body; any other
    /// model version is rejected.
    /// </summary>
    public const int SupportedModelVersion = 2;
    /// <summary>User-visible diagnostic version.</summary>
    public const string ClientVersion = "v0.4.32-lic45.2";
    /// <summary>
    /// Web defaults (camelCase, case-insensitive) apply both to HTTP bodies and to the stored
    /// registration, so renaming record properties changes the on-disk format too.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared by every client from Open: redirects and cookies are off, pooled connections are
    /// recycled every 10 minutes, and each request times out after 8 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly HttpClient _http;
    private readonly LicenseConfiguration _config;
    /// <summary>
    /// Holds registration.bin, its temporary .new file and registration.lock.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// All expiry comparisons and ticket verification use this clock rather than reading system
    /// time directly.
    /// </summary>
    private readonly TimeProvider _clock;

    public static LicenseClient Open() =>
        new(Http, LicenseConfiguration.Load(), Path.Combine(AppPaths.Root, "license"), TimeProvider.System);

    internal LicenseClient(HttpClient http, LicenseConfiguration config, string directory, TimeProvider clock)
    {
        _http = http;
        _config = config;
        _directory = directory;
        _clock = clock;
    }

    // Nur für UI-Text: Transport-/Modellberechtigung entsteht ausschließlich
    // aus einem frisch an HWID und Ticket gebundenen Status.
    public LicenseStatus? CachedStatus => ReadDevice()?.Membership?.License ?? ReadDevice()?.Status;
    public MembershipStatus? CachedMembership => ReadDevice()?.Membership;

    /// <summary>
    /// Creates and saves a registration before the network call, so a failed login leaves a device
    /// id and secret that later attempts reuse.
    /// </summary>
    public async Task<MembershipStatus> LoginAsync(string login, string password, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            throw new InvalidDataException("E-posta/kullanıcı adı ve parola gerekli.");
        // The lock is held across the network round trip, so concurrent callers, even in other
        // processes, cannot both create a registration or overwrite each other's results.
        using var guard = await LockDeviceAsync(ct).ConfigureAwait(false);
        var device = ReadDevice();
        if (device is null)
        {
            device = new DeviceRegistration(
                Guid.NewGuid(),
                Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
                null);
            SaveDevice(device);
        }
        var fingerprint = DeviceFingerprint.Read();
        var response = await PostV2Async<MembershipStatus>(
            "session/login",
            new
            {
                login = login.Trim(),
                password,
                deviceId = device.DeviceId,
                deviceSecret = device.DeviceSecret,
                hardwareHash = fingerprint.Hash,
                fingerprintVersion = fingerprint.Version,
                deviceName = fingerprint.DisplayName
            },
            ct).ConfigureAwait(false);
        // An invalid or inconsistent response throws here and leaves the stored file unchanged.
        return SaveMembership(device, fingerprint, response);
    }

    /// <summary>
    /// Requires a prior login. A membership without a license always goes to the server. Otherwise,
    /// e.g. a license expiring at 12:00:45 is served from cache at 12:00:10 but refreshed at
    /// 12:00:20.
    /// </summary>
    public async Task<MembershipStatus> GetMembershipStatusAsync(bool forceRefresh, CancellationToken ct)
    {
        using var guard = await LockDeviceAsync(ct).ConfigureAwait(false);
        var device = ReadDevice();
        var membership = device?.Membership;
        if (membership is null)
            throw new InvalidDataException("ALROREX üyelik oturumu açılmadı.");
        if (!forceRefresh && membership.License is { } cachedLicense
            && cachedLicense.ExpiresAt > _clock.GetUtcNow().AddSeconds(30))
        {
            // Even the cached path re-verifies the ticket and its bindings; no license refresh
            // token is required because the membership carries its own.
            ValidateStatus(device!, cachedLicense, requireLegacyRefresh: false);
            return membership;
        }
        var fingerprint = DeviceFingerprint.Read();
        // Sends a freshly computed hardware hash, not the HwidHash stored at login.
        var response = await PostV2Async<MembershipStatus>(
            "session/refresh",
            new
            {
                deviceId = device!.DeviceId,
                deviceSecret = device.DeviceSecret,
                hardwareHash = fingerprint.Hash,
                fingerprintVersion = fingerprint.Version,
                sessionRefreshToken = membership.RefreshToken
            },
            ct).ConfigureAwait(false);
        return SaveMembership(device, fingerprint, response);
    }

    /// <summary>
    /// v1 path; it passes no bearer token, so the refresh-and-retry branch in SendAsync does not
    /// apply.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string key, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("Lisans anahtarı girin.");
        using var guard = await LockDeviceAsync(ct).ConfigureAwait(false);
        var device = ReadDevice();
        if (device is null)
        {
            device = new DeviceRegistration(Guid.NewGuid(), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), null);
            SaveDevice(device);
        }
        var status = await PostAsync<LicenseStatus>("activate", new
        {
            licenseKey = key.Trim(), deviceId = device.DeviceId, deviceSecret = device.DeviceSecret, modelVersion = SupportedModelVersion
        }, null, ct).ConfigureAwait(false);
        return SaveStatus(device, status);
    }

    // forceRefresh true yaparak sunucu kararını her zaman kontrol et.
    // false: ayrı bir /check kullanmadan, geçerli ticket varsa sunucuya gitmeden dön.
    public async Task<LicenseStatus> GetStatusAsync(bool forceRefresh, CancellationToken ct)
    {
        // Ücretli üyeliğin hesaba bağlı lisansı cihaz-envanterinden önce gelir.
        // Böylece alt sınır/legacy kayıt ücretli üyeyi ayrıca etkinleştirmeye
        // düşürmez. Lisans yoksa v2 refresh güvenlice başarısız olur ve
        // devam eden legacy cihaz akışı aynen korunur.
        if (ReadDevice()?.Membership is not null)
        {
            // Must run before taking the lock below, because GetMembershipStatusAsync takes the
            // same exclusive lock and a second open from this process would only fail and retry
            // until the 12-second deadline.
            var membership = await GetMembershipStatusAsync(forceRefresh, ct).ConfigureAwait(false);
            // A membership with no license surfaces as a 402 rejection rather than falling back to
            // the legacy device status.
            return membership.License ?? throw new LicenseRejectedException(HttpStatusCode.PaymentRequired, "no_active_license");
        }
        using var guard = await LockDeviceAsync(ct).ConfigureAwait(false);
        var device = ReadDevice();
        var current = device?.Status;
        if (current is null) throw new InvalidDataException("Bu cihaz etkinleştirilmedi. Manager’dan lisansınızı etkinleştirin.");
        if (!forceRefresh && current.ExpiresAt > _clock.GetUtcNow().AddSeconds(30))
        {
            // Requires the refresh token because the v1 refresh below sends current.RefreshToken.
            ValidateStatus(device!, current, requireLegacyRefresh: true);
            return current;
        }
        var status = await PostAsync<LicenseStatus>("refresh", new
        {
            deviceId = device!.DeviceId,
            deviceSecret = device.DeviceSecret,
            refreshToken = current.RefreshToken,
            modelVersion = SupportedModelVersion
        }, null, ct).ConfigureAwait(false);
        return SaveStatus(device, status);
    }

    /// <summary>
    /// Never forces a refresh; the worker gets the ticket plus the ids, expiry and model version
    /// copied from the status.
    /// </summary>
    public async Task<DeviceAuthorization> AuthorizeWorkerAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(false, ct).ConfigureAwait(false);
        return new DeviceAuthorization(status.AccessToken, status.LicenseId, status.DeviceId, status.ExpiresAt, status.ModelVersion);
    }

    /// <summary>
    /// Checks that a worker authorization still matches this device's stored
    /// registration and license and carries a valid signed ticket.
    /// </summary>
    public void VerifyDeviceAuthorization(DeviceAuthorization authorization)
    {
        // Runs without the lock. It requires a stored Status, which SaveMembership also sets when
        // a membership carries a license.
        var device = ReadDevice();
        if (device?.Status is null || authorization is null)
            throw new InvalidDataException("Bu cihaz için Worker başlatma yetkisi bulunamadı.");
        var claims = SignedTicket.Verify(authorization.AccessToken, _config, _config.Audience, _clock.GetUtcNow());
        // Both the signed claims and the plain authorization fields must match the stored device
        // and license, and the ticket expiry must equal ExpiresAt in whole Unix seconds.
        if (claims.DeviceId != device.DeviceId
            || claims.Sub != device.Status.LicenseId
            || authorization.DeviceId != device.DeviceId
            || authorization.LicenseId != device.Status.LicenseId
            || claims.Exp != authorization.ExpiresAt.ToUnixTimeSeconds()
            || claims.ModelVersion != SupportedModelVersion
            || authorization.ModelVersion != SupportedModelVersion)
        {
            throw new InvalidDataException("Worker yetkisi bu cihaz veya lisansa ait değil.");
        }
    }

    /// <summary>
    /// Validation runs before writing, so a rejected status never replaces the stored one; the
    /// `with` copy keeps any existing Membership.
    /// </summary>
    private LicenseStatus SaveStatus(DeviceRegistration device, LicenseStatus status)
    {
        ValidateStatus(device, status, requireLegacyRefresh: true);
        SaveDevice(device with { Status = status });
        return status;
    }

    private MembershipStatus SaveMembership(DeviceRegistration device, DeviceFingerprint fingerprint, MembershipStatus membership)
    {
        // Sunucu sözleşmesindeki alanlar eksik/uyumsuz olursa yerel kayıt
        // yazılmaz; aksi halde App bağlı tutarlı bir hesap oturumu zannedebilir.
        if (membership.AccountId == Guid.Empty
            || string.IsNullOrWhiteSpace(membership.Username)
            || string.IsNullOrWhiteSpace(membership.Email)
            || string.IsNullOrWhiteSpace(membership.RefreshToken)
            || !membership.EmailVerified
            || membership.AccountStatus != "active"
            || membership.HasActiveLicense != (membership.License is not null))
        {
            throw new InvalidDataException("Üyelik yanıtı eksik veya tutarsız.");
        }
        var license = membership.License;
        if (license is not null) ValidateStatus(device, license, requireLegacyRefresh: false);
        // Status follows membership.License, so a membership without a license clears any earlier
        // device status; the hardware hash and version are recorded alongside.
        SaveDevice(device with
        {
            Status = membership.License,
            Membership = membership,
            HwidHash = fingerprint.Hash,
            HwidVersion = fingerprint.Version
        });
        return membership;
    }

    /// <summary>
    /// Besides binding the ticket to this device and license, it accepts only one license shape: no
    /// character limit, unlimited characters, exactly 2 devices and the "device" scope.
    /// </summary>
    private void ValidateStatus(DeviceRegistration device, LicenseStatus status, bool requireLegacyRefresh)
    {
        var claims = SignedTicket.Verify(status.AccessToken, _config, _config.Audience, _clock.GetUtcNow());
        if (claims.DeviceId != device.DeviceId
            || status.DeviceId != device.DeviceId
            || claims.Sub != status.LicenseId
            || claims.Exp != status.ExpiresAt.ToUnixTimeSeconds()
            || requireLegacyRefresh && string.IsNullOrWhiteSpace(status.RefreshToken)
            || claims.ModelVersion != SupportedModelVersion
            || status.ModelVersion != SupportedModelVersion
            || status.CharacterLimit.HasValue || status.MaxDevices != 2
            || !status.UnlimitedCharacters || status.LicenseScope != "device")
        {
            throw new InvalidDataException("Lisans yanıtı cihaz kimliği veya imzalı yetkiyle eşleşmiyor.");
        }
    }

    /// <summary>
    /// Opening the file with FileShare.None acts as a cross-process lock, released when the caller
    /// disposes the stream. Win32 sharing or lock violations (codes 32 and 33) retry every 80 ms.
    /// Other IO errors propagate. After 12 seconds, or on caller cancellation,
    /// OperationCanceledException is thrown. The lock file itself is never deleted.
    /// </summary>
    private async Task<FileStream> LockDeviceAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var lockPath = Path.Combine(_directory, "registration.lock");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        for (;;)
        {
            deadline.Token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException x) when ((x.HResult & 0xFFFF) is 32 or 33)
            {
                await Task.Delay(80, deadline.Token).ConfigureAwait(false);
            }
        }
    }

    private DeviceRegistration? ReadDevice()
    {
        // Returns null when no registration exists; decryption or JSON errors propagate, and a
        // JSON null throws.
        var path = Path.Combine(_directory, "registration.bin");
        if (!File.Exists(path)) return null;
        // FileShare.Delete lets a concurrent SaveDevice move its new file into place while this
        // reader still has the old one open.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var buffer = new MemoryStream();
        file.CopyTo(buffer);
        return JsonSerializer.Deserialize<DeviceRegistration>(SecretProtector.Unprotect(buffer.ToArray()), Json)
               ?? throw new InvalidDataException("Yerel lisans kaydı okunamadı.");
    }

    /// <summary>
    /// Writing a temporary file and moving it over the original means readers see the old or the
    /// new content, never a partial write. The finally clause removes the temporary file if the
    /// write or move failed; after a successful move there is nothing left to delete.
    /// </summary>
    private void SaveDevice(DeviceRegistration device)
    {
        var path = Path.Combine(_directory, "registration.bin");
        var temporary = path + ".new";
        try
        {
            File.WriteAllBytes(temporary, SecretProtector.Protect(JsonSerializer.Serialize(device, Json)));
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// v1 request. A JSON null body throws, and non-success statuses are turned into exceptions
    /// inside SendAsync.
    /// </summary>
    private async Task<T> PostAsync<T>(string route, object body, string? token, CancellationToken ct)
    {
        using var response = await SendAsync(route, body, token, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("Lisans sunucusundan boş yanıt.");
    }

    /// <summary>
    /// v2 request with no bearer token and no retry. The server's error code is used only if it is
    /// 1 to 48 ASCII letters, digits or underscores. An unparseable body falls back to
    /// request_failed.
    /// </summary>
    private async Task<T> PostV2Async<T>(string route, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_config.ApiBase, $"/api/v2/{route}"));
        request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                   ?? throw new InvalidDataException("Üyelik sunucusundan boş yanıt.");
        var code = "request_failed";
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false);
            // Arbitrary host bodies must never become a log/UI amplifier.
            if (error?.ErrorCode is { Length: > 0 and <= 48 } candidate && candidate.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                code = candidate;
        }
        catch (JsonException) { }
        throw new LicenseRejectedException(response.StatusCode, code);
    }

    /// <summary>
    /// The caller owns and disposes a successful response. mayRefresh limits recovery to one retry,
    /// since the recursive call passes false.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string route, object? body, string? token, CancellationToken ct, bool mayRefresh = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_config.ApiBase, $"/api/v1/{route}"));
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var code = "request_failed";
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false);
                if (error?.ErrorCode is { Length: > 0 and <= 48 } candidate &&
                    candidate.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                    code = candidate;
            }
            catch (JsonException) { }
            // Only a 401 with code invalid_token on a tokened request triggers the retry;
            // GetStatusAsync takes the device lock for the forced refresh.
            if (mayRefresh && token is not null
                && response.StatusCode == HttpStatusCode.Unauthorized
                && code == "invalid_token")
            {
                // Ticket expired despite the local clock guard. One single
                // forced HWID-bound refresh, then one retry with the new ticket.
                var renewed = await GetStatusAsync(forceRefresh: true, ct).ConfigureAwait(false);
                return await SendAsync(route, body, renewed.AccessToken, ct, mayRefresh: false).ConfigureAwait(false);
            }
            throw new LicenseRejectedException(response.StatusCode, code);
        }
    }

    /// <summary>
    /// Only errorCode is read from error bodies.
    /// </summary>
    private sealed record ApiError(string ErrorCode);
}
