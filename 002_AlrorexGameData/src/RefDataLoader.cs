using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// Media.pk2 içindeki metin tablolarından (sekmeyle ayrılmış; dosya ya satırların kendisini ya da
/// alt dosyaların listesini taşır) <see cref="RefData"/> kurar ve sonucu diske önbelleğe alır.
/// Media.pk2'nin yolu, boyutu ya da son yazma zamanı değişirse önbellek yeniden kurulur.
/// </summary>
public static class RefDataLoader
{
    /// <summary>
    /// Raise when Entry changes shape, so cache files in the older layout fail the check and are
    /// rebuilt.
    /// </summary>
    private const int FormatVersion = 1;

    private const string TextDataDir = @"server_dep\silkroad\textdata\";

    /// <param name="silkroadDirectory">Media.pk2'nin bulunduğu klasör.</param>
    /// <param name="cacheDirectory">Önbellek klasörü; null ise önbellek kullanılmaz.</param>
    /// <param name="log">İlerleme notları için; isteğe bağlı.</param>
    public static RefData Load(string silkroadDirectory, string? cacheDirectory, Action<string>? log = null)
    {
        var mediaPath = Path.GetFullPath(Path.Combine(silkroadDirectory, "Media.pk2"));
        var info = new FileInfo(mediaPath);
        if (!info.Exists)
            throw new FileNotFoundException($"Media.pk2 bulunamadı: {mediaPath}", mediaPath);

        string? cachePath = null;
        if (cacheDirectory is not null)
        {
            // Upper-cased path, so spellings differing only in case share one file; 16 hex characters.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mediaPath.ToUpperInvariant())))[..16];
            cachePath = Path.Combine(cacheDirectory, $"refdata-{key}.json");
            // A missing, unreadable or stale cache file only falls through to a fresh read.
            try
            {
                if (File.Exists(cachePath))
                {
                    using var file = File.OpenRead(cachePath);
                    if (JsonSerializer.Deserialize<Entry>(file) is { } cached
                        && cached.Format == FormatVersion
                        && cached.Size == info.Length
                        && cached.LastWriteTicks == info.LastWriteTimeUtc.Ticks
                        && string.Equals(cached.MediaPk2Path, mediaPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var fromCache = Build(cached, "önbellek");
                        log?.Invoke($"Referans verisi önbellekten okundu: {fromCache.SourceDescription}.");
                        return fromCache;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }

        log?.Invoke($"Referans verisi Media.pk2'den okunuyor: {mediaPath}");
        var entry = ReadMedia(mediaPath, info);
        if (cachePath is not null)
        {
            // The freshly read data stays usable when the cache cannot be written.
            try
            {
                Directory.CreateDirectory(cacheDirectory!);
                var temporary = $"{cachePath}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(entry));
                File.Move(temporary, cachePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log?.Invoke($"Referans verisi önbelleği yazılamadı: {ex.Message}");
            }
        }
        return Build(entry, "Media.pk2");
    }

    private static RefData Build(Entry e, string origin)
    {
        var items = e.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.Last());
        var refs = new RefData
        {
            Items = items,
            Chars = e.Chars.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.Last()),
            Skills = e.Skills.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.Last()),
            LevelExp = e.LevelExp,
            ZoneNames = e.ZoneNames,
            // A code seen twice keeps its first id.
            ItemIdsByCode = e.Items.GroupBy(i => i.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal),
            ShopsByNpc = e.Shops.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<ShopSlot>)kv.Value, StringComparer.Ordinal),
            SourceDescription = string.Format(CultureInfo.GetCultureInfo("tr-TR"),
                "{0}: {1:N0} eşya, {2:N0} karakter/canavar, {3:N0} beceri, {4:N0} dükkân, {5:N0} NPC konumu, {6:N0} teleport noktası, {7:N0} uzmanlık satırı",
                origin, e.Items.Count, e.Chars.Count, e.Skills.Count, e.Shops.Count, e.NpcSpots.Count, e.TeleportRows.Count, e.Masteries.Count),
            DurabilityOptionIds = e.DurabilityOptionIds.ToHashSet(),
            NpcSpots = e.NpcSpots,
            TeleportPoints = e.TeleportPoints,
            TeleportRows = e.TeleportRows,
            TeleportLinks = e.TeleportLinks,
            MasterySp = e.MasterySp,
            MasteryTable = e.Masteries,
        };
        ScrollCatalog.All(refs);
        return refs;
    }

