/*
 * Reads folder listings and file bytes from a PK2 archive. Open parses the 256-byte header and,
 * for encrypted archives, sets up Blowfish with a key derived from the password, checking that key
 * against the header's checksum before handing the open stream to the instance. ReadFolder walks a
 * chain of fixed 20-entry blocks from a start position, decrypting each block and caching the
 * result by that position. ListFolder and TryGetFile resolve paths one folder at a time,
 * case-insensitively, and ReadFile copies the stored bytes at an entry's data position without
 * decrypting them.
 */
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Alrorex.Protocol.Security;

namespace Alrorex.GameData;

/// <summary>
/// For folders DataPosition is the folder's first block, and for files it is the data offset;
/// NextBlock is the entry's chain field as read, and ModifiedUtc is null when the stored time is
/// zero, negative or not a valid file time.
/// </summary>
public sealed record Pk2Entry(Pk2EntryType Type, string Name, long DataPosition, int Size, long NextBlock, DateTime? ModifiedUtc);

public sealed class Pk2Archive : IDisposable
{
    private static readonly byte[] BaseKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    public const string DefaultPassword = "169841";
    private const string ChecksumPlainText = "Joymax Pak File";
    private const int HeaderSize = 256;
    private const int EntrySize = 128;
    private const int EntriesPerBlock = 20;
    private const int MaxBlocksPerFolder = 100000;

    private readonly FileStream _stream;
    private readonly Blowfish? _blowfish;
    private readonly Dictionary<long, IReadOnlyList<Pk2Entry>> _folderCache = [];

    private Pk2Archive(string path, FileStream stream, Blowfish? blowfish, string signature, int version, bool encrypted)
    {
        Path = path; _stream = stream; _blowfish = blowfish; Signature = signature; FormatVersion = version; Encrypted = encrypted;
    }

    public string Path { get; }
    public string Signature { get; }
    public int FormatVersion { get; }
    public bool Encrypted { get; }

    /// <summary>
    /// Each of the first (at most 56) password bytes is XORed with the base-key byte at the same
    /// index, so the key is as long as the trimmed password; an empty password gives an empty key,
    /// which Open rejects.
    /// </summary>
    public static byte[] DeriveKey(string password)
    {
        byte[] keyChars = Encoding.ASCII.GetBytes(password);
        int passLen = Math.Min(keyChars.Length, 56);
        byte[] derived = new byte[56];
        Array.Copy(BaseKey, derived, BaseKey.Length);
        byte[] result = new byte[passLen];
        for (int i = 0; i < passLen; i++) result[i] = (byte)((keyChars[i] ^ derived[i]) & 0xFF);
        return result;
    }

    public static Pk2Archive Open(string path, string password = DefaultPassword)
    {
        // The share flags let other processes keep writing to or deleting the file while this
        // reader holds it open.
        FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        try
        {
            byte[] header = new byte[HeaderSize];
            fs.ReadExactly(header);
            // Header fields as read here: a 30-byte signature with trailing NULs trimmed, an Int32
            // version at offset 30, the encrypted flag at 34 and a 16-byte checksum at 35.
            string signature = Encoding.ASCII.GetString(header, 0, 30).TrimEnd('\0');
            int version = BitConverter.ToInt32(header, 30);
            bool encrypted = header[34] == 1;
            ReadOnlySpan<byte> expectedChecksum = header.AsSpan(35, 16);

            Blowfish? blowfish = null;
            if (encrypted)
            {
                blowfish = new Blowfish();
                byte[] key = DeriveKey(password);
                if (key.Length == 0) throw new InvalidDataException("PK2 parolası boş olamaz.");
                blowfish.Initialize(key);
                // The key is checked by encrypting a fixed plain text and comparing only its first
                // three bytes with the header checksum, so a wrong password fails here before any
                // block is decoded.
                byte[] probe = blowfish.Encode(Encoding.ASCII.GetBytes(ChecksumPlainText));
                if (probe == null || probe[0] != expectedChecksum[0] || probe[1] != expectedChecksum[1] || probe[2] != expectedChecksum[2])
                    throw new InvalidDataException($"{System.IO.Path.GetFileName(path)} açılamadı: PK2 anahtarı uyuşmuyor (varsayılan anahtar {DefaultPassword} denendi).");
            }

            return new Pk2Archive(path, fs, blowfish, signature, version, encrypted);
        }
        catch
        {
            // No archive object owns the stream yet, so it is closed here before the exception is
            // rethrown.
            fs.Dispose();
            throw;
        }
    }

    public IReadOnlyList<Pk2Entry> ListRoot() => ReadFolder(HeaderSize);

    public IReadOnlyList<Pk2Entry> ListFolder(string folderPath)
    {
        // The root's first block sits right after the header; each path part then moves to the
        // matching subfolder's first block, and any missing part throws.
        long folderPosition = HeaderSize;
        foreach (string part in SplitPath(folderPath))
        {
            Pk2Entry? child = ReadFolder(folderPosition).FirstOrDefault(e => e.Type == Pk2EntryType.Folder && string.Equals(e.Name, part, StringComparison.OrdinalIgnoreCase));
            if (child is null) throw new DirectoryNotFoundException($"PK2 klasörü bulunamadı: {folderPath}");
            folderPosition = child.DataPosition;
        }
        return ReadFolder(folderPosition);
    }

