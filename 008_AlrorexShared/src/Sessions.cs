namespace Alrorex.Shared;

/// <summary>
/// Günlük düzeyleri, önemine göre sıralı: karşılaştırma (<c>level &gt;= LogLevel.Warning</c>) bu sıraya dayanır.
/// </summary>
public enum LogLevel
{
    Verbose,
    Debug,
    Info,
    Warning,
    Error
}

/// <summary>Oyun bağlantısının vekil türü; None doğrudan bağlantıdır.</summary>
public enum ProxyKind
{
    None,
    Socks5,
    HttpConnect
}

/// <summary>Hesabın bağlanma biçimi (Manager kaydında tutulur, oturuma taşınır).</summary>
public enum ConnectionMode
{
    WithManagerPage
}

/// <summary>
/// Giriş aşamaları; etiketleri <see cref="LoginStageText"/> verir. Zamanlar bu aşamalarla
/// <see cref="StageTiming"/> olarak kaydedilir.
/// </summary>
public enum LoginStage
{
    ManagerCommand,
    AgentQueue,
    WorkerStart,
    GameData,
    ProxyTcp,
    ProxyAuth,
    ProxyTunnel,
    DirectTcp,
    GatewayHandshake,
    VersionCheck,
    ServerList,
    Authentication,
    SecondaryPassword,
    ServerQueue,
    AgentConnect,
    AgentAuth,
    CharacterList,
    CharacterSelect,
    WorldData,
    WorldConfirm,
    NetworkTotal
}

/// <summary>Uygulama düzeyinde bağlantı kapanış türü; Unknown kapanışın gözlenemediğidir.</summary>
public enum ConnectionCloseKind
{
    Unknown,
    RemoteClosed,
    RemoteReset,
    ServerLogout,
    LocalLogout,
    LocalError,
    ProxyClosed
}

/// <summary>Kapanışı kimin başlattığı.</summary>
public enum ConnectionCloseInitiator
{
    Unknown,
    Server,
    Network,
    Worker,
    Agent,
    Manager
}

/// <summary>Kopunca yeniden giriş kuralı: taban gecikmeden başlayıp her denemede ikiye katlanır.</summary>
public sealed record ReloginPolicy
{
    public bool Enabled { get; init; } = true;
    public int BaseDelaySeconds { get; init; } = 15;
    public int MaxDelaySeconds { get; init; } = 600;
    /// <summary>Sıfır ya da altı sınırsız deneme demektir.</summary>
    public int MaxAttempts { get; init; } = 10;
}

/// <summary>
/// Bir oyun oturumunun tam tanımı: Manager'dan Agent'a, Agent'tan Worker'a (<c>WorkerStartMessage</c>) gider.
/// Parolalar yalnız bu kayıtta düz metindir; günlüklerde <see cref="SecretValues"/> ile maskelenir.
/// </summary>
public sealed record SessionProfile
{
    public Guid ProfileId { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public string ComputerName { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? Password { get; init; }
    public string? SecondaryPassword { get; init; }
    public string ServerName { get; init; } = string.Empty;
    /// <summary>Boşsa karakter Manager'dan seçilir.</summary>
    public string CharacterName { get; init; } = string.Empty;
    public string SilkroadDirectory { get; init; } = string.Empty;
    public int DivisionIndex { get; init; }
    public ProxySettings Proxy { get; init; } = ProxySettings.Direct;
    public ConnectionMode Mode { get; init; }
    public ReloginPolicy Relogin { get; init; } = new();
    public int KeepAliveSeconds { get; init; } = 10;
    public bool IsSimulation { get; init; }
    /// <summary>Manager kaydının sürümü; durumda geri gelir, hangi kayıtla başlatıldığını gösterir.</summary>
    public string? ProfileRevision { get; init; }
    /// <summary>Oturum açılınca uygulanacak bot ayarları (JSON); yoksa null.</summary>
    public string? BotSettingsJson { get; init; }

    /// <summary>Profildeki sorunlar; boş liste geçerli demektir.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(ProfileName)) errors.Add("Profil adı boş.");
        if (string.IsNullOrWhiteSpace(ComputerName)) errors.Add("Bilgisayar adı boş.");
        if (string.IsNullOrWhiteSpace(Username)) errors.Add("Kullanıcı adı boş.");
        if (string.IsNullOrEmpty(Password)) errors.Add("Oyun parolası yok.");
        if (string.IsNullOrWhiteSpace(ServerName)) errors.Add("Sunucu adı boş.");
        if (string.IsNullOrWhiteSpace(SilkroadDirectory)) errors.Add("Oyun klasörü boş.");
        if (DivisionIndex < 0) errors.Add("Bölüm sırası negatif olamaz.");
        if (Proxy is null) errors.Add("Proxy ayarı yok.");
        else if (Proxy.Kind != ProxyKind.None)
        {
            if (string.IsNullOrWhiteSpace(Proxy.Host)) errors.Add("Proxy adresi boş.");
            if (Proxy.Port is < 1 or > 65535) errors.Add($"Proxy portu 1–65535 olmalı (şu an {Proxy.Port}).");
        }
        if (KeepAliveSeconds is < 1 or > 300) errors.Add($"Canlı tutma aralığı 1–300 sn olmalı (şu an {KeepAliveSeconds}).");
        if (Relogin is null) errors.Add("Yeniden giriş ayarı yok.");
        else if (Relogin.BaseDelaySeconds < 1 || Relogin.MaxDelaySeconds < Relogin.BaseDelaySeconds)
            errors.Add("Yeniden giriş gecikmesi: taban en az 1 sn, üst sınır tabandan küçük olamaz.");
        return errors;
    }

    /// <summary>Günlüklerde maskelenecek gizli değerler (boş olmayan parolalar).</summary>
    public IEnumerable<string> SecretValues()
    {
        if (!string.IsNullOrEmpty(Password)) yield return Password;
        if (!string.IsNullOrEmpty(SecondaryPassword)) yield return SecondaryPassword;
        if (!string.IsNullOrEmpty(Proxy?.Password)) yield return Proxy.Password;
    }
}
