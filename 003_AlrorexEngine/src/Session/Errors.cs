using Alrorex.Engine.Net;
using Alrorex.Engine.Alrorex;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

internal static class Errors
{
    public const string IpLimitText = "Bu IP Adresinin oyuna giriş limiti doludur, kullanımdadır.";

    public static SessionError Timeout(string waitingFor) => new(
        ErrorCode.TIMEOUT,
        $"Zaman aşımı: {waitingFor} beklenen sürede gelmedi.",
        Retryable: false, NeedsUserAction: true, AffectsAccount: false);

    /// <summary>Classifies a proxy handshake failure. Per-proxy; never implies the game account is wrong.</summary>
    public static SessionError FromProxy(ProxyException ex) => ex.Stage switch
    {
        ProxyFailureStage.TcpConnect => new SessionError(
            ErrorCode.PROXY_UNREACHABLE,
            ex.Message,
            Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        ProxyFailureStage.Greeting => ex.TimedOut
            ? new SessionError(ErrorCode.TIMEOUT, ex.Message, Retryable: false, NeedsUserAction: true, AffectsAccount: false)
            : new SessionError(ErrorCode.PROXY_PROTOCOL_ERROR, ex.Message, Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        ProxyFailureStage.Authentication => new SessionError(
            ErrorCode.PROXY_AUTH_FAILED,
            ex.Message,
            Retryable: true, NeedsUserAction: true, AffectsAccount: false),
        ProxyFailureStage.Tunnel => new SessionError(
            ErrorCode.PROXY_CONNECT_REJECTED,
            ex.Message,
            Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        _ => new SessionError(ErrorCode.PROXY_PROTOCOL_ERROR, ex.Message, Retryable: false, NeedsUserAction: true, AffectsAccount: false),
    };

    /// <summary>
    /// Maps a gateway login result to a session error, using the attempt counters and the server message when present.
    /// </summary>
    public static SessionError GatewayLogin(GatewayLoginResult result)
    {
        // Wrong credentials with the server's count of failed attempts and, when known, the limit.
        if (result.ErrorCode == 1 && result.FailedAttempts is { } count)
        {
            var limit = result.AttemptLimit is { } l && l > 0 ? $"/{l}" : string.Empty;
            return new(
                ErrorCode.LOGIN_WRONG_CREDENTIALS,
                $"Yanlış kullanıcı adı veya parola (gateway kodu 1; " +
                $"sunucunun bildirdiği hatalı deneme: {count}{limit}). Otomatik tekrar denenmez.",
                Retryable: true, NeedsUserAction: true, AffectsAccount: false);
        }

        // Code 42 is a login block; the server-supplied message decides the classification.
        if (result.ErrorCode == 42)
            return LoginBlocked(result.ServerMessage);

        return GatewayLogin(result.ErrorCode);
    }

    /// <summary>
    /// Classification for the gateway's code-42 login block, driven by the server message when it names a known reason.
    /// </summary>
    public static SessionError LoginBlocked(string? serverMessage)
    {
        var extra = serverMessage is { Length: > 0 } ? $" Sunucu mesajı: \"{serverMessage}\"" : string.Empty;
        var s = (serverMessage ?? string.Empty).ToLowerInvariant();

        if (s.Contains("karaliste") || s.Contains("ip adres"))
            return new(
                ErrorCode.LOGIN_IP_BLOCKED,
                $"Giriş engellendi (kod 42): bu IP oyunda yasaklı (kara liste) veya süresi dolmuş." +
                $"{extra} Farklı bir proxy/IP kullanın.",
                Retryable: true, NeedsUserAction: true, AffectsAccount: false);

        if (s.Contains("sifre") && (s.Contains("suresi") || s.Contains("doldu")))
            return new(
                ErrorCode.LOGIN_PASSWORD_EXPIRED,
                $"Giriş engellendi (kod 42): hesabın şifre kullanım süresi dolmuş."
                + $"{extra} Şifreyi oyunun web sitesinden değiştirin.",
                Retryable: true, NeedsUserAction: true, AffectsAccount: true);

        return new(
            ErrorCode.LOGIN_BLOCKED,
            $"Giriş engellendi (kod 42): oyunda yasaklı IP/hesap veya süresi dolmuş.{extra}",
            Retryable: true, NeedsUserAction: serverMessage is { Length: > 0 }, AffectsAccount: false);
    }

    /// <summary>Gateway login result code to session error.</summary>
    public static SessionError GatewayLogin(byte code) => code switch
    {
        1 => new(
            ErrorCode.LOGIN_WRONG_CREDENTIALS, "Yanlış kullanıcı adı veya parola (gateway kodu 1).", Retryable: true, NeedsUserAction: true, AffectsAccount: false),
        2 => new(
            ErrorCode.LOGIN_ACCOUNT_BLOCKED, "Hesap engellenmiş (gateway kodu 2).", Retryable: true, NeedsUserAction: true, AffectsAccount: false),
        3 => new(
            ErrorCode.LOGIN_ALREADY_LOGGED_IN, "Hesap zaten oyunda görünüyor (gateway kodu 3).", Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        4 => new(
            ErrorCode.SERVER_MAINTENANCE, "Seçilen sunucu bakımda (gateway kodu 4).", Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        5 => new(
            ErrorCode.SERVER_FULL, "Sunucu dolu (gateway kodu 5).", Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        8 => new(
            ErrorCode.LOGIN_IP_LIMIT, $"IP Limit: {IpLimitText} (gateway kodu 8)",
            Retryable: false, NeedsUserAction: true, AffectsAccount: false),
        15 => new(
            ErrorCode.LOGIN_NOT_ACTIVATED, "Hesap etkin değil veya etkinleştirme sürecinde (gateway kodu 15).", Retryable: true, NeedsUserAction: true, AffectsAccount: false),
        // Codes 27/28/29: a temporary refusal whose exact meaning is unconfirmed.
        27 or 28 or 29 => new(
            ErrorCode.LOGIN_SERVER_STATE, $"Giriş sunucusu girişi geçici olarak reddetti (gateway kodu {code}; anlamı doğrulanmadı" +
            (code is 28 or 29 ? ", OasisBot'a göre sunucunun geçici engeli ya da doluluğu" : string.Empty) + ").",
            Retryable: false, NeedsUserAction: false, AffectsAccount: false),
        42 => LoginBlocked(null),
        43 => new(
            ErrorCode.LOGIN_IP_ATTEMPT_LIMIT, "Aşırı giriş denemesi nedeniyle hesap geçici olarak engellendi (gateway kodu 43); otomatik deneme durduruldu.", Retryable: true, NeedsUserAction: true, AffectsAccount: false),
        _ => new(
            ErrorCode.LOGIN_RESULT_FAILED, $"Bilinmeyen gateway giriş hata kodu {code}; anlamı doğrulanmadı.", Retryable: false, NeedsUserAction: false, AffectsAccount: false),
    };

    /// <summary>Maps a non-success game-server (agent) login result code to a session error.</summary>
    public static SessionError AgentAuth(byte code)
    {
        return code switch
        {
            1 => new(
                ErrorCode.GAME_LOGIN_FAILED,
                "Oyun sunucusu girişi reddetti (C9).",
                Retryable: false, NeedsUserAction: false, AffectsAccount: false),
            2 or 3 => new(
                ErrorCode.GAME_LOGIN_FAILED,
                $"Oyun sunucusu girişi reddetti (C10, kod {code}).",
                Retryable: false, NeedsUserAction: false, AffectsAccount: false),
            // 4 = full game server, 5 = per-IP connection limit.
            4 => new(ErrorCode.SERVER_FULL, "Oyun sunucusu dolu (agent kodu 4).", Retryable: false, NeedsUserAction: true, AffectsAccount: false),
            5 => new(ErrorCode.LOGIN_IP_LIMIT, "Bu IP adresi için bağlantı sınırı aşıldı (agent kodu 5).", Retryable: false, NeedsUserAction: true, AffectsAccount: false),
            _ => new(
                ErrorCode.GAME_LOGIN_FAILED,
                $"Bilinmeyen agent giriş hata kodu {code}; anlamı doğrulanmadı.",
                Retryable: false, NeedsUserAction: false, AffectsAccount: false),
        };
    }
}
