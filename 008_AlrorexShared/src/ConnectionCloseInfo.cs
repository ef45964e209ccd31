namespace Alrorex.Shared;

/// <summary>
/// Worker'ın sunucu bağlantısının kapandığını GÖZLEMLEDİĞİ an üzerine yazdığı teşhis kaydı.
///
/// Hatanın sunucu/ağ tarafında mı yoksa bizde mi olduğunu <see cref="Initiator"/> alanı ayırt eder.
/// </summary>
public sealed record ConnectionCloseInfo
{
    /// <summary>Gözlemlendiği an (UTC).</summary>
    public DateTime Utc { get; init; }

    /// <summary>Uygulama düzeyinde kapanış türü.</summary>
    public ConnectionCloseKind Kind { get; init; }

    /// <summary>Kapanışı kimin başlattığı.</summary>
    public ConnectionCloseInitiator Initiator { get; init; }

    /// <summary>Kapanışın kısa özeti.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Kapanıştan önceki son GELEN paketin zamanı.</summary>
    public DateTime? LastReceiveUtc { get; init; }

    /// <summary>Kapanıştan önceki son GİDEN paketin zamanı.</summary>
    public DateTime? LastSendUtc { get; init; }

    /// <summary>Son BAŞARILI canlı tutma (0x2002) zamanı.</summary>
    public DateTime? LastKeepAliveUtc { get; init; }

    /// <summary>Kapanıştan önceki son gelen paket kodu — <c>0x300A</c> ise sunucu oturumu kapattığını bildirmiş.</summary>
    public ushort? LastReceivedOpcode { get; init; }

    /// <summary>Kapanıştan önceki son giden paket kodu.</summary>
    public ushort? LastSentOpcode { get; init; }

    /// <summary>Alınan toplam bayt.</summary>
    public long? BytesReceived { get; init; }

    /// <summary>Soket düzeyindeki hatanın metni (ör. <c>ConnectionReset</c>, <c>TimedOut</c>); düzgün kapanmışsa <c>null</c>.</summary>
    public string? SocketError { get; init; }

    /// <summary>Sunucunun gönderdiği okunaklı mesaj; yoksa <c>null</c>.</summary>
    public string? ServerMessage { get; init; }

    /// <summary>Kapanma dışarıdan istendiyse o komutun kimliği; değilse <c>null</c>.</summary>
    public Guid? StopCommandId { get; init; }

    /// <summary>Kapanma dışarıdan istendiyse NEREDEN geldiği — örn. <c>"manager /runs/stop"</c>; değilse <c>null</c>.</summary>
    public string? StopOrigin { get; init; }

    /// <summary>Durdurma isteğinin gerekçesi; yoksa <c>null</c>.</summary>
    public string? StopReason { get; init; }

    /// <summary>Oyuna girildiği an (UTC) — <see cref="Utc"/>'den farkıyla oyunda geçen süre bulunur; oyuna girilmediyse <c>null</c>.</summary>
    public DateTime? InGameSinceUtc { get; init; }

    /// <summary>Diske yazılan teşhis dökümünün yolu.</summary>
    public string? DiagnosticPath { get; init; }

    /// <summary>Bağlantının hedefi (<c>host:port</c>).</summary>
    public string? Endpoint { get; init; }

    /// <summary>Ham teknik ayrıntı (FIN mi RST mi, soketin kendi hata metni).</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// The default arm covers values not listed here, including values that fall outside the enum,
    /// so this never throws.
    /// </summary>
    public static string KindText(ConnectionCloseKind kind) => kind switch
    {
        ConnectionCloseKind.RemoteClosed => "Uzak taraf düzgün kapattı (FIN)",
        ConnectionCloseKind.RemoteReset => "Bağlantı sıfırlandı ya da ağ hatası (RST/soket hatası)",
        ConnectionCloseKind.ServerLogout => "Sunucu oturumu kapattığını bildirdi (0x300A)",
        ConnectionCloseKind.LocalLogout => "Bizim isteğimizle kapandı (Durdur/çıkış)",
        ConnectionCloseKind.LocalError => "Worker hatayla kapattı",
        ConnectionCloseKind.ProxyClosed => "Proxy (SOCKS5) tüneli kapandı",
        _ => "Gözlenemedi",
    };

