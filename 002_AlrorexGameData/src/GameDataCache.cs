/*
 * Returns the game client info for a Silkroad directory and reuses a JSON snapshot from the cache
 * directory while Media.pk2 and the SV.T version are unchanged. Read checks the cached entry's
 * format, archive size, write time, client version and path. If any of these differ, or the entry
 * cannot be read, it parses the client data again and stores a new entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alrorex.GameData;

public static class GameDataCache
{
    /// <summary>
    /// Entries written with any other format value fail the check and are rebuilt.
    /// </summary>
    private const int FormatVersion = 2;

    public static Result Read(string silkroadDirectory, string cacheDirectory)
    {
        var pk2 = Path.GetFullPath(Path.Combine(silkroadDirectory, "Media.pk2"));
        var source = new FileInfo(pk2);
        // Without a cache directory or an existing Media.pk2, the data is read directly and
        // nothing is written.
        if (cacheDirectory is null || !source.Exists)
        {
            return new Result(GameClientInfoReader.Read(silkroadDirectory, Pk2Archive.DefaultPassword), false, "önbelleksiz okuma");
        }

        // SV.T is a tiny, frequently replaced client-state file compared with
        // Media.pk2. Gate it independently so the common "no patch" launch does
        // not pay a full index parse to prove what it already knows.
        var clientVersion = GameClientInfoReader.ReadVersion(silkroadDirectory, Pk2Archive.DefaultPassword);
        // The name is keyed on the full archive path, so separate installs get separate entries.
        var file = Path.Combine(cacheDirectory, "gamedata-" + Hash(pk2) + ".json");
        try
        {
            // A patched archive changes its size or timestamp, and a client update changes the
            // SV.T version; either forces a full re-read.
            if (File.Exists(file)
                && JsonSerializer.Deserialize<Entry>(File.ReadAllText(file)) is { } e
                && e.Format == FormatVersion && e.Size == source.Length
                && e.LastWriteTicks == source.LastWriteTimeUtc.Ticks
                && e.ClientVersion == clientVersion
                && e.Info.Version == clientVersion
                && string.Equals(e.MediaPk2Path, pk2, StringComparison.OrdinalIgnoreCase))
            {
                return new Result(e.Info, true, $"önbellek (Media.pk2 kimliği ve SV.T {clientVersion} eşleşti)");
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
        }

        var info = GameClientInfoReader.Read(silkroadDirectory, Pk2Archive.DefaultPassword);
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            // Writing to a unique temporary name and then moving it keeps a partly written file
            // off the cache name.
            var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(
                temporary,
                JsonSerializer.Serialize(new Entry(FormatVersion, pk2, source.Length, source.LastWriteTimeUtc.Ticks, info.Version, info)));
            File.Move(temporary, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The parsed snapshot remains usable; only performance is reduced.
        }

        return new Result(info, false, "Media.pk2 okundu, önbellek yenilendi");
    }

    private static string Hash(string text)
    {
        // Upper-casing makes paths that differ only in case share one entry, matching the
        // case-insensitive path check; 16 hex characters are 64 bits of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToUpperInvariant())))[..16];
    }

    private sealed record Entry(
        int Format, string MediaPk2Path, long Size, long LastWriteTicks, int ClientVersion,
        GameClientInfo Info);

    public sealed record Result(GameClientInfo Info, bool FromCache, string Note);
}
