/*
 * Builds an ItemDetailsTable from Media.pk2 out of equipment stats, tooltip texts and set names.
 * Load first checks that the archive exists, then looks for a cache file whose name and header
 * match the archive's path, size and write time. If no usable cache is found, ReadFromPk2 parses
 * the text tables through RowsOf, RowsOfFile and Lines and returns the result. That result is
 * written to a temporary file and then moved over the cache name. WriteCache and TryReadCache must
 * use the same field order, because the binary file holds no field names or markers.
 */
namespace TallaRa.Services;

using System.Globalization;
using System.IO;
using System.Text;
using Alrorex.GameData;

/// <summary>
/// Media.pk2 içindeki <c>ItemData.txt</c>'yi (ekipman istatistikleri), ipucu metnini
/// (<c>TextUISystem.txt</c>) ve set adlarını
/// (<c>refsetitemgroup.txt</c> / <c>TextData_Equip&amp;Skill.txt</c>) birlikte okur.
/// <para>
/// Önbellek <c>itemdetails-&lt;anahtar&gt;.bin</c>: anahtar Media.pk2'nin tam yolu, boyutu ve
/// son yazma zamanından üretilir; dosyanın içinde ayrıca okunan anahtarların özeti de
/// saklanır, biri değişince yeniden okunur.
/// </para>
/// </summary>
public static class ItemDetailsLoader
{
    /// <summary>
    /// Archive-relative folder; RowsOf and RowsOfFile join it to file names with a backslash, the
    /// separator used for every archive path here.
    /// </summary>
    private const string Dir = @"server_dep\silkroad\textdata";

    // Önbellek biçim sürümü. Eski biçimlerle yazılmış dosyalar okunmaz ve üzerine yazılır.
    private const int CacheFormat = 2;

    // Metin tablolarında Türkçe metnin bulunduğu sütun.
    private const int TurkishTextColumn = 13;

