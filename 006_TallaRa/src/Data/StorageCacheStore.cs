using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrorex.Shared.Game;

namespace TallaRa.Data;

/// <summary>A cache read's outcome: the confirmed entry plus, if the file could not be used, why.</summary>
public sealed record StorageCacheLoad(StorageCacheEntry? Entry, string? Problem);

/// <summary>Reads and writes the per-account storage cache: one JSON file per account/server/character.
/// Reads never throw for a bad file — the caller decides; writes go through a temporary file and a
/// rename so a crash mid-write never leaves a half-written cache behind.</summary>
public sealed class StorageCacheStore
{
    /// <summary>Per-account storage-cache file format version. Bump only on an incompatible change.</summary>
    public const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A null folder means DefaultFolder.
    /// </summary>
    public StorageCacheStore(string? folder = null) => Folder = folder ?? DefaultFolder;

    /// <summary>The committed location inside the manager's profile folder.</summary>
    public static string DefaultFolder => Path.Combine(Alrorex.Shared.AppPaths.Manager, "depo-onbellegi");

    public string Folder { get; }

    /// <summary>Path of the cache file for an account.</summary>
    public string PathFor(StorageCacheKey key) => Path.Combine(Folder, key.FileName);

    /// <summary>Reads an account's cached storage.</summary>
    public StorageCacheLoad Load(StorageCacheKey key)
    {
        // An invalid key or a missing file is "no entry, no problem". Only a file that exists but
        // cannot be used reports a Problem.
        if (!key.IsValid) return new StorageCacheLoad(null, null);
        var path = PathFor(key);
        if (!File.Exists(path)) return new StorageCacheLoad(null, null);
        try
        {
            var entry = JsonSerializer.Deserialize<StorageCacheEntry>(File.ReadAllText(path, Encoding.UTF8), Json);
            if (entry is null)
                return new StorageCacheLoad(null, "önbellek dosyası boş; yok sayıldı");
            if (entry.Version != FormatVersion)
                return new StorageCacheLoad(null, $"önbellek dosyası sürümü {entry.Version} tanınmıyor; yok sayıldı");
            // The file name alone does not decide ownership: the key stored inside the file must
            // equal the requested one.
            if (entry.Key != key)
                return new StorageCacheLoad(null, "önbellek dosyası başka bir hesaba/karaktere ait (anahtar uyuşmuyor); yok sayıldı");
            // A returned entry always has a non-null Items list with no null elements.
            if (entry.Items is null || entry.Items.Any(i => i is null))
                return new StorageCacheLoad(null, "önbellek dosyasında eşya listesi bozuk; yok sayıldı");
            return new StorageCacheLoad(entry, null);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException
                                          or NotSupportedException or ArgumentException)
        {
            // Only the listed exception types become a Problem; any other exception propagates.
            // The file is left in place.
            return new StorageCacheLoad(null, $"önbellek dosyası okunamadı ({e.GetType().Name}); yok sayıldı, dosya silinmedi");
        }
    }

    /// <summary>Writes an account's entry atomically (temporary file + rename).</summary>
    public void Save(StorageCacheEntry entry)
    {
        var key = entry.Key;
        if (!key.IsValid) throw new ArgumentException("Geçersiz önbellek anahtarı (profil, sunucu ya da karakter boş).", nameof(entry));
        Directory.CreateDirectory(Folder);
        var path = PathFor(key);
        // The temporary name is unique per write and sits next to the target, so the Move below is
        // a rename within the same folder.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(temp, JsonSerializer.Serialize(entry, Json), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Sets an unreadable cache file aside by renaming it — never deleting. Overwrites a previous
    /// set-aside.</summary>
    public void SetAside(StorageCacheKey key)
    {
        var path = PathFor(key);
        // A missing file is a no-op. A later set-aside replaces an earlier ".bozuk" file.
        if (File.Exists(path)) File.Move(path, path + ".bozuk", overwrite: true);
    }
}
