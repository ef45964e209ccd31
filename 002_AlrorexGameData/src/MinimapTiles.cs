/*
 * Loads minimap images from Media.pk2 by path and memoises the decoded result. A single lock
 * guards both the dictionary and the archive reads. Missing or undecodable files are cached as
 * null, so they are not looked up again.
 */
using System.IO;

namespace Alrorex.GameData;

/// <summary>
/// Media.pk2'den bölge minimap karoları (bölge başına 192 birim, 256 piksel) ve minimap simgeleri.
/// Çözülen görüntüler önbelleğe alınır.
/// </summary>
public sealed class MinimapTiles : IDisposable
{
    public const int TileSize = 256;
    public const float RegionUnits = 192f;

    private readonly Pk2Archive _pk2;
    private readonly object _gate = new();
    private readonly Dictionary<string, DecodedImage?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public MinimapTiles(string silkroadDirectory)
    {
        _pk2 = Pk2Archive.Open(Path.Combine(silkroadDirectory, "Media.pk2"), Pk2Archive.DefaultPassword);
    }

    public DecodedImage? WorldTile(byte regionX, byte regionY) => Get($"minimap\\{regionX}x{regionY}.ddj");
    public DecodedImage? Icon(string name) => Get($@"interface\minimap\{name}.ddj");

    private DecodedImage? Get(string path)
    {
        lock (_gate)
        {
            if (_cache.TryGetValue(path, out var cached)) return cached;
            DecodedImage? image = null;
            try
            {
                if (_pk2.TryGetFile(path, out var entry))
                    image = DdjDecoder.Decode(_pk2.ReadFile(entry));
            }
            catch (InvalidDataException)
            {
                image = null;
            }
            // Once the cache holds more than 400 entries it is emptied all at once, which bounds
            // memory without evicting selectively.
            if (_cache.Count > 400) _cache.Clear();
            _cache[path] = image;
            return image;
        }
    }

    public void Dispose()
    {
        // Taking the lock keeps the archive from being closed in the middle of a Get.
        lock (_gate) _pk2.Dispose();
    }
}