    private static Entry ReadMedia(string mediaPath, FileInfo info)
    {
        // Tables are read whole before the archive is disposed.
        using var pk2 = Pk2Archive.Open(mediaPath);

        // Text code → name: equipment+skill, object, UI and zone tables feed one dictionary; a
        // code seen again later overrides the earlier name.
        var text = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in new[] { "TextData_Equip&Skill.txt", "TextData_Object.txt", "TextUISystem.txt" })
            foreach (var c in Rows(pk2, table))
                if (c.Length > 2 && c[0] == "1" && PickText(c) is { } name) text[c[2]] = name;
        string Name(string code) => text.GetValueOrDefault(code) ?? code;

        var zoneNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in Rows(pk2, "TextZoneName.txt"))
            if (c.Length > 2 && c[0] == "1" && PickText(c) is { } name) zoneNames[c[2]] = name;

        // ItemData: the shared object columns 0–56, then the item columns.
        var items = new List<RefItem>();
        foreach (var c in Rows(pk2, "ItemData.txt"))
        {
            if (c.Length < 13 || c[0] != "1" || !uint.TryParse(c[1], out var id)) continue;
            items.Add(new RefItem(id, c[2], Name(At(c, 5)), B(c, 7), B(c, 8), B(c, 9), B(c, 10), B(c, 11), B(c, 12),
                B(c, 14), B(c, 15), B(c, 20), B(c, 24), I(c, 32), I(c, 33), L(c, 26), L(c, 31), I(c, 57), B(c, 58),
                B(c, 61), B(c, 86), B(c, 93), (short)I(c, 94), I(c, 118), I(c, 120), I(c, 122), I(c, 124), At(c, 54),
                F(c, 63), F(c, 64), At(c, 119)));
        }
        var itemsByCode = items.GroupBy(i => i.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // CharacterData: the shared object columns, then level, gender, HP and MP from 57.
        var chars = new List<RefChar>();
        foreach (var c in Rows(pk2, "CharacterData.txt"))
        {
            if (c.Length < 13 || c[0] != "1" || !uint.TryParse(c[1], out var id)) continue;
            chars.Add(new RefChar(id, c[2], Name(At(c, 5)), B(c, 9), B(c, 10), B(c, 11), B(c, 12), B(c, 14), B(c, 15),
                B(c, 57), B(c, 58), I(c, 59), I(c, 60), (short)I(c, 46), (short)I(c, 47), At(c, 54)));
        }
        var charsById = chars.GroupBy(ch => ch.Id).ToDictionary(g => g.Key, g => g.First());

        // SkillData: columns in RefSkill's order; params are the 50 columns from 68.
        var skills = new List<RefSkill>();
        foreach (var c in Rows(pk2, "SkillData.txt"))
        {
            if (c.Length < 9 || c[0] != "1" || !uint.TryParse(c[1], out var id)) continue;
            var parameters = Enumerable.Range(68, Math.Max(0, Math.Min(c.Length, 118) - 68)).Select(i => I(c, i)).ToArray();
            skills.Add(new RefSkill(id, I(c, 2), At(c, 3), At(c, 5), B(c, 7), B(c, 8), I(c, 9), I(c, 11), I(c, 12), I(c, 13),
                I(c, 14), I(c, 18), B(c, 19), (short)I(c, 21), I(c, 22) != 0, I(c, 23) != 0, I(c, 26) != 0, I(c, 27) != 0,
                I(c, 28) != 0, I(c, 29) != 0, I(c, 30) != 0, I(c, 33) != 0, I(c, 34), I(c, 35), B(c, 36), B(c, 37), B(c, 47),
                B(c, 50), B(c, 51), I(c, 53), At(c, 61), Name(At(c, 62)), parameters,
                I(c, 40), I(c, 41), I(c, 42), B(c, 43), B(c, 44), B(c, 45), I(c, 46), (short)I(c, 38), (short)I(c, 39),
                c.Length > 57 ? B(c, 57) : (byte)0xFF, c.Length > 58 ? B(c, 58) : (byte)0xFF,
                c.Length > 59 ? B(c, 59) : (byte)0xFF, c.Length > 60 ? B(c, 60) : (byte)0xFF));
        }

        // LevelData: level, EXP to the next level, then the mastery SP cost at column 3.
        var levelExp = new Dictionary<byte, long>();
        var masterySp = new Dictionary<byte, int>();
        foreach (var c in Rows(pk2, "LevelData.txt"))
        {
            if (!byte.TryParse(At(c, 0), out var level)) continue;
            levelExp[level] = L(c, 1);
            if (c.Length > 3) masterySp[level] = I(c, 3);
        }

        // Shops: NPC → shop group → shops → tab groups → tabs → goods → package → item.
        var groupsByNpc = Rows(pk2, "refshopgroup.txt").Where(c => c.Length > 4 && c[0] == "1").ToLookup(c => c[4], c => c[3], StringComparer.Ordinal);
        var shopsByGroup = Rows(pk2, "refmappingshopgroup.txt").Where(c => c.Length > 3 && c[0] == "1").ToLookup(c => c[2], c => c[3], StringComparer.Ordinal);
        var tabGroupsByShop = Rows(pk2, "refmappingshopwithtab.txt").Where(c => c.Length > 3 && c[0] == "1").ToLookup(c => c[2], c => c[3], StringComparer.Ordinal);
        var tabsByGroup = Rows(pk2, "refshoptab.txt").Where(c => c.Length > 4 && c[0] == "1").ToLookup(c => c[4], c => c[3], StringComparer.Ordinal);
        var goodsByTab = Rows(pk2, "refshopgoods.txt").Where(c => c.Length > 4 && c[0] == "1")
            .Select(c => new RefShopGood(c[2], c[3], B(c, 4))).ToLookup(g => g.TabCode, StringComparer.Ordinal);
        var packages = new Dictionary<string, RefPackageItem>(StringComparer.Ordinal);
        foreach (var c in Rows(pk2, "refscrapofpackageitem.txt"))
            if (c.Length > 3 && c[0] == "1")
                packages.TryAdd(c[2], new RefPackageItem(c[2], c[3], B(c, 4), L(c, 5), I(c, 6)));
        var shops = new Dictionary<string, List<ShopSlot>>(StringComparer.Ordinal);
        foreach (var npc in groupsByNpc)
        {
            var tabs = npc.SelectMany(g => shopsByGroup[g]).SelectMany(s => tabGroupsByShop[s]).SelectMany(t => tabsByGroup[t]).Distinct(StringComparer.Ordinal).ToList();
            var slots = new List<ShopSlot>();
            for (var t = 0; t < tabs.Count; t++)
                foreach (var good in goodsByTab[tabs[t]])
                    // Goods whose package or item is unknown are left out.
                    if (packages.TryGetValue(good.PackageCode, out var package) && itemsByCode.TryGetValue(package.ItemCode, out var item))
                        slots.Add(new ShopSlot((byte)t, tabs[t], good.Slot, item, package));
            if (slots.Count > 0) shops[npc.Key] = slots;
        }

        // NPC positions: object id, region, x, height, z (region offsets in tenths).
        var npcSpots = new List<NpcSpot>();
        foreach (var c in Rows(pk2, "npcpos.txt"))
        {
            if (c.Length < 5 || !uint.TryParse(c[0], out var id) || !charsById.TryGetValue(id, out var npc)) continue;
            var region = (ushort)I(c, 1);
            var (x, y) = World(region, F(c, 2), F(c, 4));
            npcSpots.Add(new NpcSpot(id, npc.Code, npc.Name, region, x, y));
        }

        // Teleport points and links.
        var teleportRows = new List<TeleportDataRow>();
        foreach (var c in Rows(pk2, "teleportdata.txt"))
        {
            if (c.Length < 13 || c[0] != "1" || !uint.TryParse(c[1], out var id)) continue;
            var region = (ushort)I(c, 6);
            var (x, y) = World(region, F(c, 7), F(c, 9));
            teleportRows.Add(new TeleportDataRow(id, c[2], (uint)L(c, 4), Name(c[5]), region, x, y, (short)I(c, 10), I(c, 11) != 0, I(c, 12) != 0));
        }
        var teleportPoints = teleportRows.Select(r => new TeleportPoint(r.Id, r.Code, r.AssocRefObjId,
            charsById.GetValueOrDefault(r.AssocRefObjId)?.Name ?? r.Name, r.Region, r.X, r.Y)).ToList();
        var teleportLinks = new List<TeleportLinkRow>();
        foreach (var c in Rows(pk2, "teleportlink.txt"))
        {
            if (c.Length < 6 || c[0] != "1" || !uint.TryParse(c[1], out var owner) || !uint.TryParse(c[2], out var target)) continue;
            // Five (type, data1, data2) triples from column 6; columns 21 and 22 only where present.
            var restrictions = Enumerable.Range(0, 5).Where(k => c.Length > 8 + 3 * k)
                .Select(k => new TeleportRestriction(I(c, 6 + 3 * k), I(c, 7 + 3 * k), I(c, 8 + 3 * k))).ToList();
            teleportLinks.Add(new TeleportLinkRow(owner, target, L(c, 3), I(c, 4), I(c, 5), restrictions,
                c.Length > 21 ? I(c, 21) : null, c.Length > 22 ? I(c, 22) : null));
        }

        // Mastery rows: id, sub page, name, page name, tab name, tab, window, group count, icon,
        // description; name columns hold text codes.
        var masteries = new List<RefMastery>();
        foreach (var c in Rows(pk2, "skillmasterydata.txt"))
        {
            if (c.Length < 3 || !uint.TryParse(c[0], out var id)) continue;
            masteries.Add(new RefMastery(id, I(c, 1), Name(At(c, 2)), Name(At(c, 3)), Name(At(c, 4)), B(c, 5), B(c, 6), I(c, 7),
                At(c, 8), Name(At(c, 9))));
        }

        // Magic options that raise durability (MATTR_DUR…).
        var durabilityOptions = Rows(pk2, "magicoption.txt")
            .Where(c => c.Length > 2 && c[0] == "1" && c[2].StartsWith("MATTR_DUR", StringComparison.Ordinal))
            .Select(c => (uint)L(c, 1)).ToList();

        return new Entry(FormatVersion, mediaPath, info.Length, info.LastWriteTimeUtc.Ticks, items, chars, skills,
            levelExp, zoneNames, shops, npcSpots, teleportPoints, teleportRows, teleportLinks, masterySp, masteries,
            durabilityOptions);
    }

    /// <summary>Region offsets (tenths) to world units; a dungeon region (bit 15) keeps its own plane.</summary>
    private static (float X, float Y) World(ushort region, float x, float z) => (region & 0x8000) != 0
        ? (x / 10f, z / 10f)
        : (((region & 0xFF) - 135) * TrainingGeometry.RegionUnits + x / 10f, ((region >> 8) - 92) * TrainingGeometry.RegionUnits + z / 10f);

    /// <summary>The Turkish text column first; the language columns from 8 fill in when it is empty.</summary>
    private static string? PickText(string[] cols)
    {
        static bool Valid(string s) => !string.IsNullOrWhiteSpace(s) && s != "0";
        if (cols.Length > ItemReferenceReader.TurkishTextColumn && Valid(cols[ItemReferenceReader.TurkishTextColumn]))
            return cols[ItemReferenceReader.TurkishTextColumn];
        for (var c = 8; c < cols.Length; c++)
            if (Valid(cols[c])) return cols[c];
        return null;
    }

    /// <summary>
    /// Rows of a table. A file with a tab on any line is data; otherwise each line names a child
    /// file in the same folder. A missing table yields no rows.
    /// </summary>
    private static List<string[]> Rows(Pk2Archive pk2, string name)
    {
        var rows = new List<string[]>();
        if (!pk2.TryGetFile(TextDataDir + name, out var entry)) return rows;
        var lines = Lines(pk2.ReadFile(entry));
        if (lines.Any(l => l.Contains('\t')))
        {
            rows.AddRange(lines.Select(l => l.Split('\t')));
            return rows;
        }
        foreach (var child in lines)
            // A child with the list's own name would read the list again.
            if (!string.Equals(child.Trim(), name, StringComparison.OrdinalIgnoreCase) && pk2.TryGetFile(TextDataDir + child.Trim(), out var file))
                rows.AddRange(Lines(pk2.ReadFile(file)).Select(l => l.Split('\t')));
        return rows;
    }

    /// <summary>UTF-16LE with an FF FE mark, else UTF-8; empty and "//" lines are dropped.</summary>
    private static List<string> Lines(byte[] bytes)
    {
        var content = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)
            : Encoding.UTF8.GetString(bytes);
        return content.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.Length > 0 && !l.StartsWith("//", StringComparison.Ordinal)).ToList();
    }

    // Missing or unparsable cells read as empty or 0, so column positions stay fixed on short rows.
    private static string At(string[] c, int i) => i < c.Length ? c[i] : string.Empty;
    private static long L(string[] c, int i) => long.TryParse(At(c, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v
        : (long)F(c, i);
    private static int I(string[] c, int i) => unchecked((int)L(c, i));
    private static byte B(string[] c, int i) => unchecked((byte)L(c, i));
    private static float F(string[] c, int i) => float.TryParse(At(c, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    private sealed record Entry(
        int Format, string MediaPk2Path, long Size, long LastWriteTicks,
        List<RefItem> Items, List<RefChar> Chars, List<RefSkill> Skills,
        Dictionary<byte, long> LevelExp, Dictionary<string, string> ZoneNames,
        Dictionary<string, List<ShopSlot>> Shops, List<NpcSpot> NpcSpots,
        List<TeleportPoint> TeleportPoints, List<TeleportDataRow> TeleportRows, List<TeleportLinkRow> TeleportLinks,
        Dictionary<byte, int> MasterySp, List<RefMastery> Masteries, List<uint> DurabilityOptionIds);
}
