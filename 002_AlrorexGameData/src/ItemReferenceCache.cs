using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alrorex.GameData;

/// <summary>
/// Media.pk2 tarama sonucunu diske önbelleğe alır. Media.pk2'nin boyutu ya da son değişiklik
/// zamanı değişirse önbellek geçersiz olur ve dosya yeniden taranır.
/// </summary>
public static class ItemReferenceCache
{
    /// <summary>
    /// Raise this whenever Entry changes shape, so cache files written in the older layout fail the
    /// check below and are rebuilt.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// Silkroad dizininden okur ya da önbellekteki kopyayı döner. İkinci değer sonucun önbellek
    /// dosyasından gelip gelmediğini söyler.
    /// </summary>
    public static (IReadOnlyList<ItemRef> Items, bool FromDisk) Load(string silkroadDirectory, string cacheDirectory)
    {
        var mediaPath = Path.GetFullPath(Path.Combine(silkroadDirectory, "Media.pk2"));
        var info = new FileInfo(mediaPath);
        if (!info.Exists)
            throw new FileNotFoundException($"Media.pk2 bulunamadı: {mediaPath}", mediaPath);

        // Dosya adı yolun özetidir; farklı kurulumların önbellekleri birbirini ezmez.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mediaPath.ToUpperInvariant())))[..16];
        // The key is the first 16 hex characters (8 bytes) of the hash. The path is upper-cased
        // first, so paths differing only in letter case share one cache file.
        var cachePath = Path.Combine(cacheDirectory, $"items-{key}.json");

        // A missing, unreadable or malformed cache file is not an error; it only falls through to
        // a fresh scan.
        try
        {
            if (File.Exists(cachePath))
            {
                using var file = File.OpenRead(cachePath);
                var cached = JsonSerializer.Deserialize<Entry>(file);
                // Reuse requires format, size and UTC write ticks to all match; any single
                // difference forces a rescan.
                if (cached is not null
                    && cached.Format == FormatVersion
                    && cached.Size == info.Length
                    && cached.LastWriteTicks == info.LastWriteTimeUtc.Ticks)
                {
                    return (cached.Items, FromDisk: true);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        var items = ItemReferenceReader.Read(silkroadDirectory);

        // Failing to write the cache is ignored; the freshly read items are still returned.
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            // A unique temporary name followed by a move means the JSON is never read
            // half-written, and concurrent writers never share one temporary file.
            var temporary = $"{cachePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Entry(
                FormatVersion, mediaPath, info.Length, info.LastWriteTimeUtc.Ticks, items.ToList())));
            File.Move(temporary, cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return (items, FromDisk: false);
    }

    private sealed record Entry(int Format, string MediaPk2Path, long Size, long LastWriteTicks, List<ItemRef> Items);
}
