/*
 * Turns packet payloads held as continuous hex text into readable forms for a raw packet
 * inspector, and turns user input back into bytes. The readable forms are a spaced byte list, a
 * classic offset/hex/ASCII dump, and a one-line set of numeric readings at a chosen offset.
 * TryParse and TryParseOpcode accept loose user input, and ContainsAligned matches a search only
 * at byte boundaries. The formatting and search methods expect two hex digits per byte with no
 * separators. Values passes possible length-prefixed strings to Packet16Text, which rejects
 * invalid UTF-8 and control characters.
 */
using System.Globalization;
using System.Text;

namespace Alrorex.Shared.Game;

/// <summary>Ham paket inceleyicisi için hex biçimlendirme, ayrıştırma ve arama yardımcıları.</summary>
public static class PacketHex
{
    /// <summary>
    /// Puts a space between digit pairs and takes at most maxBytes pairs, adding a trailing
    /// ellipsis when bytes are cut. For "0A1B2C" with maxBytes 2 the result is "0A 1B …". A final
    /// unpaired digit is dropped because the pair count is hex.Length / 2, and that drop does not
    /// add the ellipsis.
    /// </summary>
    public static string Spaced(string hex, int maxBytes = int.MaxValue)
    {
        if (hex.Length == 0)
            return string.Empty;
        var count = Math.Min(hex.Length / 2, maxBytes);
        var builder = new StringBuilder(count * 3);
        for (var index = 0; index < count; index++)
        {
            if (index > 0)
                builder.Append(' ');
            builder.Append(hex, index * 2, 2);
        }
        if (count < hex.Length / 2)
            builder.Append(" …");
        return builder.ToString();
    }

    /// <summary>Hex kutusu için serbest giriş: boşluk, sekme, satır sonu, virgül ve '-' ayırıcı
    /// sayılır, "0x" ön ekleri atlanır. Hane sayısı tekse hata döner.</summary>
    public static bool TryParse(string text, out byte[] bytes, out string error)
    {
        bytes = [];
        error = null;
        // Empty or whitespace-only input succeeds with an empty array, so a cleared box means no
        // bytes rather than an error.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var builder = new StringBuilder(text.Length);
        var source = text.Trim();
        for (var index = 0; index < source.Length; index++)
        {
            var ch = source[index];
            if (ch is ' ' or '\t' or '\r' or '\n' or ',' or '-')
                continue;
            // 0x/0X ön eki atlanır.
            if (ch == '0' && index + 1 < source.Length && (source[index + 1] is 'x' or 'X'))
            {
                // The '0' and the 'x' are skipped together, so "0x1F" yields "1F". This happens
                // for any '0' directly followed by x or X, not only at the start of a group.
                index++;
                continue;
            }
            if (!Uri.IsHexDigit(ch))
            {
                // The reported position counts from 1 within the trimmed text, so leading
                // whitespace is not counted.
                error = $"Hex olmayan karakter: '{ch}' ({index + 1}. karakter).";
                return false;
            }
            builder.Append(ch);
        }
        // Digits are counted after separators are removed, so "1 23" fails with a count of 3 even
        // though it looks like two groups.
        if (builder.Length % 2 != 0)
        {
            error = $"Hex hane sayısı tek ({builder.Length}); her bayt iki hanedir.";
            return false;
        }
        bytes = Convert.FromHexString(builder.ToString());
        return true;
    }

