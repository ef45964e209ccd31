using System.Globalization;
using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>Bir proxy satırının ayrıştırma sonucu. <see cref="MaskedInput"/> satırın parolası gizlenmiş hâlidir.</summary>
public sealed record ProxyLineResult(int Index, bool Success, string Error, ProxySettings? Proxy, string MaskedInput);

/// <summary>
/// Yapıştırılan proxy satırlarını okur. Biçimler: <c>host:port</c>, <c>host:port:kullanıcı:parola</c>,
/// <c>kullanıcı:parola@host:port</c>, önlerinde isteğe bağlı <c>socks5://</c> (socks5h, socks) ya da
/// <c>http://</c>; IPv6 adresi köşeli parantez içinde yazılır. Şema yoksa tür <c>defaultKind</c> olur.
/// </summary>
public static class ProxyLineParser
{
    private const string Formats = "beklenen biçim host:port, host:port:kullanıcı:parola ya da socks5://kullanıcı:parola@host:port";

    /// <param name="index">Satırın numarası; sonuçta olduğu gibi döner.</param>
    public static ProxyLineResult ParseLine(string text, int index, ProxyKind defaultKind)
    {
        var line = (text ?? string.Empty).Trim();
        var scheme = string.Empty;
        var rest = line;
        var sep = line.IndexOf("://", StringComparison.Ordinal);
        if (sep >= 0)
        {
            scheme = line[..(sep + 3)];
            rest = line[(sep + 3)..].TrimEnd('/');
        }

        string hostPort;
        string? user = null, password = null;
        string masked;
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            var info = rest[..at];
            hostPort = rest[(at + 1)..];
            var colon = info.IndexOf(':');
            user = colon < 0 ? info : info[..colon];
            password = colon < 0 ? null : info[(colon + 1)..];
            masked = scheme + user + (password is null ? string.Empty : ":***") + "@" + hostPort;
        }
        else
        {
            // host:port[:kullanıcı:parola]; parola iki nokta içerebilir.
            var close = rest.StartsWith('[') ? rest.IndexOf(']') : -1;
            var parts = close > 0
                ? [rest[..(close + 1)], .. rest[(close + 1)..].TrimStart(':').Split(':', 3)]
                : rest.Split(':', 4);
            hostPort = parts.Length >= 2 ? parts[0] + ":" + parts[1] : rest;
            masked = scheme + (parts.Length > 2 ? hostPort + ":" + (parts.Length > 3 ? parts[2] + ":***" : "***") : rest);
            if (parts.Length == 3)
            {
                return Fail(index, "kullanıcı adından sonra parola yok; " + Formats + ".", masked);
            }

            if (parts.Length == 4)
            {
                user = parts[2];
                password = parts[3];
            }
        }

        if (line.Length == 0)
        {
            return Fail(index, "satır boş.", masked);
        }

        ProxyKind kind;
        switch (scheme.Length == 0 ? string.Empty : scheme[..^3].ToLowerInvariant())
        {
            case "":
                kind = defaultKind;
                break;
            case "socks5" or "socks5h" or "socks":
                kind = ProxyKind.Socks5;
                break;
            case "http":
                kind = ProxyKind.HttpConnect;
                break;
            default:
                return Fail(index, $"desteklenmeyen proxy türü '{scheme[..^3]}' (yalnız socks5 ve http).", masked);
        }

        var portAt = hostPort.LastIndexOf(':');
        var host = portAt > 0 ? hostPort[..portAt].Trim('[', ']') : hostPort;
        var portText = portAt > 0 ? hostPort[(portAt + 1)..] : string.Empty;
        if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            return Fail(index, $"proxy adresi geçersiz ('{host}'); " + Formats + ".", masked);
        }

        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            return Fail(index, portText.Length == 0 ? "port yok; " + Formats + "." : $"port 1–65535 arasında olmalı ('{portText}').", masked);
        }

        var proxy = new ProxySettings
        {
            Kind = kind,
            Host = host,
            Port = port,
            Username = string.IsNullOrEmpty(user) ? null : user,
            Password = string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) ? null : password,
        };
        return new ProxyLineResult(index, true, string.Empty, proxy, masked);
    }

    private static ProxyLineResult Fail(int index, string error, string masked) => new(index, false, error, null, masked);
}
