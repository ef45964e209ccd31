using System.Text;
using System.Text.Json;
using Alrorex.Engine.Game;
using Alrorex.Shared;

namespace SyreTix;

/// <summary>
/// Profilin kalıcı istatistik toplamı: worker ve oturumlar arasında veri kökündeki
/// <c>state/stats-PROFİL.json</c> dosyasında tutulur.
/// </summary>
internal sealed class StatsStore(string profileKey)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath { get; } = Path.Combine(AppPaths.Root, "state", $"stats-{profileKey}.json");

    /// <summary>Dosya yoksa ya da okunamazsa null: toplam sıfırdan başlar.</summary>
    public StatsSave? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            return JsonSerializer.Deserialize<StatsSave>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(StatsSave save)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(save, Json), new UTF8Encoding(false));
        File.Move(temp, FilePath, true);
    }
}
