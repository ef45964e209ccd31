/*
 * Parses the navigation files from the client's map folder into plain data: a region enable mask,
 * an object id-to-path table, per-region terrain with placed instances, obstacle edges and tile
 * flags, and per-object obstacle edges. Each binary reader walks the byte array forward with the
 * private Reader ref struct, which checks the leading ASCII signature and throws
 * InvalidDataException when a read or seek leaves the data. Fields that callers do not keep are
 * still read or skipped, so the fields after them stay aligned. ReadObject uses readFile to follow
 * compound and resource files to the path they name, until it reaches a mesh that ReadPrimMesh
 * turns into edges.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Alrorex.GameData.Navigation;

/// <summary>
/// Oyun istemcisinin harita klasöründeki navigasyon/çarpışma dosyalarının
/// okuyucuları.
/// </summary>
public static class NavMeshFormats
{
    /// <summary>
    /// Each signature is 12 ASCII characters, and Signature reads exactly that many bytes, so body
    /// fields start at byte 12.
    /// </summary>
    public const string TerrainSignature = "JMXVNVM 1000";
    public const string ObjectSignature = "JMXVBMS 0110";
    public const string ResourceSignature = "JMXVRES 0109";
    public const string CompoundSignature = "JMXVCPD 0101";
    public const string MapInfoSignature = "JMXVMFO 1000";
    public const string ObjectIndexSignature = "JMXVOBJI1000";

    /// <summary>
    /// <c>mapinfo.mfo</c>: imza, genişlik ve uzunluk (ikisi de I16), 8 bayt
    /// atlanıyor, sonra bölge doluluk maskesi.
    /// </summary>
    /// <returns>(Genişlik, uzunluk, doluluk maskesi: <see cref="RegionEnabled"/>).</returns>
    public static (int Width, int Length, byte[] Bits) ReadMapInfo(byte[] data)
    {
        var reader = new Reader(data);
        reader.Signature(MapInfoSignature);
        var width = reader.I16();
        var length = reader.I16();
        reader.Skip(8);
        // The 8192 bytes hold 65536 bits, one for each possible ushort region id.
        return ((int)width, (int)length, reader.Bytes(8192));
    }

    /// <summary>
    /// Bölgenin doluluk maskesindeki biti: bit 15'i dolu olan bölgeler ve
    /// ızgaranın dışında kalanlar kapalı sayılıyor.
    /// </summary>
    public static bool RegionEnabled(byte[] bits, int width, int length, ushort region)
    {
        // An id with bit 15 set is reported disabled before the map size or the mask is checked.
        if ((region & 0x8000) != 0) return false;
        // x is the low byte and z is bits 8 to 14, and both are checked against the size returned
        // by ReadMapInfo.
        var x = region & 0xff;
        var z = (region >> 8) & 0x7f;
        if (x >= width || z >= length) return false;

        // The mask is indexed by the whole id, most significant bit first. Region 0x1A2B (6699)
        // gives x 43 and z 26, then byte 837 and mask 128 >> 3 = 16. With an 8192-byte mask and
        // bit 15 clear, the index stays below 4096, so the length test only matters for a shorter
        // array.
        var index = region >> 3;
        return index < bits.Length && (bits[index] & (128 >> (region % 8))) != 0;
    }

    /// <summary>
    /// <c>object.ifo</c>: imza satırı, sayı satırı, sonra
    /// "NNNNN 0xHHHHHHHH "YOL"" biçiminde satırlar.
    /// Kimlikten nesne yoluna giden sözlük.
    /// </summary>
    public static Dictionary<int, string> ReadObjectIndex(byte[] data)
    {
        var text = Encoding.ASCII.GetString(data);
        // Splitting on '\n' alone leaves '\r' at the end of CRLF lines; the Trim calls remove it.
        var lines = text.Split('\n');
        // The first line must match the signature after trimming, and a text with fewer than two
        // lines throws even when the signature is present.
        if (lines.Length < 2 || lines[0].Trim() != ObjectIndexSignature)
            throw new InvalidDataException("object.ifo imzası (JMXVOBJI1000) bulunamadı.");

        var index = new Dictionary<int, string>();
        // The second line, the count, is never parsed; entries come only from the lines that
        // match.
        foreach (var raw in lines.Skip(2))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Kapanış tırnağı eksik satırlar tamamlanıyor.
            if (line.Count(c => c == '"') == 1 && !line.EndsWith('"'))
                line += "\"";

            // The pattern is not anchored, so text around the five-digit id, the hex flag and the
            // quoted path is ignored. The path is the non-empty text up to the next quote, and
            // lines that do not match are dropped without failing the file.
            var match = IndexLine.Match(line);
            if (!match.Success) continue;
            if (!int.TryParse(match.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                continue;
            // A repeated id overwrites the earlier entry, so the last line for that id wins.
            index[id] = match.Groups["path"].Value;
        }

        return index;
    }

    /// <summary>
    /// <c>nv_XXXX.nvm</c> gövdesi: imza, nesne kopyaları, hücreler, sınır ve
    /// iç engel çizgileri, sonra 96x96 hücre bayrağı.
    /// </summary>
    public static NavTerrain ReadTerrain(ushort region, byte[] data)
    {
        var reader = new Reader(data);
        reader.Signature(TerrainSignature);

        // The count is a signed 16-bit value, and a negative count throws instead of becoming a
        // list capacity.
        var objectCount = reader.I16();
        if (objectCount < 0)
            throw new InvalidDataException($"nv_{region:X4}.nvm: geçersiz nesne sayısı {objectCount}");

        var instances = new List<NavInstance>(objectCount);
        // Each instance record is 32 bytes plus 6 per link. The reads whose results are discarded
        // cover skipped fields and must keep their widths, or every later field shifts.
        for (var i = 0; i < objectCount; i++)
        {
            var index = reader.I32();
            var x = reader.F32();
            var height = reader.F32();
            var y = reader.F32();
            reader.I16();
            var yaw = reader.F32();
            var id = reader.U16();
            reader.U16();
            reader.U8();
            reader.U8();

            var home = reader.U16();
            var links = reader.I16();
            if (links < 0)
                throw new InvalidDataException($"nv_{region:X4}.nvm: geçersiz bağ sayısı {links}");
            // Links are skipped at 6 bytes each and are not stored in NavInstance.
            reader.Skip(links * 6);

            instances.Add(new NavInstance(index, x, height, y, yaw, id, home));
        }

        // A second I32 follows the cell count and is discarded. A count outside 0 to 1,000,000
        // throws before the loop runs.
        var cellCount = reader.I32();
        reader.I32();
        if (cellCount < 0 || cellCount > 1_000_000)
            throw new InvalidDataException($"nv_{region:X4}.nvm: geçersiz hücre sayısı {cellCount}");
        // Each cell is 17 bytes plus 2 per face, where the face count is the byte after the first
        // 16. Cells are walked only to reach the edge lists.
        for (var i = 0; i < cellCount; i++)
        {
            reader.Skip(16);
            var faces = reader.U8();
            reader.Skip(faces * 2);
        }

        var edges = new List<NavEdge>();
        // Border and internal counts are not range-checked, so a negative count simply yields no
        // edges.
        var borderCount = reader.I32();
        for (var i = 0; i < borderCount; i++)
        {
            var edge = ReadTerrainEdge(ref reader, NavEdgeFlags.Global);
            // Border records have 4 more bytes after the 23 that ReadTerrainEdge reads, so each
            // border record is 27 bytes and each internal record is 23.
            reader.Skip(4);
            edges.Add(edge);
        }

        var internalCount = reader.I32();
        for (var i = 0; i < internalCount; i++)
            edges.Add(ReadTerrainEdge(ref reader, NavEdgeFlags.Internal));

        // The body ends with 96 × 96 = 9216 tile records of 8 bytes each, stored in file order.
        // Only the middle 16-bit value is kept, and NavTerrain.TileBlocked tests its bit 0.
        const int tiles = NavTerrain.Tiles;
        var tileFlags = new short[tiles * tiles];
        for (var i = 0; i < tileFlags.Length; i++)
        {
            reader.I32();
            tileFlags[i] = reader.I16();
            reader.I16();
        }

        return new NavTerrain { Region = region, Instances = instances, Edges = edges, TileFlags = tileFlags };
    }

    /// <summary>
    /// The reader is passed by ref so that the caller's position advances; a copy would leave the
    /// caller reading the same bytes again.
    /// </summary>
    private static NavEdge ReadTerrainEdge(ref Reader r, NavEdgeFlags kind)
    {
        var fromX = r.F32();
        var fromZ = r.F32();
        var toX = r.F32();
        var toZ = r.F32();
        // The file's flag byte is ORed with Global or Internal, so every edge carries at least the
        // bit of the list it came from; bits already set in the byte are kept.
        var flags = (NavEdgeFlags)(r.U8() | (byte)kind);
        r.Skip(6);
        return new NavEdge(fromX, fromZ, toX, toZ, flags);
    }

    /// <summary>
    /// Bir nesne dosyasını engel çizgilerine çözer: <c>.bms</c> doğrudan
    /// okunuyor, <c>.cpd</c> ve <c>.res</c> içindeki yol sınırlı derinlikte
    /// izleniyor.
    /// </summary>
    public static NavObjectMesh? ReadObject(string path, Func<string, byte[]?> readFile, int depth = 0)
    {
        // depth counts hops through compound and resource files. Up to five files in a chain are
        // followed, and a deeper chain or a loop ends as null.
        if (depth > 4 || string.IsNullOrWhiteSpace(path))
            return null;

        // When readFile returns null, the result is null rather than an exception; malformed
        // content still throws from Reader.
        var data = readFile(path);
        if (data is null) return null;

        // A path ending in .res takes the resource branch. Otherwise the last character picks the
        // format: any path ending in 'd', 'r' or 's' takes that branch, whatever its full extension.
        switch (path.EndsWith(".res", StringComparison.OrdinalIgnoreCase) ? 'r' : char.ToLowerInvariant(path[^1]))
        {
            case 'd':
            {
                var reader = new Reader(data);
                reader.Signature(CompoundSignature);
                // Right after its signature, a compound file holds the offset of a length-prefixed
                // path; zero or a negative offset gives null.
                var pathOffset = reader.I32();
                if (pathOffset <= 0) return null;
                reader.Seek(pathOffset);
                return ReadObject(reader.Str(), readFile, depth + 1);
            }

            case 'r':
            {
                var reader = new Reader(data);
                reader.Signature(ResourceSignature);
                // The resource path offset is 28 bytes past the signature, at byte 40, and it is
                // handled the same way as in the compound case.
                reader.Skip(28);
                var pathOffset = reader.I32();
                if (pathOffset <= 0) return null;
                reader.Seek(pathOffset);
                return ReadObject(reader.Str(), readFile, depth + 1);
            }

            case 's': // .bms
            {
                return ReadPrimMesh(path, data);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// <c>JMXVBMS</c> gövdesi: 12 tam sayılık başlık (7. değer gövdenin
    /// konumu, 11. değer bayraklar), köşeler, gruplar, sonra önce dış sonra
    /// iç engel satırları.
    /// </summary>
    public static NavObjectMesh? ReadPrimMesh(string path, byte[] data)
    {
        var reader = new Reader(data);
        reader.Signature(ObjectSignature);

        // The header is 12 values (48 bytes) read into a stack buffer. Only index 7, the vertex
        // block offset, and index 11, the flag bits, are used.
        Span<int> header = stackalloc int[12];
        for (var i = 0; i < header.Length; i++)
            header[i] = reader.I32();
        var vertexOffset = header[7];
        var bits = header[11];
        // A vertex offset that is not positive gives null rather than an error.
        if (vertexOffset <= 0) return null;

        reader.Seek(vertexOffset);
        var vertCount = reader.I32();
        if (vertCount is < 0 or > 1_000_000)
            throw new InvalidDataException($"{path}: geçersiz köşe sayısı {vertCount}");
        var x = new float[vertCount];
        var z = new float[vertCount];
        // Each vertex is 13 bytes: three floats and a byte. The middle float is discarded, so
        // edges keep only x and z.
        for (var i = 0; i < vertCount; i++)
        {
            x[i] = reader.F32();
            _ = reader.F32();
            z[i] = reader.F32();
            _ = reader.U8();
        }

        var groups = reader.I32();
        // Groups are skipped at 8 bytes each, or 9 when flag bit 1 is set; a negative group count
        // makes Skip throw.
        reader.Skip(groups * (8 + ((bits & 2) != 0 ? 1 : 0)));

        var edges = new List<NavEdge>();
        var hasRailing = false;
        // Two edge lists follow. Pass 0 marks its edges Global and pass 1 marks them Internal,
        // which gives Edges its outer-then-inner order.
        for (var pass = 0; pass < 2; pass++)
        {
            var count = reader.I32();
            if (count is < 0 or > 1_000_000)
                throw new InvalidDataException($"{path}: geçersiz kenar sayısı {count}");

            for (var i = 0; i < count; i++)
            {
                // A record holds two 16-bit vertex indices, 4 skipped bytes and a flag byte, plus
                // one more byte when flag bit 0 is set.
                var from = reader.I16();

                var to = reader.I16();
                reader.Skip(4);
                var flags = (NavEdgeFlags)reader.U8() | (pass == 0 ? NavEdgeFlags.Global : NavEdgeFlags.Internal);
                if ((bits & 1) != 0)
                    reader.U8(); // 9 baytlık kayıtlar

                // A record with an index outside the vertex arrays is dropped only after it is
                // fully read, so the position stays on record boundaries; HasRailing counts only
                // the records that are kept.
                if (from < 0 || to < 0 || from >= vertCount || to >= vertCount)
                    continue;

                if ((flags & NavEdgeFlags.Railing) != 0)
                    hasRailing = true;

                edges.Add(new NavEdge(x[from], z[from], x[to], z[to], flags));
            }
        }

        return new NavObjectMesh { Path = path, Edges = edges, HasRailing = hasRailing };
    }

    /// <summary>
    /// The compiled pattern is shared by all ReadObjectIndex calls: a five-digit id, a space, 0x
    /// with eight hex digits, a space, then a quoted path.
    /// </summary>
    private static readonly Regex IndexLine = new(
        "(?<id>\\d{5}) (?<flag>0x[a-fA-F0-9]{8}) \"(?<path>.+?)\"",
        RegexOptions.Compiled);

    /// <summary>
    /// Bayt dizisi üzerinde sıralı, little-endian okuyucu.
    /// </summary>
    internal ref struct Reader(byte[] data)
    {
        /// <summary>
        /// _pos starts at 0 and points at the next byte to read; Take advances it and Seek sets it.
        /// </summary>
        private readonly byte[] _data = data;
        private int _pos;

        public void Signature(string expected)
        {
            // The comparison is exact and case-sensitive. Data shorter than the signature throws
            // from Take before any comparison is made.
            var actual = Encoding.ASCII.GetString(Take(expected.Length));
            if (actual != expected)
                throw new InvalidDataException($"imza '{expected}' bekleniyordu, '{actual}' bulundu");
        }

        public void Seek(int offset)
        {
            // An offset equal to the length is accepted and places the reader at the end, so the
            // next read throws.
            if (offset < 0 || offset > _data.Length)
                throw new InvalidDataException($"konum {offset} dosya dışında ({_data.Length})");
            _pos = offset;
        }

        public void Skip(int n) => Take(n);

        public byte U8() => Take(1)[0];

        public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));

        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public byte[] Bytes(int n) => Take(n).ToArray();

        public string Str()
        {
            // A string is an I32 length followed by that many bytes, cut at the first zero byte. A
            // length of 0 gives an empty string, which ReadObject then treats as no path.
            var length = I32();
            if (length is < 0 or > 8192)
                throw new InvalidDataException($"geçersiz metin uzunluğu {length}");
            var bytes = Take(length);
            var end = bytes.IndexOf((byte)0);
            return Encoding.ASCII.GetString(end >= 0 ? bytes[..end] : bytes);
        }

        private ReadOnlySpan<byte> Take(int n)
        {
            // Every read passes through this bounds check, so truncated data surfaces as
            // InvalidDataException with the position, the requested size and the data length in
            // the message.
            if (n < 0 || _pos + n > _data.Length)
                throw new InvalidDataException($"dosya beklenenden kısa ({_pos}+{n} > {_data.Length})");
            var span = _data.AsSpan(_pos, n);
            _pos += n;
            return span;
        }
    }
}
