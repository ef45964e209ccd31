using System.Text;
using Alrorex.Shared;

namespace Alrorex.GameData;

/// <summary>Reads item identities from Media.pk2: ItemData rows merged with display names from the
/// text data tables. A name prefers the Turkish text column; the language columns from 8 onward
/// are the fallback.</summary>
public static class ItemReferenceReader
{
    private const string TextDataDir = @"server_dep\silkroad\textdata";

    /// <summary>Turkish text's column in the text data rows.</summary>
    public const int TurkishTextColumn = 13;

    /// <param name="silkroadDirectory">Contains Media.pk2.</param>
    public static IReadOnlyList<ItemRef> Read(string silkroadDirectory)
    {
        // Unparsable or out-of-range type ids become 0 instead of dropping the row.
        static byte B(string x) => byte.TryParse(x, out var v) ? v : (byte)0;

        // Rows and ListFile are lazy iterators. They must be fully consumed before the archive is
        // disposed, which is why items is built as a list here.
        using var archive = Pk2Archive.Open(Path.Combine(silkroadDirectory, "Media.pk2"), "<pk2-archive-key>");

        // 1) text code (col 2) -> display name: equipment+skill table and object table
        var textName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both tables feed one dictionary. A text code seen again later overrides the earlier
        // name.
        foreach (var listName in new[] { "TextData_Equip&Skill.txt", "TextData_Object.txt" })
            foreach (var path in ListFile(archive, listName))
                foreach (var cols in Rows(archive, path))
                {
                    // Only rows whose first column is "1" are used.
                    if (cols.Length < 3 || cols[0] != "1") continue;
                    var name = PickText(cols);
                    if (name is not null) textName[cols[2]] = name;
                }

        // 2) merge ItemData row with name text
        var items = new List<ItemRef>(32_000);
        foreach (var path in ListFile(archive, "ItemData.txt"))
            foreach (var cols in Rows(archive, path))
            {
                // At least 34 columns are required because column 33 is read below.
                if (cols.Length < 34 || cols[0] != "1" || !uint.TryParse(cols[1], out var id)) continue;
                var iconIndex = int.TryParse(cols[32], out var icon) ? icon : -1;
                // Required level is read only when the icon column parses to something other than
                // -1. A missing or -1 icon gives level 0.
                var reqLevel = iconIndex != -1 && int.TryParse(cols[33], out var lvl) ? lvl : 0;
                items.Add(new ItemRef(
                    id,
                    cols[2],                                 // codeName
                    textName.GetValueOrDefault(cols[5]) ?? cols[2],  // name from text data, fallback to codeName
                    B(cols[9]), B(cols[10]), B(cols[11]), B(cols[12]),   // typeId1..4
                    reqLevel,
                    long.TryParse(cols[26], out var price) ? price : 0));
            }

        return items;
    }

    /// <summary>The Turkish text on its own; other language columns fill in only if the Turkish
    /// column is empty.</summary>
    private static string? PickText(string[] cols)
    {
        static bool Valid(string s) => !string.IsNullOrWhiteSpace(s) && s != "0";
        // A "0" placeholder counts as empty.
        if (cols.Length > TurkishTextColumn && Valid(cols[TurkishTextColumn])) return cols[TurkishTextColumn];
        // The first valid column from 8 onward wins.
        for (var c = 8; c < cols.Length; c++)
            if (Valid(cols[c])) return cols[c];
        return null;
    }

    /// <summary>Reads a text data list file and yields every listed file present in the archive.</summary>
    private static IEnumerable<string> ListFile(Pk2Archive archive, string listName)
    {
        var listPath = @"server_dep\silkroad\textdata\" + listName;
        if (!archive.TryGetFile(listPath, out _)) yield break;
        // Trim also strips the '\r' left by CRLF line ends.
        foreach (var raw in Decode(archive.ReadFile(listPath)).Split('\n'))
        {
            var name = raw.Trim();
            if (name.Length == 0 || name.StartsWith("//", StringComparison.Ordinal)) continue;
            var full = @"server_dep\silkroad\textdata\" + name;
            if (archive.TryGetFile(full, out _)) yield return full;
        }
    }

    private static IEnumerable<string[]> Rows(Pk2Archive archive, string path)
    {
        foreach (var raw in Decode(archive.ReadFile(path)).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
            // Empty fields are kept, so column indices stay positional.
            yield return line.Split('\t');
        }
    }

    /// <summary>
    /// Only an FF FE byte-order mark selects UTF-16LE, and those two bytes are skipped. Everything
    /// else is decoded as UTF-8.
    /// </summary>
    private static string Decode(byte[] bytes) =>
        bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)   // UTF-16LE + BOM
            : Encoding.UTF8.GetString(bytes);                          // UTF-8
}
