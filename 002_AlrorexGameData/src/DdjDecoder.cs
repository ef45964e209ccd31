/*
 * Decodes a .ddj texture into top-down BGRA bytes. Decode strips the optional prefix and reads the
 * DDS header, then either runs DecodeBlocks with a DXT block decoder or unpacks uncompressed
 * pixels through Channel. Block decoders fill a reused 16-entry buffer of packed ARGB values (blue
 * in the low byte, alpha in the top byte). Pixels the data never reaches stay zero, which is
 * transparent black.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Alrorex.GameData;

/// <summary>ALROREX .ddj dokularının çözülmüş hali: soldan sağa, üstten aşağı BGRA, satırlar arasında boşluk yok.</summary>
public sealed record DecodedImage(int Width, int Height, byte[] Bgra);

/// <summary>
/// Silkroad .ddj dokularını çözer.
///
/// Dosya "JM" ile başlıyorsa 20 baytlık önek atlanır; gerisi standart bir DDS dosyasıdır
/// (DXT1/DXT3/DXT5 ya da sıkıştırılmamış 16/24/32 bit).
/// </summary>
public static class DdjDecoder
{
    private const int DdjHeader = 20;

    public static DecodedImage Decode(byte[] ddj)
    {
        var offset = ddj.Length > 4 && ddj[0] == 'J' && ddj[1] == 'M' ? DdjHeader : 0;
        var dds = ddj.AsSpan(offset);
        // The 128 bytes are the 4-byte DDS magic plus the 124-byte header, so every fixed offset
        // read below is in range once this check passes.
        if (dds.Length < 128 || dds[0] != 'D' || dds[1] != 'D' || dds[2] != 'S')
            throw new InvalidDataException("DDS imzası bulunamadı.");

        // Standard DDS header offsets: height comes before width, and the pixel-format block
        // supplies flags, FourCC, bit count and the four channel masks.
        var height = BinaryPrimitives.ReadInt32LittleEndian(dds[12..]);
        var width = BinaryPrimitives.ReadInt32LittleEndian(dds[16..]);
        var flags = BinaryPrimitives.ReadInt32LittleEndian(dds[80..]);
        var fourCc = Encoding.ASCII.GetString(dds.Slice(84, 4));
        var bits = BinaryPrimitives.ReadInt32LittleEndian(dds[88..]);
        var redMask = BinaryPrimitives.ReadUInt32LittleEndian(dds[92..]);
        var greenMask = BinaryPrimitives.ReadUInt32LittleEndian(dds[96..]);
        var blueMask = BinaryPrimitives.ReadUInt32LittleEndian(dds[100..]);
        var alphaMask = BinaryPrimitives.ReadUInt32LittleEndian(dds[104..]);
        // Capping each side at 4096 keeps width * height * 4 at no more than 64 MiB, well inside
        // int range for the allocation below.
        if (width is <= 0 or > 4096 || height is <= 0 or > 4096)
            throw new InvalidDataException($"Geçersiz DDS boyutu {width}×{height}.");

        var data = dds[128..];
        var bgra = new byte[width * height * 4];
        if ((flags & 4) != 0) // DDPF_FOURCC
        {
            switch (fourCc)
            {
                case "DXT1": DecodeBlocks(data, width, height, bgra, 8, DecodeDxt1Block); break;
                case "DXT3": DecodeBlocks(data, width, height, bgra, 16, DecodeDxt3Block); break;
                case "DXT5": DecodeBlocks(data, width, height, bgra, 16, DecodeDxt5Block); break;
                default: throw new InvalidDataException($"Desteklenmeyen DDS sıkıştırması '{fourCc}'.");
            }
        }
        // Sıkıştırılmamış: kanallar maskelerle ayrılır ve tamsayı aritmetiğiyle 0-255'e ölçeklenir.
        else if (bits is 16 or 24 or 32)
        {
            var bytesPerPixel = bits / 8;
            // The second condition stops at truncated data. With 24 bits and 100 bytes left,
            // pixels 0 to 32 are read and the rest stay zero.
            for (var i = 0; i < width * height && (i + 1) * bytesPerPixel <= data.Length; i++)
            {
                uint px = bytesPerPixel switch
                {
                    3 => (uint)(data[i * 3] | data[i * 3 + 1] << 8 | data[i * 3 + 2] << 16),
                    4 => BinaryPrimitives.ReadUInt32LittleEndian(data[(i * 4)..]),
                    _ => BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 2)..]),
                };
                bgra[i * 4] = Channel(px, blueMask);
                bgra[i * 4 + 1] = Channel(px, greenMask);
                bgra[i * 4 + 2] = Channel(px, redMask);
                bgra[i * 4 + 3] = (flags & 1) != 0 && alphaMask != 0 ? Channel(px, alphaMask) : (byte)255; // DDPF_ALPHAPIXELS
            }
        }
        else
        {
            throw new InvalidDataException($"Desteklenmeyen DDS piksel biçimi (bayrak 0x{flags:X}, {bits} bit).");
        }
        return new DecodedImage(width, height, bgra);
    }

    /// <summary>
    /// Extracts a masked field and stretches it to 0-255. For mask 0xF800 the shift is 11 and max
    /// is 31, so a field of 16 becomes 16 * 255 / 31 = 131. A full 8-bit mask is returned unscaled.
    /// </summary>
    private static byte Channel(uint px, uint mask)
    {
        if (mask == 0) return 0;
        var shift = BitOperations.TrailingZeroCount(mask);
        var max = mask >> shift;
        var value = (px & mask) >> shift;
        return (byte)(max == 255 ? value : value * 255 / max);
    }

    private delegate void BlockDecoder(ReadOnlySpan<byte> block, Span<uint> pixels16);

    /// <summary>Blokları üstten alta, soldan sağa, DDS satır sırasında işle (veri erken biterse kalan bloklar boş kalır).</summary>
    private static void DecodeBlocks(ReadOnlySpan<byte> data, int width, int height, byte[] output, int blockSize, BlockDecoder decoder)
    {
        // Sizes round up so partial edge blocks are still decoded. Width 10 gives 3 blocks across,
        // and x 10 and 11 of the last block are skipped below.
        var blocksX = (width + 3) / 4;
        var blocksY = (height + 3) / 4;
        Span<uint> pixels = stackalloc uint[16];
        for (var by = 0; by < blocksY; by++)
        for (var bx = 0; bx < blocksX; bx++)
        {
            var start = (by * blocksX + bx) * blockSize;
            if (start + blockSize > data.Length) return;
            decoder(data.Slice(start, blockSize), pixels);
            for (var py = 0; py < 4; py++)
            for (var px = 0; px < 4; px++)
            {
                var x = bx * 4 + px;
                var y = by * 4 + py;
                if (x >= width || y >= height) continue;
                // Block pixels are row-major within the 4×4 block, which is the order ColorBlock
                // and the alpha tables use to fill them.
                var argb = pixels[py * 4 + px];
                var o = (y * width + x) * 4;
                output[o] = (byte)(argb & 0xFF);           // B
                output[o + 1] = (byte)((argb >> 8) & 0xFF);  // G
                output[o + 2] = (byte)((argb >> 16) & 0xFF); // R
                output[o + 3] = (byte)(argb >> 24);        // A
            }
        }
    }

    /// <summary>
    /// Expands a 5:6:5 colour by scaling each field to 0-255, so 0xF800 becomes opaque pure red
    /// (255, 0, 0).
    /// </summary>
    private static uint Rgb565(ushort c, byte a = 255)
    {
        var r = ((c >> 11) & 31) * 255 / 31;
        var g = ((c >> 5) & 63) * 255 / 63;
        var b = (c & 31) * 255 / 31;
        return (uint)(a << 24 | r << 16 | g << 8 | b);
    }

    private static void ColorBlock(ReadOnlySpan<byte> b, Span<uint> px, bool allowAlpha, Span<byte> alpha)
    {
        // Takes a weighted average per channel and always returns an opaque result. Weights 2 and
        // 1 over 3 turn reds 255 and 0 into 170.
        static uint Mix(uint a, uint c, int wa, int wb, int div)
        {
            var r = ((long)(a >> 16 & 255) * wa + (long)(c >> 16 & 255) * wb) / div;
            var g = ((long)(a >> 8 & 255) * wa + (long)(c >> 8 & 255) * wb) / div;
            var bl = ((long)(a & 255) * wa + (long)(c & 255) * wb) / div;
            return (uint)(0xFF000000u | r << 16 | g << 8 | bl);
        }

        var c0 = BinaryPrimitives.ReadUInt16LittleEndian(b);
        var c1 = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
        Span<uint> table = stackalloc uint[4];
        table[0] = Rgb565(c0);
        table[1] = Rgb565(c1);
        // DXT3 and DXT5 pass allowAlpha false, so they always use the four-colour table. Only DXT1
        // with c0 <= c1 takes the three-colour mode with a transparent fourth entry.
        if (c0 > c1 || !allowAlpha)
        {
            table[2] = Mix(table[0], table[1], 2, 1, 3);
            table[3] = Mix(table[0], table[1], 1, 2, 3);
        }
        else
        {
            table[2] = Mix(table[0], table[1], 1, 1, 2);
            table[3] = 0; // DXT1 1 bit saydamlık
        }
        var bits = BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
        for (var i = 0; i < 16; i++)
        {
            var index = (int)(bits >> (2 * i)) & 3;
            var argb = table[index];
            // A 16-entry alpha table replaces each pixel's alpha byte. The empty span from DXT1
            // keeps the table alpha, so entry 3 stays transparent there.
            if (alpha.Length == 16) argb = (argb & 0x00FFFFFF) | ((uint)alpha[i] << 24);
            px[i] = argb;
        }
    }

    private static void DecodeDxt1Block(ReadOnlySpan<byte> b, Span<uint> px) => ColorBlock(b, px, allowAlpha: true, alpha: []);

    private static void DecodeDxt3Block(ReadOnlySpan<byte> b, Span<uint> px)
    {
        Span<byte> alpha = stackalloc byte[16]; // 4 bit → 8 bit: yalnız x * 17, bölme yok
        for (var i = 0; i < 8; i++)
        {
            // Eight bytes carry 16 four-bit alphas, low nibble first, so byte 0xF0 gives 0 and
            // then 255.
            alpha[i * 2] = (byte)((b[i] & 0x0F) * 17);
            alpha[i * 2 + 1] = (byte)((b[i] >> 4) * 17);
        }
        ColorBlock(b[8..], px, allowAlpha: false, alpha: alpha);
    }

    private static void DecodeDxt5Block(ReadOnlySpan<byte> b, Span<uint> px)
    {
        Span<byte> alpha = stackalloc byte[16];
        Span<byte> a = stackalloc byte[8];
        a[0] = b[0];
        a[1] = b[1];
        // When a0 > a1, six steps are interpolated between the endpoints. With a0 = 255 and a1 =
        // 0, entry 2 is 6 * 255 / 7 = 218.
        if (a[0] > a[1])
        {
            for (var i = 1; i < 7; i++) a[i + 1] = (byte)(((7 - i) * a[0] + i * a[1]) / 7);
        }
        else
        {
            // Otherwise only four steps are interpolated, and the last two entries are fixed at 0
            // and 255.
            for (var i = 1; i < 5; i++) a[i + 1] = (byte)(((5 - i) * a[0] + i * a[1]) / 5);
            a[6] = 0;
            a[7] = 255;
        }
        // İndeksler 2. bayttan itibaren 3'er bit paketli.
        var bits = 0UL;
        // The six index bytes form a 48-bit little-endian value with three bits per pixel, pixel 0
        // lowest.
        for (var i = 0; i < 6; i++) bits |= (ulong)b[2 + i] << (8 * i);
        for (var i = 0; i < 16; i++) alpha[i] = a[(int)(bits >> (3 * i)) & 7];
        ColorBlock(b[8..], px, allowAlpha: false, alpha: alpha);
    }
}
