using Alrorex.Engine.Net;
using Alrorex.Engine.Login;
using Alrorex.Shared;

namespace Alrorex.Engine.Session;

internal static class Errors
{
    public const string IpLimitText = "Bu IP Adresinin oyuna giriş limiti doludur, kullanımdadır.";

    public static SessionError Timeout(string waitingFor) => new(
        ErrorCode.Timeout,
        $"Zaman aşımı: {waitingFor} beklenen sürede gelmedi.",
        Permanent: false, Certain: true, UserAction: false);

    /// <summary>Classifies a proxy handshake failure. Per-proxy; never implies the game account is wrong.</summary>
    public static SessionError FromProxy(ProxyException ex) => ex.Stage switch
    {
        ProxyFailureStage.TcpConnect => new SessionError(
            ErrorCode.ProxyConnectionFailed,
            ex.Message,
            Permanent: false, Certain: true, UserAction: false),
        ProxyFailureStage.Greeting => ex.TimedOut
            ? new SessionError(ErrorCode.Timeout, ex.Message, Permanent: false, Certain: true, UserAction: false)
            : new SessionError(ErrorCode.ProxyProtocolError, ex.Message, Permanent: false, Certain: true, UserAction: false),
        ProxyFailureStage.Authentication => new SessionError(
            ErrorCode.ProxyAuthenticationFailed,
            ex.Message,
            Permanent: true, Certain: true, UserAction: false),
        ProxyFailureStage.Tunnel => new SessionError(
            ErrorCode.ProxyConnectRejected,
            ex.Message,
            Permanent: false, Certain: true, UserAction: false),
        _ => new SessionError(ErrorCode.ProxyProtocolError, ex.Message, Permanent: false, Certain: true, UserAction: false),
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
                ErrorCode.InvalidCredentials,
                $"Yanlış kullanıcı adı veya parola (gateway kodu 1; " +
                $"sunucunun bildirdiği hatalı deneme: {count}{limit}). Otomatik tekrar denenmez.",
                Permanent: true, Certain: true, UserAction: false);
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
                ErrorCode.IpBlocked,
                $"Giriş engellendi (kod 42): bu IP oyunda yasaklı (kara liste) veya süresi dolmuş." +
                $"{extra} Farklı bir proxy/IP kullanın.",
                Permanent: true, Certain: true, UserAction: false);

        if (s.Contains("sifre") && (s.Contains("suresi") || s.Contains("doldu")))
            return new(
                ErrorCode.PasswordExpired,
                $"Giriş engellendi (kod 42): hesabın şifre kullanım süresi dolmuş."
                + $"{extra} Şifreyi oyunun web sitesinden değiştirin.",
                Permanent: true, Certain: true, UserAction: true);

        return new(
            ErrorCode.LoginBlocked,
            $"Giriş engellendi (kod 42): oyunda yasaklı IP/hesap veya süresi dolmuş.{extra}",
            Permanent: true, Certain: serverMessage is { Length: > 0 }, UserAction: false);
    }

    /// <summary>Gateway login result code to session error.</summary>
    public static SessionError GatewayLogin(byte code) => code switch
    {
        1 => new(
            ErrorCode.InvalidCredentials, "Yanlış kullanıcı adı veya parola (gateway kodu 1).", Permanent: true, Certain: true, UserAction: false),
        2 => new(
            ErrorCode.AccountBlocked, "Hesap engellenmiş (gateway kodu 2).", Permanent: true, Certain: true, UserAction: false),
        3 => new(
            ErrorCode.AnotherSessionActive, "Hesap zaten oyunda görünüyor (gateway kodu 3).", Permanent: false, Certain: true, UserAction: false),
        4 => new(
            ErrorCode.ServerUnavailable, "Seçilen sunucu bakımda (gateway kodu 4).", Permanent: false, Certain: true, UserAction: false),
        5 => new(
            ErrorCode.ServerBusy, "Sunucu dolu (gateway kodu 5).", Permanent: false, Certain: true, UserAction: false),
        8 => new(
            ErrorCode.TooManyConnections, $"IP Limit: {IpLimitText} (gateway kodu 8)",
            Permanent: false, Certain: true, UserAction: false),
        15 => new(
            ErrorCode.AccountNotActivated, "Hesap etkin değil veya etkinleştirme sürecinde (gateway kodu 15).", Permanent: true, Certain: true, UserAction: false),
        // Codes 27/28/29: a temporary refusal whose exact meaning is unconfirmed.
        27 or 28 or 29 => new(
            ErrorCode.LoginServerState, $"Giriş sunucusu girişi geçici olarak reddetti (gateway kodu {code}; anlamı doğrulanmadı" +
            (code is 28 or 29 ? ", OasisBot'a göre sunucunun geçici engeli ya da doluluğu" : string.Empty) + ").",
            Permanent: false, Certain: false, UserAction: false),
        42 => LoginBlocked(null),
        43 => new(
            ErrorCode.LoginAttemptLimit, "Aşırı giriş denemesi nedeniyle hesap geçici olarak engellendi (gateway kodu 43); otomatik deneme durduruldu.", Permanent: true, Certain: true, UserAction: false),
        _ => new(
            ErrorCode.LoginFailed, $"Bilinmeyen gateway giriş hata kodu {code}; anlamı doğrulanmadı.", Permanent: false, Certain: false, UserAction: false),
    };

    /// <summary>Maps a non-success game-server (agent) login result code to a session error.</summary>
    public static SessionError AgentAuth(byte code)
    {
        return code switch
        {
            1 => new(
                ErrorCode.GameLoginFailed,
                "Oyun sunucusu girişi reddetti (C9).",
                Permanent: false, Certain: false, UserAction: false),
            2 or 3 => new(
                ErrorCode.GameLoginFailed,
                $"Oyun sunucusu girişi reddetti (C10, kod {code}).",
                Permanent: false, Certain: false, UserAction: false),
            // 4 = full game server, 5 = per-IP connection limit.
            4 => new(ErrorCode.ServerBusy, "Oyun sunucusu dolu (agent kodu 4).", Permanent: false, Certain: true, UserAction: false),
            5 => new(ErrorCode.TooManyConnections, "Bu IP adresi için bağlantı sınırı aşıldı (agent kodu 5).", Permanent: false, Certain: true, UserAction: false),
            _ => new(
                ErrorCode.GameLoginFailed,
                $"Bilinmeyen agent giriş hata kodu {code}; anlamı doğrulanmadı.",
                Permanent: false, Certain: false, UserAction: false),
        };
    }
}
