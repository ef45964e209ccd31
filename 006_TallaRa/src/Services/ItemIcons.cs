/*
 * Decodes .ddj icons from one Media.pk2 into frozen bitmaps and caches them by path under a single
 * lock. Use records the game folder and drops the open archive and the cache; Get opens the
 * archive lazily, decodes through Decode and caches the result.
 */
namespace TallaRa.Services;

using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
using System.IO;
using Alrorex.GameData;

/// <summary>
/// Media.pk2'den ekipman/yetenek simgelerini (<c>.ddj</c>) çözüp dondurulmuş
/// <see cref="BitmapSource"/> olarak verir. Arşiv ilk istekte açılır ve açık tutulur;
/// çözülen simgeler önbelleğe alınır.
/// </summary>
public static class ItemIcons
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keys ignore case, and null results are stored too, so a missing icon is not looked up again.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static Pk2Archive? _pk2;
    private static string? _directory;

    public static void Use(string silkroadDirectory)
    {
        lock (Gate)
        {
            // Calling again with the same folder keeps the open archive and the cache.
            if (string.Equals(_directory, silkroadDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _pk2?.Dispose();
            _pk2 = null;
            _directory = silkroadDirectory; // Pk2 ilk istekte açılır
            Cache.Clear(); // başka oyun: simge yolları aynı olsa bile içerik farklı olabilir
        }
    }

    /// <summary>Simgeyi önbellekten ya da Media.pk2'den verir; önbellek 3000 kaydı aşınca temizlenir.</summary>
    public static BitmapSource? Get(string? iconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath))
        {
            return null;
        }
        // Decoding happens inside the lock, so concurrent callers wait for each other.
        lock (Gate)
        {
            if (Cache.TryGetValue(iconPath, out var hit))
            {
                return hit;
            }
            BitmapSource? decoded = null;
            try
            {
                // If Media.pk2 does not exist, _pk2 stays null and null is cached for this path; a
                // later request for a new path tries to open it again.
                if (_pk2 == null && _directory != null)
                {
                    var mediaPath = Path.Combine(_directory, "Media.pk2");
                    if (File.Exists(mediaPath))
                    {
                        _pk2 = Pk2Archive.Open(mediaPath, "169841");
                    }
                }
                if (_pk2 != null)
                {
                    decoded = Decode(_pk2, iconPath);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                decoded = null;
            }
            // The whole cache is cleared before inserting once it holds over 3000 entries, so it
            // never exceeds 3001.
            if (Cache.Count > 3000)
            {
                Cache.Clear();
            }
            Cache[iconPath] = decoded;
            return decoded;
        }
    }

    /// <summary>Tek bir simgeyi çözer.</summary>
    public static BitmapSource? Decode(Pk2Archive pk2, string iconPath)
    {
        // Icon paths are looked up under the archive's icon folder.
        if (!pk2.TryGetFile($"icon\\{iconPath}", out var entry))
        {
            return null;
        }
        var image = DdjDecoder.Decode(pk2.ReadFile(entry));
        // Bgra32 uses 4 bytes per pixel, so the stride is width × 4.
        var source = BitmapSource.Create(image.Width, image.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, image.Bgra, image.Width * 4);
        source.Freeze();
        return source;
    }
}