    /// <summary>
    /// Accepts one to four hex digits with an optional 0x prefix and rejects zero. Null counts as
    /// empty. So "0x7021" gives 0x7021, while "", "0x", "12345" and "0000" all return false.
    /// </summary>
    public static bool TryParseOpcode(string text, out ushort opcode)
    {
        opcode = 0;
        var source = (text ?? string.Empty).Trim();
        if (source.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            source = source[2..];
        if (source.Length is 0 or > 4)
            return false;
        return ushort.TryParse(source, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out opcode) && opcode != 0;
    }

    /// <summary>Paketin tamamını standart iki-sütunlu hexdump olarak döndürür: 16 baytlık
    /// satırlar ofsetle birlikte, bayt sonrası ASCII yorumu. Boş paketler için "(veri
    /// yok)" döner.</summary>
    public static string Dump(string hex)
    {
        if (string.IsNullOrEmpty(hex))
            return "(veri yok)";
        var bytes = Convert.FromHexString(hex);
        var builder = new StringBuilder();
        for (var offset = 0; offset < bytes.Length; offset += 16)
        {
            // Each row starts with the offset as at least four uppercase hex digits, followed by
            // two spaces.
            builder.Append(offset.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
            for (var column = 0; column < 16; column++)
            {
                // Missing bytes on the last row are padded with three spaces so the ASCII column
                // lines up with full rows. Column 7 gets an extra space that splits the row into
                // two groups of eight.
                if (offset + column < bytes.Length)
                    builder.Append(bytes[offset + column].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                else
                    builder.Append("   ");
                if (column == 7)
                    builder.Append(' ');
            }
            builder.Append(' ');
            for (var column = 0; column < 16 && offset + column < bytes.Length; column++)
            {
                var value = bytes[offset + column];
                // Only printable ASCII 32–126 is shown as-is; every other byte becomes '.'.
                builder.Append(value is >= 32 and < 127 ? (char)value : '.');
            }
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>Bir konumdan başlayan yaygın okuma yorumlarını tek satırda verir. Konumda
    /// u16 uzunluk önekli geçerli bir UTF-8 dizgi varsa o da eklenir. Veri dışındaki konum
    /// için açıklayıcı bir ileti döner.</summary>
    public static string Values(string hex, int offset)
    {
        if (string.IsNullOrEmpty(hex))
            return "(veri yok)";
        var bytes = Convert.FromHexString(hex);
        if (offset < 0 || offset >= bytes.Length)
            return $"Konum {offset} veri dışında (uzunluk {bytes.Length}).";
        var data = bytes.AsSpan(offset);
        List<string> lines =
        [
            $"konum {offset} (0x{offset:X})",
            $"u8 {data[0]}",
        ];
        // Each wider reading is added only when enough bytes remain from the offset. BitConverter
        // uses the machine's byte order, so on little-endian hosts the bytes 34 12 give u16 4660.
        if (data.Length >= 2)
            lines.Add($"u16 {BitConverter.ToUInt16(data)}");
        if (data.Length >= 4)
        {
            lines.Add($"u32 {BitConverter.ToUInt32(data)}");
            lines.Add($"i32 {BitConverter.ToInt32(data)}");
            var float32 = BitConverter.ToSingle(data);
            // The float reading is included only when it is finite, so NaN and infinity bit
            // patterns are left out.
            if (float.IsFinite(float32))
                lines.Add("f32 " + float32.ToString("0.###", CultureInfo.InvariantCulture));
        }
        if (data.Length >= 8)
            lines.Add($"u64 {BitConverter.ToUInt64(data)}");
        if (data.Length >= 2)
        {
            // Geçerli UTF-8 ve denetim karakteri içermeyen dizgi kabul edilir.
            var prefix = (int)BitConverter.ToUInt16(data);
            // The string guess reuses the first two bytes as its length, which must be 1–512 and
            // fit in the remaining data. For example, 03 00 41 42 43 gives dizgi[3] "ABC".
            if (prefix is > 0 and <= 512 && data.Length >= 2 + prefix)
            {
                var text = Packet16Text(data.Slice(2, prefix));
                if (text is not null)
                    lines.Add($"dizgi[{prefix}] \"{text}\"");
            }
        }
        return string.Join(" · ", lines);
    }

    /// <summary>
    /// Returns null when the throwing decoder rejects the bytes as invalid UTF-8 or when any
    /// decoded character is a control character. Otherwise it returns the text.
    /// </summary>
    private static string Packet16Text(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return text.All(ch => !char.IsControl(ch)) ? text : null;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>Hex dizgide yalnız bayt sınırında (çift konumda) başlayan eşleşmeyi kabul
    /// eder; tek konumdaki kaymış eşleşmeler atlanır.</summary>
    public static bool ContainsAligned(string hex, string needle)
    {
        // An empty needle returns false instead of matching at every position.
        if (string.IsNullOrEmpty(hex) || needle.Length == 0)
            return false;
        var index = 0;
        while (true)
        {
            index = hex.IndexOf(needle, index, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return false;
            if (index % 2 == 0)
                return true;
            // After an odd hit the search resumes one digit later, so overlapping candidates are
            // still tried. In "0AB0", searching "AB" hits index 1, which is rejected, and the
            // retry from index 2 finds nothing.
            index += 1;
        }
    }
}
