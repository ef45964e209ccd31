using System.Globalization;
using System.Text.Json;

namespace Alrorex.Shared.Game;

/// <summary>
/// phBot'un PaketKaydı eklentisinin JSONL dosyalarına yazdığı paket yakalamalarını okur.
/// </summary>
public static class PhbotCapture
{
    /// <summary>Yakalamaların bulunduğu klasör (AppPaths.Root altındaki phbot-paket).</summary>
    public static string Directory => Path.Combine(AppPaths.Root, "phbot-paket");

    /// <summary>Klasördeki en son değişen phbot-*.jsonl dosyasının tam yolu; yoksa null.</summary>
    public static string? Latest(string? directory = null)
    {
        string dir = directory ?? Directory;
        if (!System.IO.Directory.Exists(dir)) return null;
        // When several files match, the one with the newest UTC write time wins; no match gives
        // null.
        return new DirectoryInfo(dir).GetFiles("phbot-*.jsonl")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>
    /// PaketKaydı'nın tek JSON satırını <see cref="PacketRecord"/>'a çevirir. Şifreli paketlerin ve
    /// PacketNames.Sensitive'daki opcode'ların verisi gizlenir. Boş ya da çözümlenemeyen satırlar için null.
    /// </summary>
    public static PacketRecord? ParseLine(string line, long seq)
    {
        // Blank or whitespace-only lines return null before any JSON parsing.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;

            // The timestamp is parsed culture-invariantly as local time and stored as UTC. If it
            // is missing or unparseable, the current UTC time is used. A non-string "t" throws and
            // the whole line yields null.
            DateTime ts = r.TryGetProperty("t", out var tv) && DateTime.TryParse(tv.GetString(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local)
                ? local.ToUniversalTime() : DateTime.UtcNow;

            // "not": phBot'un paket olmayan durum satırları; bu satırlarda "op" yok, metin olarak döndürülür.
            if (r.TryGetProperty("not", out var noteEl))
            {
                // This query is lazy and is enumerated twice on the next line. Both passes run
                // while the document is still alive, so it must not be deferred past the using
                // scope.
                var pieces = r.EnumerateObject().Where(p => p.Name is not ("t" or "not")).Select(p => $"{p.Name}={p.Value}");
                string text = "phBot: " + noteEl.GetString() + (pieces.Any() ? " (" + string.Join(", ", pieces) + ")" : string.Empty);
                return new PacketRecord(seq, ts, false, 0, false, false, 0, null, false, false, text);
            }

            if (!r.TryGetProperty("op", out var opEl)) return null;
            ushort opcode;
            // A number outside 0..65535 or with a fraction throws FormatException, which makes the
            // line null.
            if (opEl.ValueKind == JsonValueKind.Number) opcode = opEl.GetUInt16();
            else if (!PacketHex.TryParseOpcode(opEl.GetString(), out opcode)) return null;

            // Only an exact "S" marks a client packet; a missing or other value counts as server.
            bool client = r.TryGetProperty("d", out var dEl) && dEl.GetString() == "S";
            string? data = r.TryGetProperty("x", out var xEl) ? xEl.GetString() : null;
            // Only a numeric 1 counts as encrypted; a string "1" or true does not.
            bool encrypted = r.TryGetProperty("g", out var gEl) && gEl.ValueKind == JsonValueKind.Number && gEl.GetInt32() == 1;
            // Without "n", length is hex digits / 2, e.g. "0A1B" gives 2 bytes.
            int length = r.TryGetProperty("n", out var nEl) && nEl.ValueKind == JsonValueKind.Number ? nEl.GetInt32() : (data?.Length ?? 0) / 2;

            // Şifreli ya da duyarlı opcode'lu paketlerin verisi gizli olarak döndürülür.
            if (encrypted || PacketNames.Sensitive.Contains(opcode))
                return new PacketRecord(seq, ts, client, opcode, false, false, length, null, true, false, null);

            // Missing "x" becomes an empty string, so null data appears only on hidden and note
            // records.
            return new PacketRecord(seq, ts, client, opcode, false, false, length, data ?? string.Empty, false, false, null);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }
}
