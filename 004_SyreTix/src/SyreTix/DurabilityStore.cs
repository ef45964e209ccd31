using System.Text;
using System.Text.Json;
using Alrorex.GameData;
using Alrorex.Shared;

namespace SyreTix;

/// <summary>
/// Profilin öğrenilmiş dayanıklılık azamileri: oturumlar arasında veri kökündeki
/// <c>state/durability-PROFİL.json</c> dosyasında tutulur.
/// </summary>
internal sealed class DurabilityStore(string profileKey) : IDurabilityMemory
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath { get; } = Path.Combine(AppPaths.Root, "state", $"durability-{profileKey}.json");

    /// <summary>Dosya yoksa ya da okunamazsa boş: azamiler yeniden öğrenilir.</summary>
    public IReadOnlyDictionary<string, LearnedDurability> Load()
    {
        if (!File.Exists(FilePath)) return new Dictionary<string, LearnedDurability>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, LearnedDurability>>(File.ReadAllText(FilePath, Encoding.UTF8), Json) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, LearnedDurability>();
        }
    }

    public void Save(string key, LearnedDurability value)
    {
        var all = new Dictionary<string, LearnedDurability>(Load()) { [key] = value };
        // Dünyanın paket işleyişinde çağrılır: yazılamayan dosya oturumu düşürmez, azami bu oturumda bilinir.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = $"{FilePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
            File.Move(temp, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
