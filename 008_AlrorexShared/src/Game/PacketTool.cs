/*
 * Holds the packet list's view filter and the packet tool's settings stored as indented JSON.
 * PacketFilter.Matches checks notes, then direction, then the opcode list, then a byte-aligned hex
 * search through PacketHex. PacketToolSettings reads and writes a file under AppPaths.Manager.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Game;

/// <summary>Paket listesi için görünüm süzgeci: yön, opcode listesi (göster/gizle) ve bayt
/// sınırına hizalı hex araması.</summary>
public sealed record PacketFilter(
    bool ShowClient,
    bool ShowServer,
    PacketFilterMode Mode,
    IReadOnlySet<ushort> Opcodes,
    string HexSearch = null,
    bool ShowNotes = true)
{
    /// <summary>
    /// Shows both directions and, being Hide mode with an empty list, hides no opcode; notes stay
    /// visible.
    /// </summary>
    public static PacketFilter All { get; } = new(true, true, PacketFilterMode.Hide, new HashSet<ushort>());

    /// <summary>Not satırları opcode taşımaz; yalnız ShowNotes açıkken ve hex araması boşken
    /// görünür.</summary>
    public bool Matches(PacketRecord r)
    {
        // Notes return before every other check, so direction and opcode settings never hide them.
        // Any non-empty HexSearch hides them, even one that fails to parse.
        if (r.IsNote)
            return ShowNotes && string.IsNullOrEmpty(HexSearch);
        if (r.FromServer ? !ShowServer : !ShowClient)
            return false;
        var listed = Opcodes.Contains(r.Opcode);
        if (Mode == PacketFilterMode.Hide ? listed : !listed)
            return false;
        var needle = NormalizedSearch;
        // A search that is empty or fails to parse normalizes to null and filters nothing.
        return needle is not { Length: > 0 } || PacketHex.ContainsAligned(r.Hex, needle);
    }

    /// <summary>
    /// Reparsed on every call. Convert.ToHexString yields uppercase digits without separators, the
    /// form ContainsAligned searches for in record hex.
    /// </summary>
    private string NormalizedSearch =>
        HexSearch is { Length: > 0 } value
        && PacketHex.TryParse(value, out var bytes, out _)
        && bytes.Length > 0
            ? Convert.ToHexString(bytes)
            : null;
}

/// <summary>Paket aracının diskte saklanan ayarları.</summary>
public sealed record PacketToolSettings
{
    public bool ShowClient { get; init; } = true;
    public bool ShowServer { get; init; } = true;
    public PacketFilterMode Mode { get; init; } = PacketFilterMode.Show;

    public IReadOnlyList<ushort> Opcodes { get; init; } = [];

    public string PhbotFolder { get; init; }

    public static string FilePath => Path.Combine(AppPaths.Manager, "paket-araci.json");

    /// <summary>Dosya yoksa, okunamıyorsa ya da bozuksa varsayılan ayarları döndürür.</summary>
    public static PacketToolSettings Load()
    {
        try
        {
            // A JSON literal null deserializes to null and is replaced by defaults. Exceptions
            // other than the three caught types propagate.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<PacketToolSettings>(File.ReadAllText(FilePath)) ?? new PacketToolSettings()
                : new PacketToolSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new PacketToolSettings();
        }
    }

    public void Save()
    {
        // The directory is created first so the first save succeeds; WriteAllText then replaces
        // the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
