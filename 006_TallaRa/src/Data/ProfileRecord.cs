/*
 * Holds a stored login profile whose passwords are kept as protected byte arrays, and turns it
 * into a SessionProfile by unprotecting them through SecretProtector. Only the game password must
 * unprotect successfully, or the conversion throws. The secondary and proxy passwords are optional
 * and end up null when empty. Proxy details come from ProxyWithoutPassword, and the conversion
 * adds the proxy password to that value with a with-expression.
 */
using Microsoft.Data.Sqlite;
using Alrorex.Shared;

namespace TallaRa.Data;

/// <summary>
/// Kalıcı profil kaydı. Şifreler Windows DPAPI ile iç içe korunmuş olarak tutulur — bu makinede
/// ve yalnızca bu Windows kullanıcısı açabilir; düz metin hiçbir zaman veritabanına yazılmaz.
/// </summary>
public sealed record ProfileRecord
{
    /// <summary>
    /// A new Guid is generated for each instance unless the initializer sets one, so a loaded
    /// record must supply its stored Id to keep ProfileId stable.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public Guid? ComputerId { get; init; }
    public string Group { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public byte[]? PasswordProtected { get; init; }
    public byte[]? SecondaryProtected { get; init; }
    public string ServerName { get; init; } = string.Empty;
    public string CharacterName { get; init; } = string.Empty;
    public string SilkroadDirectory { get; init; } = @"C:\Program Files (x86)\SilkroadTR";
    public int DivisionIndex { get; init; }

    public ProxyKind ProxyKind { get; init; } = ProxyKind.Socks5;
    public string ProxyHost { get; init; } = string.Empty;
    public int ProxyPort { get; init; }
    public string? ProxyUser { get; init; }
    public byte[]? ProxyPasswordProtected { get; init; }

    public ConnectionMode Mode { get; init; }
    public bool ReloginEnabled { get; init; } = true;
    /// <summary>
    /// These relogin values are copied unchanged into ReloginPolicy, so a profile left at its
    /// defaults gets a 15 second base delay, a 600 second cap and 10 attempts.
    /// </summary>
    public int ReloginBaseSeconds { get; init; } = 15;
    public int ReloginMaxDelaySeconds { get; init; } = 600;
    public int ReloginMaxAttempts { get; init; } = 10;
    public int KeepAliveSeconds { get; init; } = 10;
    /// <summary>
    /// ToSessionProfile passes this value to ProfileRevision with the null-forgiving operator,
    /// which does no check, so a null here reaches the session as null.
    /// </summary>
    public string? UpdatedUtc { get; init; }

    /// <summary>
    /// Koordinasyon taslağı/Manager-Agent test profili mi?
    /// </summary>
    public bool IsSimulation { get; init; }

    /// <summary>Start-All toplu programından yerel olarak hariç tutma.</summary>
    public bool ExcludeFromStartAll { get; init; }

    /// <summary>Şifreler düz metin olarak dışarı verilmez; kullanıma yalnız <see cref="ToSessionProfile"/> üzerinden geçilir.</summary>
    public ProxySettings ProxyWithoutPassword =>
        ProxyKind == ProxyKind.None ? ProxySettings.Direct
        : new ProxySettings { Kind = ProxyKind, Host = ProxyHost, Port = ProxyPort, Username = ProxyUser };

    /// <summary>Korunmuş alanları çözerek bir oturum başlat komutu üretir. Yanlış bilgisayar/kullanıcı kombinasyonunda DPAPI açamaz.</summary>
    public SessionProfile ToSessionProfile(string computerName)
    {
        // The game password is the one secret whose failure stops the conversion; the exception
        // message begins with the profile Name.
        if (!SecretProtector.TryUnprotect(PasswordProtected, out var password))
        {
            throw new InvalidOperationException(
                Name + ": oyun parolası çözülemedi (başka Windows kullanıcısı/bilgisayarında korunmuş olabilir).");
        }
        // The results of these two calls are ignored, and an empty or null output becomes null
        // further down.
        SecretProtector.TryUnprotect(SecondaryProtected, out var secondary);
        SecretProtector.TryUnprotect(ProxyPasswordProtected, out var proxyPassword);
        return new SessionProfile
        {
            ProfileId = Id,
            ProfileName = Name,
            ComputerName = computerName,
            Username = Username,
            Password = password,
            SecondaryPassword = string.IsNullOrEmpty(secondary) ? null : secondary,
            ServerName = ServerName,
            CharacterName = CharacterName,
            SilkroadDirectory = SilkroadDirectory,
            DivisionIndex = DivisionIndex,
            Proxy = ProxyWithoutPassword with { Password = string.IsNullOrEmpty(proxyPassword) ? null : proxyPassword },
            Mode = Mode,
            Relogin = new ReloginPolicy
            {
                Enabled = ReloginEnabled,
                BaseDelaySeconds = ReloginBaseSeconds,
                MaxDelaySeconds = ReloginMaxDelaySeconds,
                MaxAttempts = ReloginMaxAttempts,
            },
            KeepAliveSeconds = KeepAliveSeconds,
            ProfileRevision = UpdatedUtc!,
            IsSimulation = IsSimulation,
        };
    }
}