    /// <summary>
    /// As with KindText, an unlisted or undefined initiator falls back to the default text instead
    /// of throwing.
    /// </summary>
    public static string InitiatorText(ConnectionCloseInitiator initiator) => initiator switch
    {
        ConnectionCloseInitiator.Server => "oyun sunucusu",
        ConnectionCloseInitiator.Network => "ağ/proxy ya da sunucu (ayırt edilemez)",
        ConnectionCloseInitiator.Worker => "Worker (kendi kararı ya da hatası)",
        ConnectionCloseInitiator.Agent => "Agent",
        ConnectionCloseInitiator.Manager => "Manager komutu",
        _ => "bilinmiyor",
    };

    /// <summary>
    /// Kaydın satır satır okunaklı açıklaması.
    /// </summary>
    public IReadOnlyList<string> DescribeLines()
    {
        // The line order is fixed. The byte count uses tr-TR grouping, so 1234567 shows as
        // "1.234.567". The stop line reads "yok" only when origin, id and reason are all null. The
        // command id shows only its first 8 characters.
        var lines = new List<string>
        {
            $"Kapanış: {FormatUtc(Utc)}",
            $"Tür: {Kind} — {KindText(Kind)}",
            $"Başlatan: {Initiator} — {InitiatorText(Initiator)}",
            $"Özet: {Summary}",
            $"Uç: {Endpoint ?? "bilinmiyor"}",
            $"Son gelen veri: {FormatUtc(LastReceiveUtc)}{FormatOpcode(LastReceivedOpcode)}{Gap(LastReceiveUtc)}",
            $"Son giden veri: {FormatUtc(LastSendUtc)}{FormatOpcode(LastSentOpcode)}{Gap(LastSendUtc)}",
            $"Son başarılı canlı tutma (0x2002): {(LastKeepAliveUtc == null ? "yok/bilinmiyor" : FormatUtc(LastKeepAliveUtc) + Gap(LastKeepAliveUtc))}",
            $"Alınan bayt: {BytesReceived?.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) ?? "bilinmiyor"}",
            $"Yerel soket hatası: {SocketError ?? "yok"}",
            $"Sunucu iletisi: {ServerMessage ?? "yok (sunucu açıklama göndermedi)"}",
            $"Durdurma isteği: {(StopOrigin is null && StopCommandId is null && StopReason is null ? "yok" : $"{StopReason ?? "gerekçe yok"}; kaynak: {StopOrigin ?? "belirtilmedi"}; komut {(StopCommandId is null ? "yok" : StopCommandId.Value.ToString()[..8])}")}",
            $"Oyunda: {(InGameSinceUtc is { } from ? $"{FormatUtc(from)} tarihinden beri ({FormatSpan(Utc - from)})" : "oyuna girilmeden kapandı")}",
        };
        // The detail line is added only when the text is non-empty. Adding it here keeps the
        // diagnostic path as the last line.
        if (Detail is { Length: > 0 })
        {
            lines.Add($"Teknik ayrıntı: {Detail}");
        }
        lines.Add($"Teşhis dökümü: {DiagnosticPath ?? "yazılmadı"}");
        return lines;
    }

    /// <summary>
    /// The time is shown in the machine's local zone. Invariant culture keeps the dot and colon
    /// separators fixed whatever the current culture is.
    /// </summary>
    internal static string FormatUtc(DateTime? utc)
        => utc is { } value
            ? value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
            : "bilinmiyor";

    /// <summary>
    /// The leading space lets this follow the timestamp directly. X4 zero-pads, so 10 shows as "
    /// (0x000A)", and null adds nothing.
    /// </summary>
    internal static string FormatOpcode(ushort? opcode)
        => opcode is { } value ? $" (0x{value:X4})" : string.Empty;

    /// <summary>
    /// Each unit is truncated, not rounded. For example, 1 day 2 h 5 min gives "1 g 2 sa 5 dk", and
    /// 90 min gives "1 sa 30 dk 0 sn".
    /// </summary>
    internal static string FormatSpan(TimeSpan span)
    {
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} g {span.Hours} sa {span.Minutes} dk";
        }
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours} sa {span.Minutes} dk {span.Seconds} sn"
            : $"{(int)span.TotalMinutes} dk {span.Seconds} sn";
    }

    private string Gap(DateTime? utc)
    {
        // A missing timestamp, or one later than the close time, adds nothing, so a negative gap
        // is never printed. For example, a close at :05.250 after a receive at :03 gives ",
        // kapanıştan 2.250 sn önce".
        if (utc is not { } value || Utc < value)
        {
            return string.Empty;
        }
        var delta = Utc - value;
        return $", kapanıştan {delta.TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} sn önce";
    }
}
