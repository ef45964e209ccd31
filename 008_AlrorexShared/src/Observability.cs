/*
 * Gives login stages Turkish labels and defines immutable records for per-stage timings, server
 * list entries, characters, session errors and verified character snapshots. Each Display property
 * builds a user-facing string from the record's fields. StageText is left out of JSON output,
 * while Display, also computed, is still written.
 */
using System;
using System.Text.Json.Serialization;

namespace Alrorex.Shared;

public static class LoginStageText
{
    /// <summary>
    /// Stages without a case fall back to their enum name.
    /// </summary>
    public static string ToTurkish(this LoginStage stage) => stage switch
    {
        LoginStage.ManagerCommand => "Manager komutu",
        LoginStage.AgentQueue => "Agent giriş kuyruğu",
        LoginStage.WorkerStart => "Worker hazırlığı",
        LoginStage.GameData => "Oyun verisi",
        LoginStage.ProxyTcp => "Proxy TCP bağlantısı",
        LoginStage.ProxyAuth => "Proxy kimlik doğrulaması",
        LoginStage.ProxyTunnel => "Proxy tüneli (gateway)",
        LoginStage.DirectTcp => "Doğrudan TCP bağlantısı",
        LoginStage.GatewayHandshake => "Gateway el sıkışması",
        LoginStage.VersionCheck => "Sürüm kontrolü",
        LoginStage.ServerList => "Sunucu listesi",
        LoginStage.Authentication => "Hesap doğrulaması",
        LoginStage.SecondaryPassword => "İkincil şifre",
        LoginStage.ServerQueue => "Sunucu giriş sırası",
        LoginStage.AgentConnect => "Oyun sunucusuna geçiş",
        LoginStage.AgentAuth => "Oyun sunucusu kimliği",
        LoginStage.CharacterList => "Karakter listesi",
        LoginStage.CharacterSelect => "Karakter seçimi",
        LoginStage.WorldData => "Dünya/karakter verisi",
        LoginStage.WorldConfirm => "Oyunda doğrulaması",
        LoginStage.NetworkTotal => "Toplam (ağ)",
        _ => stage.ToString()
    };
}

public sealed record StageTiming(
    LoginStage Stage,
    long StartMs,
    long DurationMs,
    string? Note = null)
{
    [JsonIgnore]
    public string StageText => LoginStageText.ToTurkish(Stage);
    /// <summary>
    /// For example, AgentQueue with DurationMs 1234 and Note "retry" gives "Agent giriş kuyruğu:
    /// 1,234 ms (retry)". N0 uses the current culture's group separator, so a Turkish culture shows
    /// "1.234".
    /// </summary>
    public string Display => $"{LoginStageText.ToTurkish(Stage)}: {DurationMs:N0} ms" + (Note is null ? string.Empty : " (" + Note + ")");
}

public sealed record ServerEntry(ushort Id, string Name, byte StatusCode, string StatusText, bool Online);

public sealed record CharacterInfo(string Name, byte Level, bool PendingDeletion)
{
    /// <summary>
    /// For example, Name "Hero", Level 7 and PendingDeletion true give "Hero (Lv 7) — silinme
    /// sürecinde".
    /// </summary>
    public string Display => $"{Name} (Lv {Level})" + (PendingDeletion ? " — silinme sürecinde" : string.Empty);
}

/// <summary>
/// Certain defaults to true, so only errors built with Certain false get the "likely cause" suffix
/// in Display. Permanent and UserAction are only carried here and do not affect Display.
/// </summary>
public sealed record SessionError(ErrorCode Code, string Message, bool Permanent, bool Certain = true, bool UserAction = false)
{
    public string Display => Certain ? Message : Message + " (olası neden; kesinleşmedi)";
}

/// <summary>
/// VerifiedUtc's DateTimeKind is not checked, so callers must pass a UTC value themselves.
/// </summary>
public sealed record CharacterSnapshot(
    string Server,
    string Name,
    byte Level,
    uint ModelId,
    DateTime VerifiedUtc,
    string Evidence);
