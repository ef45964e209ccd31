// Stand-in: oyun istemcisinin .pk2 arşivleri yerine, testler ve oyun sunucusu stand-in'i için
// küçük, ŞİFRESİZ .pk2 arşivi yazar (Alrorex.GameData.Pk2Archive'ın okuduğu düzende).
using System.Buffers.Binary;
using System.Text;

namespace Alrorex.Stubs.ClientFolder;

/// <summary>
/// Düzen: 256 baytlık başlık (imza, sürüm, 34. bayt 0 = şifresiz); kök klasör 256'da başlar. Klasör,
/// 20 girdi × 128 baytlık blokların zinciridir; bir sonraki blok 19. girdinin 118. baytındadır.
/// Girdi: tür (1 klasör, 2 dosya), 1'den itibaren ad, 98'de FILETIME (0), 106'da konum, 114'te boyut.
/// Dosya verisi ham yazılır.
/// </summary>
public sealed class Pk2Writer
{
    private const int HeaderSize = 256;
    private const int EntrySize = 128;
    private const int EntriesPerBlock = 20;
    private const byte FolderType = 1;
    private const byte FileType = 2;

    private readonly Folder _root = new();

    private sealed class Folder
    {
        public SortedDictionary<string, Folder> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
        public SortedDictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Dosyayı '\' ya da '/' ile ayrılmış yola ekler; ara klasörler kendiliğinden açılır.</summary>
    public Pk2Writer Add(string path, byte[] data)
    {
        var parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        var folder = _root;
        foreach (var part in parts[..^1])
        {
            if (!folder.Folders.TryGetValue(part, out var child)) folder.Folders[part] = child = new Folder();
            folder = child;
        }
        folder.Files[parts[^1]] = data;
        return this;
    }

    public Pk2Writer Add(string path, string text) => Add(path, Encoding.UTF8.GetBytes(text));

    public byte[] Build()
    {
        var buffer = new List<byte>(new byte[HeaderSize]);
        Put(buffer, 0, Encoding.ASCII.GetBytes("JoyMax File Manager!\n"));
        var files = new List<(int Entry, byte[] Data)>();
        WriteFolder(buffer, _root, files);

        // Dosya verisi klasör bloklarının ardından sırayla gelir.
        var index = buffer.ToArray();
        using var output = new MemoryStream();
        output.Write(index);
        foreach (var (entry, data) in files)
        {
            BinaryPrimitives.WriteInt64LittleEndian(index.AsSpan(entry + 106), output.Length);
            BinaryPrimitives.WriteInt32LittleEndian(index.AsSpan(entry + 114), data.Length);
            output.Write(data);
        }
        output.Position = 0;
        output.Write(index);
        return output.ToArray();
    }

    /// <summary>Klasörün bloklarını sona ekler, alt klasörleri ardından yazar; ilk bloğun konumunu döner.</summary>
    private static long WriteFolder(List<byte> buffer, Folder folder, List<(int Entry, byte[] Data)> files)
    {
        var entries = folder.Folders.Select(f => (f.Key, (object)f.Value))
            .Concat(folder.Files.Select(f => (f.Key, (object)f.Value))).ToList();
        var blockCount = Math.Max(1, (entries.Count + EntriesPerBlock - 1) / EntriesPerBlock);
        var blocks = new int[blockCount];
        for (var b = 0; b < blockCount; b++)
        {
            blocks[b] = buffer.Count;
            buffer.AddRange(new byte[EntriesPerBlock * EntrySize]);
        }
        for (var b = 0; b + 1 < blockCount; b++)
            Put(buffer, blocks[b] + 19 * EntrySize + 118, BitConverter.GetBytes((long)blocks[b + 1]));

        for (var i = 0; i < entries.Count; i++)
        {
            var (name, value) = entries[i];
            var entry = blocks[i / EntriesPerBlock] + i % EntriesPerBlock * EntrySize;
            Put(buffer, entry + 1, Encoding.ASCII.GetBytes(name));
            if (value is Folder child)
            {
                buffer[entry] = FolderType;
                var position = WriteFolder(buffer, child, files);
                Put(buffer, entry + 106, BitConverter.GetBytes(position));
            }
            else
            {
                buffer[entry] = FileType;
                files.Add((entry, (byte[])value));
            }
        }
        return blocks[0];
    }

    private static void Put(List<byte> buffer, int at, byte[] bytes)
    {
        for (var i = 0; i < bytes.Length; i++) buffer[at + i] = bytes[i];
    }
}
