using System.Text.Json.Serialization;

namespace Alrorex.Shared;

/// <summary>
/// İstemci başına kullanılan vekil sunucu ayarları (sistem geneli vekil değildir).
/// </summary>
public sealed record ProxySettings
{
    /// <summary>
    /// By default Kind is Socks5, Host is empty and Port is 0.
    /// </summary>
    public ProxyKind Kind { get; init; } = ProxyKind.Socks5;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string? Username { get; init; }

    [JsonInclude]
    public string? Password { get; init; }

    /// <summary>
    /// Only Username decides this, and Password may still be empty.
    /// </summary>
    [JsonIgnore]
    public bool HasCredentials => !string.IsNullOrEmpty(Username);

    /// <summary>Vekil kullanmayan doğrudan bağlantı.</summary>
    public static ProxySettings Direct { get; } = new() { Kind = ProxyKind.None };

    /// <summary>
    /// Display never shows Password, and it shows Username only through Mask.
    /// </summary>
    [JsonIgnore]
    public string Display => Kind switch
    {
        ProxyKind.None => "Doğrudan (proxy yok)",
        ProxyKind.Socks5 => $"SOCKS5 {FormatHost(Host)}:{Port}{(HasCredentials ? " (kullanıcı " + Mask(Username!) + ")" : string.Empty)}",
        ProxyKind.HttpConnect => $"HTTP CONNECT {FormatHost(Host)}:{Port}",
        _ => Kind.ToString()
    };

    // Görüntülemede yalnızca ilk iki karakteri bırakır.
    public static string Mask(string value) => value.Length > 2 ? value[..2] + "***" : "**";

    /// <summary>IPv6 adreslerini, port ayırıcısıyla karışmasın diye köşeli paranteze alır.</summary>
    private static string FormatHost(string host) => host.Contains(':') ? "[" + host + "]" : host;

    /// <summary>
    /// The default record ToString would list every property, Password included. Display is used
    /// instead.
    /// </summary>
    public override string ToString() => Display;
}