    public bool TryGetFile(string filePath, out Pk2Entry entry)
    {
        entry = null!;
        string[] parts = SplitPath(filePath).ToArray();
        // A path that is empty or made only of separators has no parts and is simply not found.
        if (parts.Length == 0) return false;
        IReadOnlyList<Pk2Entry> folder;
        // One part means a root lookup; otherwise the folder is resolved from every part but the
        // last, and a missing folder becomes false instead of an exception.
        try { folder = parts.Length == 1 ? ListRoot() : ListFolder(string.Join('\\', parts[..^1])); }
        catch (DirectoryNotFoundException) { return false; }
        Pk2Entry? hit = folder.FirstOrDefault(e => e.Type == Pk2EntryType.File && string.Equals(e.Name, parts[^1], StringComparison.OrdinalIgnoreCase));
        if (hit is null) return false;
        entry = hit;
        return true;
    }

    public byte[] ReadFile(Pk2Entry entry)
    {
        if (entry.Type != Pk2EntryType.File) throw new ArgumentException("Yalnız dosya girdileri okunabilir.", nameof(entry));
        // Bounds are checked before allocating, so a corrupt size or offset cannot read past the
        // end of the archive.
        if (entry.Size < 0 || entry.DataPosition < 0 || entry.DataPosition + entry.Size > _stream.Length)
            throw new InvalidDataException($"PK2 girdisi arşiv sınırları dışında: {entry.Name}");
        byte[] data = new byte[entry.Size];
        // Seek and read must stay together under the lock, because every caller shares this one
        // stream position.
        lock (_stream) { _stream.Position = entry.DataPosition; _stream.ReadExactly(data); }
        return data;
    }

    public byte[] ReadFile(string filePath)
    {
        if (!TryGetFile(filePath, out Pk2Entry entry)) throw new FileNotFoundException($"PK2 içinde dosya bulunamadı: {filePath}");
        return ReadFile(entry);
    }

    private IReadOnlyList<Pk2Entry> ReadFolder(long position)
    {
        // The cache is only checked under the lock, so two threads may both read the same folder;
        // the last write stores an equal listing.
        lock (_folderCache) if (_folderCache.TryGetValue(position, out IReadOnlyList<Pk2Entry>? cached)) return cached;
        List<Pk2Entry> result = [];
        HashSet<long> seenBlocks = [];
        for (long blockPosition = position; blockPosition > 0;)
        {
            // Remembering visited blocks and capping their count stops a chain that loops back on
            // itself or runs on without end.
            if (!seenBlocks.Add(blockPosition) || seenBlocks.Count > MaxBlocksPerFolder) throw new InvalidDataException("PK2 blok zinciri döngü içeriyor veya bozuk.");
            if (blockPosition + EntriesPerBlock * EntrySize > _stream.Length) throw new InvalidDataException("PK2 bloğu arşiv sınırları dışında.");
            byte[] encoded = new byte[EntriesPerBlock * EntrySize];
            lock (_stream) { _stream.Position = blockPosition; _stream.ReadExactly(encoded); }
            // Unencrypted archives use the block bytes as they are.
            byte[] raw = _blowfish is null ? encoded : _blowfish.Decode(encoded) ?? throw new InvalidDataException("PK2 bloğu çözülemedi.");

            long nextBlock = 0;
            for (int i = 0; i < EntriesPerBlock; i++)
            {
                int offset = i * EntrySize;
                Pk2EntryType type = (Pk2EntryType)raw[offset];
                // The name holds at most 89 bytes after the type byte and ends at the first NUL;
                // for example, a NUL at offset + 6 gives a 5-byte name.
                int nameLength = Array.IndexOf(raw, (byte)0, offset + 1, 89);
                nameLength = nameLength < 0 ? 89 : nameLength - (offset + 1);
                string name = Encoding.ASCII.GetString(raw, offset + 1, nameLength);
                long accessTime = BitConverter.ToInt64(raw, offset + 98);
                long filePosition = BitConverter.ToInt64(raw, offset + 106);
                int size = BitConverter.ToInt32(raw, offset + 114);
                long chainPosition = BitConverter.ToInt64(raw, offset + 118);
                // Only the last slot's chain field links to the next block, and a zero or negative
                // value ends the loop.
                if (i == EntriesPerBlock - 1) nextBlock = chainPosition;
                // Other type values are skipped, as are the "." and ".." entries, so a listing
                // holds only the folder's own children.
                if (type is Pk2EntryType.Folder or Pk2EntryType.File && name is not "." and not "..")
                    result.Add(new Pk2Entry(type, name, filePosition, size, chainPosition, ToUtc(accessTime)));
            }
            blockPosition = nextBlock;
        }
        lock (_folderCache) _folderCache[position] = result;
        return result;
    }

    private static DateTime? ToUtc(long fileTime)
    {
        if (fileTime <= 0) return null;
        try { return DateTime.FromFileTimeUtc(fileTime); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static IEnumerable<string> SplitPath(string path) => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

    public void Dispose() => _stream.Dispose();
}
