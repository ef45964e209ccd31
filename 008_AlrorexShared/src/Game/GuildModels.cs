/*
 * Immutable view records carry guild member, guild storage and social invite values to a display
 * layer. Positional fields hold the raw values, and init-only properties add an optional region
 * name, model code, timestamp and raw bytes. JsonIgnore properties derive text on each read,
 * partly through GuildText, and are left out of JSON serialization. ToolTipText assembles these
 * into one multi-line summary.
 */
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Game;

public sealed record GuildMemberView(
    uint CharId,
    string Name,
    byte ClassCode,
    byte Level,
    uint GpDonation,
    uint Permission,
    uint Contribution,
    uint WarKills,
    uint WarDeaths,
    string Nickname,
    uint ModelId,
    byte SiegeAuthority,
    ushort Region,
    bool Offline,
    bool IsSelf)
{
    public string RegionName { get; init; } = "";
    public string ModelCode { get; init; } = "";
    public DateTime? RegionUtc { get; init; }
    public string ExtraRaw { get; init; } = "";   // <= bu sürümde anlamı doğrulanmadı, olduğu gibi taşınır

    [JsonIgnore] public string ClassText => GuildText.Class(ClassCode);
    [JsonIgnore] public string PermissionText => GuildText.Permissions(Permission);
    /// <summary>
    /// IsSelf is checked before Offline, so the player's own entry never reads as offline.
    /// </summary>
    [JsonIgnore] public string OnlineText => IsSelf ? "siz (oyunda)" : Offline ? "çevrimdışı" : "çevrimiçi";

    /// <summary>
    /// Region 0 shows a dash. Otherwise a known RegionName wins, else the number is shown: Region
    /// 12 with no name gives "bölge 12".
    /// </summary>
    [JsonIgnore]
    public string LocationText => Region == 0
        ? "—"
        : RegionName.Length > 0
            ? RegionName
            : $"bölge {Region}";

    [JsonIgnore]
    public string ToolTipText
    {
        get
        {
            // ModelId falls back with invariant culture so the digits ignore local formatting. A
            // RegionUtc value adds a local time of day to the location; without it, the suffix
            // marks the position as the last one from when the guild data arrived.
            List<string> lines =
            [
                $"{Name} · karakter kimliği {CharId}",
                $"Rol: {ClassText} (kod {ClassCode}) · seviye {Level} (guild verisindeki)",
                $"Yetkiler: {PermissionText} (0x{Permission:X8})",
                $"GP bağışı {GpDonation:N0} · katkı {Contribution:N0} · guild savaşı {WarKills}/{WarDeaths}",
                "Lakap: " + (Nickname.Length > 0 ? Nickname : "yok") +
                " · kale yetkisi: " + GuildText.Siege(SiegeAuthority),
                "Model: " + (ModelCode.Length > 0
                    ? ModelCode
                    : ModelId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                "Konum: " + LocationText +
                (RegionUtc is { } t ? $" (0x38F5, {t.ToLocalTime():HH:mm:ss})" : " (guild verisi geldiğindeki son konum)")
            ];
            lines.Add(IsSelf
                ? "Durum: siz. Girişte sunucu kendi kaydınızı 'çevrimdışı' gönderir (veri dünyaya girmeden hazırlanır)."
                : "Durum: " + OnlineText + " — guild verisinin geldiği andaki değer (oturum içi giriş/çıkış güncellemesinin biçimi doğrulanmadı).");

            // The raw-bytes line is appended only when ExtraRaw is non-empty.
            if (ExtraRaw.Length > 0)
            {
                lines.Add("Anlamı doğrulanmamış ALROREX baytları (ham): " + ExtraRaw);
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}

public sealed record GuildStorageView(
    ulong Gold,
    int Capacity,
    IReadOnlyList<ItemView> Items);

public sealed record SocialInviteView(
    DateTime Utc,
    byte Type,
    uint InviterUid,
    string InviterName,
    string Response)
{
    /// <summary>
    /// Utc is converted to local time on every read; nothing is cached.
    /// </summary>
    [JsonIgnore] public DateTime Local => Utc.ToLocalTime();
    [JsonIgnore] public string TypeText => GuildText.InviteType(Type);
}
