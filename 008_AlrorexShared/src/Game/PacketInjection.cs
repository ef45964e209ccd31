using System.Text.Json;

namespace Alrorex.Shared.Game;

/// <summary>
/// Elle paket gönderimi için bu bilgisayara özgü geliştirici geçidi ve gönderilecek paketlerin denetimi.
/// </summary>
public static class PacketInjection
{
    /// <summary>
    /// Elle gönderilebilecek paket verisinin üst sınırı (bayt).
    /// </summary>
    public const int MaxDataLength = 4096;

    /// <summary>Geliştirici ayar dosyası (AppPaths.Root altındaki gelistirici.json).</summary>
    public static string FlagPath => Path.Combine(AppPaths.Root, "gelistirici.json");

    /// <summary>
    /// Ayar dosyasında "PaketGonderimi" true ise elle paket gönderimi bu bilgisayarda açıktır.
    /// Dosya yoksa, okunamıyorsa ya da bozuksa kapalı sayılır.
    /// </summary>
    public static bool IsEnabledHere()
    {
        try
        {
            // A missing file means disabled.
            if (!File.Exists(FlagPath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(FlagPath));
            // Only the JSON literal true enables sending; "true" or 1 do not.
            return doc.RootElement.TryGetProperty("PaketGonderimi", out var el)
                && el.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces the whole file, so any other keys in it are dropped. "Aciklama" is only a note and
    /// is never read back.
    /// </summary>
    public static void SetEnabledHere(bool enabled)
    {
        // Creates the folder first so the write works on a fresh machine.
        Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!);
        File.WriteAllText(FlagPath, JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["PaketGonderimi"] = enabled,
            ["Aciklama"] = "Paket Aracı: elle ham paket gönderimi (geliştirici). Yalnız bu bilgisayardaki worker için geçerlidir.",
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Opcode 0, engelli opcode'lar (giriş, el sıkışma, çıkış ve karakter yönetimi) ve
    /// <see cref="MaxDataLength"/>'i aşan veri için hata metni döndürür; geçerliyse null.</summary>
    public static string? Validate(ushort opcode, int dataLength)
    {
        // Checks run in this order and only the first failure is reported.
        if (opcode == 0) return "Opcode 0 geçersiz.";
        if (Blocked.Contains(opcode))
            return $"0x{opcode:X4} ({PacketNames.Describe(opcode, false)}) elle gönderilemez: giriş, el sıkışma, çıkış ve karakter yönetimi paketleri engelli.";
        // Exactly MaxDataLength bytes is allowed; 4097 is rejected.
        if (dataLength > MaxDataLength) return $"Veri {dataLength} bayt; en çok {MaxDataLength} bayt gönderilebilir.";
        return null;
    }

    public static readonly IReadOnlySet<ushort> Blocked = new HashSet<ushort>
    {
        0x5000, 0x9000, 0x2001, 0x2110, 0x6100, 0x6101, 0x6102, 0x610A, 0x6103, 0x6117, 0x6118,
        0x610F, 0x6323,
        0x7001, 0x7005, 0x7006, 0x7007, 0x3012, 0x34B6,
    };
}
