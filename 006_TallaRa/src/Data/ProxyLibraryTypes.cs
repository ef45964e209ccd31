/*
 * Holds the proxy library model and the rules for which proxy protocols can be bound to an
 * account. ProxyCapabilities decides login eligibility and converts between the library's
 * ProxyProtocol and the profile's ProxyKind. ProxyLibraryEntry stores a saved proxy and builds its
 * display text through those helpers. ProxyDraft carries editor values, and ProxySaveResult
 * reports the outcome of a save.
 */
using System.Globalization;
using Alrorex.Shared;

namespace TallaRa.Data;

/// <summary>Kaydedilmiş proxy'ler için yardımcı/politika bilgisi.</summary>
public static class ProxyCapabilities
{
    /// <summary>Düzenleyicide sunulan proxy protokolleri; yalnız girişte işe yarayanlar (SOCKS5).</summary>
    public static IReadOnlyList<ProxyProtocol> EditorProtocols { get; } =
        Enum.GetValues<ProxyProtocol>().Where(CanLogin).ToArray();

    /// <summary>
    /// Only SOCKS5 passes, so this check alone filters EditorProtocols and drives LoginBlockReason.
    /// </summary>
    public static bool CanLogin(ProxyProtocol protocol) => protocol == ProxyProtocol.Socks5;

    public static string Display(ProxyProtocol protocol) => protocol switch
    {
        ProxyProtocol.Socks5 => "SOCKS5",
        ProxyProtocol.Socks4 => "SOCKS4",
        ProxyProtocol.HttpConnect => "HTTP CONNECT",
        _ => protocol.ToString(),
    };

    /// <summary>Hesaba atanamama nedeni; atanabilirse boş string.</summary>
    public static string LoginBlockReason(ProxyProtocol protocol) =>
        CanLogin(protocol) ? string.Empty :
        $"{Display(protocol)} hesaba atanamaz: giriş motoru bu sürümde yalnız SOCKS5 proxy ile bağlanır.";

    /// <summary>
    /// Null means the profile side has no matching kind. Socks4 is looked up by name, so it maps
    /// only if ProxyKind defines a member called Socks4.
    /// </summary>
    public static ProxyKind? ToProfileKind(ProxyProtocol protocol) => protocol switch
    {
        ProxyProtocol.Socks5 => ProxyKind.Socks5,
        ProxyProtocol.HttpConnect => ProxyKind.HttpConnect,
        // ProxyKind.Socks4 yok; ileride eklenirse tek atamayla bağlanır.
        ProxyProtocol.Socks4 => Enum.TryParse("Socks4", out ProxyKind kind) ? kind : null,
        _ => null,
    };

    /// <summary>
    /// This is the reverse of ToProfileKind. None gives null, and any other kind maps to Socks4
    /// only when its name is exactly "Socks4".
    /// </summary>
    public static ProxyProtocol? FromProfileKind(ProxyKind kind) => kind switch
    {
        ProxyKind.Socks5 => ProxyProtocol.Socks5,
        ProxyKind.HttpConnect => ProxyProtocol.HttpConnect,
        ProxyKind.None => null,
        _ => kind.ToString() == "Socks4" ? ProxyProtocol.Socks4 : null,
    };
}

/// <summary>Son test kaydı.</summary>
public sealed record ProxyTestRecord(
    DateTime Utc, bool Ok, long? TotalMs, string? ErrorKind, string Summary);

/// <summary>Proxy kütüphanesindeki tek proxy. Şifre DPAPI bloğunda; düz metin yalnız düzenleyici oturumunda.</summary>
public sealed record ProxyLibraryEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public ProxyProtocol Protocol { get; init; }
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string? Username { get; init; }
    /// <summary>
    /// This is the encrypted password blob. HasPassword counts only a non-empty array.
    /// </summary>
    public byte[]? PasswordProtected { get; init; }
    /// <summary>
    /// Timestamps are kept as strings rather than DateTime values.
    /// </summary>
    public string CreatedUtc { get; init; } = string.Empty;
    public string UpdatedUtc { get; init; } = string.Empty;
    public ProxyTestRecord? LastTest { get; init; }

    public bool HasCredentials => !string.IsNullOrEmpty(Username);
    public bool HasPassword => PasswordProtected is { Length: > 0 };
    public string ProtocolText => ProxyCapabilities.Display(Protocol);
    /// <summary>
    /// For example, host "::1" with port 1080 gives "[::1]:1080", and "example.org" with 8080 gives
    /// "example.org:8080".
    /// </summary>
    public string Address => FormatAddress(Host, Port);
    public string MaskedUser => HasCredentials ? ProxySettings.Mask(Username) : string.Empty;
    public string Display => ProtocolText + " " + Address +
                             (HasCredentials ? " (kullanıcı " + MaskedUser + ")" : string.Empty);

    /// <summary>IPv6 sabiti "[host]:port"; çıplak IPv6 aynı uç gibi okunmasın.</summary>
    public static string FormatAddress(string host, int port) =>
        host.Contains(':') ? "[" + host + "]:" + port.ToString(CultureInfo.InvariantCulture)
                           : host + ":" + port.ToString(CultureInfo.InvariantCulture);

    public override string ToString() => Name + " — " + Display;
}

/// <summary>Hesaba proxy atama düzenleyicisine değer taşıma biçimi (şifre düz metin; yalnız gösterim).</summary>
public sealed record ProxyDraft
{
    public string Name { get; init; } = string.Empty;
    public ProxyProtocol Protocol { get; init; } = ProxyProtocol.HttpConnect;
    public string Host { get; init; } = string.Empty;
    /// <summary>
    /// The port is kept as raw text, so an unparsed or invalid value can sit in the draft.
    /// </summary>
    public string Port { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// Defaults to true, so a new draft starts without credentials.
    /// </summary>
    public bool NoCredentials { get; init; } = true;

    /// <summary>
    /// Username and Password are left out of this text.
    /// </summary>
    public override string ToString() => $"{Name} {ProxyCapabilities.Display(Protocol)} {Host}:{Port}";
}

/// <summary>Kütüphaneye kaydetme sonucu; Errors doluysa işlem yapılmamış sayılmalı.</summary>
public sealed record ProxySaveResult(
    ProxyLibraryEntry? Entry,
    IReadOnlyList<string> Errors,
    IReadOnlyList<ProfileRecord> UpdatedProfiles)
{
    /// <summary>
    /// Both are required: a result with an entry but any error still counts as failed.
    /// </summary>
    public bool Ok => Entry is not null && Errors.Count == 0;
    /// <summary>
    /// This is not set through the constructor, and Fail leaves it empty.
    /// </summary>
    public IReadOnlyList<string> SkippedDiverged { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Entry is null here, so Ok is false even when no errors are passed.
    /// </summary>
    internal static ProxySaveResult Fail(params string[] errors) =>
        new(null, errors, Array.Empty<ProfileRecord>());
}