    // Önbelleği doğrulamak için okunan anahtarların dümdüz özeti — eklenip çıkarılınca
    // kayıtlı dosyanın geçerliliği de değişsin (anahtar kümesi kodun parçası).
    internal static readonly string KeysFingerprint = Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", ItemUiText.Keys.OrderBy(k => k, StringComparer.Ordinal))))
    )[..16];

    /// <param name="cacheDirectory">Önbellek dosyasının yazılacağı/okunacağı klasör. Verilmezse önbellek kullanılmaz.</param>
    public static ItemDetailsTable Load(string silkroadDirectory, string? cacheDirectory)
    {
        var mediaPath = Path.GetFullPath(Path.Combine(silkroadDirectory, "Media.pk2"));
        var info = new FileInfo(mediaPath);
        // A missing archive throws FileNotFoundException, an IOException, so ItemDetails.LoadAsync
        // catches it and records the message instead of crashing.
        if (!info.Exists)
        {
            throw new FileNotFoundException($"Media.pk2 bulunamadı: {mediaPath}", mediaPath);
        }

        string? cacheFile = null;
        if (cacheDirectory != null)
        {
            // The path is upper-cased so different casings of the same file give one key;
            // rewriting Media.pk2 changes its size or ticks and so gives a new cache file name.
            var stamp = Encoding.UTF8.GetBytes($"{mediaPath.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
            // Keeps the first 16 hex characters, that is the first 8 bytes of the SHA-256 hash, as
            // a short file-name key.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stamp))[..16];
            cacheFile = Path.Combine(cacheDirectory, $"itemdetails-{key}.bin");
            // TryReadCache also compares size and ticks with the header inside the file, so a file
            // under the right name is still rejected if those do not match.
            var cached = TryReadCache(cacheFile, info);
            if (cached != null)
            {
                return cached;
            }
        }

        // Reached when no cache folder is given, no cache file exists, or any header check failed.
        var fresh = ReadFromPk2(mediaPath);
        if (cacheFile != null)
        {
            try
            {
                Directory.CreateDirectory(cacheDirectory!);
                // A unique temporary name lets two writers run at once without writing into the
                // same file, and the real cache name is only replaced after writing has finished.
                var tmp = $"{cacheFile}.{Guid.NewGuid():N}.tmp";
                using (var stream = File.Create(tmp))
                {
                    // The using block closes the temporary file before the move; moving a file
                    // that is still open for writing would fail.
                    WriteCache(stream, fresh, info);
                }
                File.Move(tmp, cacheFile, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Önbellek best-effort.
            }
        }

        // Returned even when writing the cache failed, because the cache is optional.
        return fresh;
    }

    private static ItemDetailsTable ReadFromPk2(string mediaPath)
    {
        // The elapsed time ends up in the Source summary string.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The archive is disposed when this method returns, so every read from it has to finish
        // here.
        using var pk2 = Pk2Archive.Open(mediaPath, "169841");

        // Ekipman istatistikleri.
        var stats = new Dictionary<uint, ItemStats>(16000);
        foreach (var f in RowsOf(pk2, "ItemData.txt"))
        {
            // The minimum of 118 fields covers the fixed indexes 34 to 39 and 62 read below; field
            // 158 is optional and checked on its own.
            if (f.Length < 118
                || f[0] != "1" || !uint.TryParse(f[1], out var refId)
                || f[9] != "3" || f[10] != "1")
            {
                continue; // eksik, kapalı ya da ekipman olmayan satırlar atlanır
            }
            // One float per ItemStat in enum order; text that does not parse becomes 0 through F.
            var values = new float[ItemStats.Count];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = F(f[ItemStats.Column((ItemStat)i)]);
            }
            // Ek gereksinimler ×3
            var extra = new List<(int, int)>();
            // Three id/level pairs at fields 34/35, 36/37 and 38/39 (for example, i = 2 reads 38
            // and 39); a pair is kept only if both parts are positive.
            for (var i = 0; i < 3; i++)
            {
                var id = I(f[34 + 2 * i]);
                var level = I(f[35 + 2 * i]);
                if (id > 0 && level > 0)
                {
                    extra.Add((id, level));
                }
            }
            // Argument order matches TryReadCache: field 62 becomes the set id and field 158 the
            // magic-option limit. A repeated refId overwrites the earlier row.
            stats[refId] = new ItemStats(refId, values, I(f[62]), extra, f.Length > 158 ? B(f[158]) : (byte)0);
        }

        // İpucu metni: anahtar üçüncü alanda, Türkçe metin TurkishTextColumn sütununda.
        var textKeys = new HashSet<string>(ItemUiText.Keys, StringComparer.Ordinal);
        // Only the keys in ItemUiText.Keys are kept. The same set feeds KeysFingerprint, so
        // changing it invalidates old cache files.
        var notesByUnique = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in RowsOf(pk2, "TextUISystem.txt"))
        {
            if (f.Length > TurkishTextColumn && f[0] == "1" && textKeys.Contains(f[2]) && Valid(f[TurkishTextColumn]))
            {
                notesByUnique[f[2]] = f[TurkishTextColumn];
            }
        }

        // Set adları: refsetitemgroup şekil kimliğini set koduna bağlar, set kodunun
        // Türkçe adı TextData_Equip&Skill'den okunur.
        var shapeToSet = new Dictionary<int, string>();
        // This file is read directly, without RowsOf's fallback that treats the file as a list of
        // child files.
        foreach (var f in RowsOfFile(pk2, "refsetitemgroup.txt"))
        {
            // Field 1 holds the numeric shape id and field 4 holds the set code.
            if (f.Length > 4 && f[0] == "1" && int.TryParse(f[1], out var shape)
                && f[4].Length > 0 && f[4] != "xxx") // xxx = gerçek değer gelmedi
            {
                shapeToSet[shape] = f[4];
            }
        }
        // Distinct set codes; the large text table is scanned only if at least one shape was
        // found.
        var shapeSets = new HashSet<string>(shapeToSet.Values, StringComparer.Ordinal);
        var setBySet = new Dictionary<string, string>(StringComparer.Ordinal);
        if (shapeSets.Count > 0)
        {
            foreach (var f in RowsOf(pk2, "TextData_Equip&Skill.txt"))
            {
                if (f.Length > TurkishTextColumn && f[0] == "1" && shapeSets.Contains(f[2]) && Valid(f[TurkishTextColumn]))
                {
                    setBySet[f[2]] = f[TurkishTextColumn];
                }
            }
        }
        var setNames = new Dictionary<int, string>();
        // A shape whose set code has no valid Turkish name is left out of setNames.
        foreach (var (shape, setCode) in shapeToSet)
        {
            if (setBySet.TryGetValue(setCode, out var name))
            {
                setNames[shape] = name;
            }
        }

        // N0 uses the current culture's group separator, so 12345 items shows as "12,345" under
        // en-US.
        var source = $"{stats.Count:N0} ekipman istatistiği, {notesByUnique.Count} ipucu metni, {setNames.Count} set adı; {sw.ElapsedMilliseconds} ms";
        return new ItemDetailsTable(stats, notesByUnique, setNames, source);
    }

    /// <summary>
    /// Rejects blank text, a lone "0" and text starting with '?'.
    /// </summary>
    private static bool Valid(string s) => !string.IsNullOrWhiteSpace(s) && s != "0" && !s.StartsWith('?');

    // --- Metin dosyası ya satırların kendisini ya da alt dosyaların listesini içerir;
    // ikisi de desteklenir.

    private static IEnumerable<string[]> RowsOf(Pk2Archive pk2, string name)
    {
        var path = Dir + "\\" + name;
        if (!pk2.TryGetFile(path, out _))
        {
            yield break;
        }
        // Materialised because the lines are enumerated twice: once by Any, then by a foreach.
        var lines = Lines(pk2, path).ToList();
        // An empty file, or any line containing a tab, means the file holds rows. Otherwise every
        // line is taken as a child file name; lines "A.txt" and "B.txt" would be read as Dir\A.txt
        // and Dir\B.txt.
        if (lines.Count == 0 || lines.Any(l => l.Contains('\t')))
        {
            foreach (var line in lines)
            {
                yield return line.Split('\t');
            }
            yield break;
        }

        foreach (var child in lines)
        {
            var childPath = Dir + "\\" + child.Trim();
            // Listed child files that are not in the archive are skipped without an error.
            if (!pk2.TryGetFile(childPath, out _))
            {
                continue;
            }
            foreach (var line in Lines(pk2, childPath))
            {
                yield return line.Split('\t');
            }
        }
    }

    private static IEnumerable<string[]> RowsOfFile(Pk2Archive pk2, string name)
    {
        var path = Dir + "\\" + name;
        if (!pk2.TryGetFile(path, out _))
        {
            yield break;
        }
        foreach (var line in Lines(pk2, path))
        {
            yield return line.Split('\t');
        }
    }

    private static IEnumerable<string> Lines(Pk2Archive pk2, string path)
    {
        var bytes = pk2.ReadFile(path);
        // A leading FF FE marks UTF-16 little-endian, and those two bytes are skipped. Any other
        // content is decoded as UTF-8.
        var text = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)
            : Encoding.UTF8.GetString(bytes);
        // Satır sonundaki \r karakterleri atılır; boş ve yorum satırları atlanır.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal))
            {
                yield return line;
            }
        }
    }

    private static byte B(string s) => byte.TryParse(s, out var v) ? v : (byte)0;

    private static int I(string s) => int.TryParse(s, out var v) ? v : 0;

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on systems that use a comma as the decimal
    /// separator.
    /// </summary>
    private static float F(string s) =>
        float.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    // --- Önbellek: düz bir ikili dosya, her defasında bütünüyle yazılıp okunur.

    private static void WriteCache(Stream stream, ItemDetailsTable table, FileInfo media)
    {
        // leaveOpen leaves the stream to the caller's using block; strings are written
        // length-prefixed in UTF-8.
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The header order (format, size, ticks, fingerprint, source) is exactly what TryReadCache
        // checks and reads.
        w.Write(CacheFormat);
        w.Write(media.Length);
        w.Write(media.LastWriteTimeUtc.Ticks);
        w.Write(KeysFingerprint);
        w.Write(table.Source);

        // The stat count is stored so the reader can reject the file when the ItemStat list has
        // grown or shrunk.
        w.Write(ItemStats.Count);
        w.Write(table.Stats.Count);
        foreach (var s in table.Stats.Values)
        {
            w.Write(s.Id);
            w.Write(s.SetId);
            w.Write(s.MaxMagicOptions);
            // The count is stored as a byte; ReadFromPk2 produces at most three entries.
            w.Write((byte)s.ExtraRequirements.Count);
            foreach (var (attr, level) in s.ExtraRequirements)
            {
                w.Write(attr);
                w.Write(level);
            }
            // One float per stat, with no count in front; the reader relies on the ItemStats.Count
            // written above.
            foreach (var v in s.Values)
            {
                w.Write(v);
            }
        }

        // Tooltip texts as key/value string pairs, preceded by their count.
        w.Write(table.Texts.Count);
        foreach (var (k, v) in table.Texts)
        {
            w.Write(k);
            w.Write(v);
        }

        // Set names as shape id/name pairs, preceded by their count.
        w.Write(table.SetNames.Count);
        foreach (var (shape, name) in table.SetNames)
        {
            w.Write(shape);
            w.Write(name);
        }
    }

    /// <summary>
    /// Returns null on any mismatch or read error, so the caller falls back to reading Media.pk2.
    /// </summary>
    private static ItemDetailsTable? TryReadCache(string path, FileInfo media)
    {
        // A truncated file throws EndOfStreamException, which is an IOException, and is caught
        // below.
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using var stream = File.OpenRead(path);
            using var r = new BinaryReader(stream, Encoding.UTF8);
            // The checks short-circuit, so reading stops at the first field that does not match.
            if (r.ReadInt32() != CacheFormat || r.ReadInt64() != media.Length || r.ReadInt64() != media.LastWriteTimeUtc.Ticks
                || r.ReadString() != KeysFingerprint)
            {
                return null;
            }
            // The suffix shows in the summary that the table came from the cache.
            var source = r.ReadString() + " (önbellek)";

            if (r.ReadInt32() != ItemStats.Count)
            {
                return null; // özellik listesi değişmiş; baştan okut
            }
            var stats = new Dictionary<uint, ItemStats>();
            var n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var id = r.ReadUInt32();
                var set = r.ReadInt32();
                var maxMagic = r.ReadByte();
                var extraCount = r.ReadByte();
                // Sized from the stored byte count, in the same order WriteCache wrote the pairs.
                var extra = new (int, int)[extraCount];
                for (var e = 0; e < extraCount; e++)
                {
                    extra[e] = (r.ReadInt32(), r.ReadInt32());
                }
                var values = new float[ItemStats.Count];
                for (var v = 0; v < values.Length; v++)
                {
                    values[v] = r.ReadSingle();
                }
                stats[id] = new ItemStats(id, values, set, extra, maxMagic);
            }

            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                texts[r.ReadString()] = r.ReadString();
            }

            var setNames = new Dictionary<int, string>();
            n = r.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                setNames[r.ReadInt32()] = r.ReadString();
            }

            return new ItemDetailsTable(stats, texts, setNames, source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return null; // bozuk/yarım dosya; baştan oku
        }
    }
}
