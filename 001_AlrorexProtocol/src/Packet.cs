/*
 * Builds and parses one packet payload in two phases. While unlocked, bytes are appended to a
 * MemoryStream by little-endian Write methods. Lock snapshots them into an array, after which only
 * the Read methods work, moving a cursor through that array. Strings are prefixed with a 2-byte
 * length: a byte count for ReadString/WriteString, and a UTF-16 character count for the Unicode
 * pair.
 */
using System.Buffers.Binary;
using System.Text;

namespace Alrorex.Protocol;

/// <summary>
/// İstemci-sunucu arasında gidip gelen bir Silkroad paketi. Üretildikten sonra kilitlenir;
/// kilitlenmiş pakette okuma yapılır, kilitlenmemiş pakete yazma.
/// </summary>
public sealed class Packet
{
    /// <summary>Varsayılan metin kodlaması (BOM'suz UTF-8).</summary>
    public static readonly Encoding DefaultTextEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Exactly one of _buffer and _payload is non-null: _buffer while writable, _payload after
    /// Lock.
    /// </summary>
    private MemoryStream? _buffer;
    private byte[]? _payload;
    /// <summary>
    /// Read cursor into _payload, reset to 0 by the first Lock.
    /// </summary>
    private int _position;

    public Packet(ushort opcode, bool encrypted = false, bool massive = false)
    {
        // Encrypted and massive are mutually exclusive flags.
        if (encrypted && massive)
            throw new ArgumentException("Bir paket hem massive hem şifreli olamaz.");

        Opcode = opcode;
        Encrypted = encrypted;
        Massive = massive;
        _buffer = new MemoryStream();
    }

    public Packet(ushort opcode, bool encrypted, bool massive, byte[] bytes, int offset, int length)
        : this(opcode, encrypted, massive)
    {
        // The bytes are copied into the write buffer, so this packet is still unlocked and must be
        // locked before it can be read.
        _buffer!.Write(bytes, offset, length);
    }

    public ushort Opcode { get; }
    public bool Encrypted { get; }
    public bool Massive { get; }
    public bool Locked => _payload is not null;

    /// <summary>Pakete yazılmış/payload içindeki toplam bayt sayısı.</summary>
    public int Length => _payload?.Length ?? (int)_buffer!.Length;

    /// <summary>Okuma imleci (kilitli pakette).</summary>
    public int Position => _position;

    /// <summary>Okunmamış bayt sayısı.</summary>
    public int Remaining => _payload is null ? 0 : _payload.Length - _position;

    /// <summary>
    /// Idempotent: a second call keeps the existing payload and does not rewind the cursor.
    /// </summary>
    public Packet Lock()
    {
        if (_payload is null)
        {
            // ToArray copies the stream; disposing and nulling it makes every later Write throw
            // through Writer.
            _payload = _buffer!.ToArray();
            _buffer.Dispose();
            _buffer = null;
            _position = 0;
        }

        return this;
    }

    /// <summary>
    /// A copy is returned in both states, so callers cannot alter the stored payload.
    /// </summary>
    public byte[] GetBytes() => _payload is not null
        ? (byte[])_payload.Clone()
        : _buffer!.ToArray();

    /// <summary>
    /// Exposes the whole payload without copying and ignores the read cursor.
    /// </summary>
    public ReadOnlySpan<byte> PayloadSpan => _payload ?? throw new InvalidOperationException("Paket kilitli değil.");

    // ---- Yazma -------------------------------------------------------------

    private MemoryStream Writer => _buffer ?? throw new InvalidOperationException("Kilitli pakete yazılamaz.");

    /// <summary>
    /// Every Write returns this so calls can be chained.
    /// </summary>
    public Packet WriteByte(byte value) { Writer.WriteByte(value); return this; }
    public Packet WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

    public Packet WriteUShort(ushort value)
    {
        Span<byte> buffer = stackalloc byte[2];
        // Little-endian, so 0x1234 is written as the bytes 34 12.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteUInt(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteInt(int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteShort(short value)
    {
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteFloat(float value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteULong(ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        Writer.Write(buffer);
        return this;
    }

    public Packet WriteBytes(byte[] value) { Writer.Write(value, 0, value.Length); return this; }
    public Packet WriteBytes(ReadOnlySpan<byte> value) { Writer.Write(value); return this; }

    /// <summary>Uzunluk önekli dizgi: 2 bayt uzunluk + dizgi baytları.</summary>
    public Packet WriteString(string value, Encoding? encoding = null)
    {
        // A null string is written as an empty one, which is just the two zero prefix bytes. The
        // prefix is the encoded byte count, so "ğ" gets a prefix of 2 in UTF-8.
        byte[] bytes = (encoding ?? DefaultTextEncoding).GetBytes(value ?? string.Empty);
        if (bytes.Length > ushort.MaxValue)
            throw new ArgumentException("Dizgi paket için çok uzun.", nameof(value));

        WriteUShort((ushort)bytes.Length);
        Writer.Write(bytes);
        return this;
    }

    /// <summary>Uzunluk önekli UTF-16 LE dizgi: 2 bayt karakter sayısı + dizgi baytları.</summary>
    public Packet WriteUnicode(string value)
    {
        value ??= string.Empty;

        // The prefix counts UTF-16 characters, not bytes: "ab" becomes 02 00 61 00 62 00. The
        // checked cast throws OverflowException above 65535 characters.
        WriteUShort(checked((ushort)value.Length));
        Writer.Write(Encoding.Unicode.GetBytes(value));
        return this;
    }

    // ---- Okuma -------------------------------------------------------------

    private ReadOnlySpan<byte> Take(int count)
    {
        if (_payload is null)
            throw new InvalidOperationException("Kilitlenmemiş paketten okunamaz.");
        // A negative count or a read past the end throws without moving the cursor.
        if (count < 0 || _position + count > _payload.Length)
            throw new PacketReadException(Opcode, _position, count, _payload.Length);

        // The slice is a view into _payload and is not copied; only ReadBytes copies it.
        var slice = _payload.AsSpan(_position, count);
        _position += count;
        return slice;
    }

    /// <summary>
    /// Each reader mirrors its writer and advances the cursor by the value's size.
    /// </summary>
    public byte ReadByte() => Take(1)[0];
    public bool ReadBool() => ReadByte() != 0;
    public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short ReadShort() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public uint ReadUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong ReadULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public long ReadLong() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    public byte[] ReadBytes(int count) => Take(count).ToArray();

    /// <summary>
    /// Skip uses the same bounds check as a read but discards the bytes.
    /// </summary>
    public void Skip(int count) => Take(count);

    public string ReadString(Encoding? encoding = null)
    {
        // If the prefix is larger than what remains, Take throws, but the cursor already sits past
        // the two prefix bytes.
        ushort length = ReadUShort();
        return (encoding ?? DefaultTextEncoding).GetString(Take(length));
    }

    /// <summary>Uzunluk önekli UTF-16 LE dizgi: önek karakter sayısıdır.</summary>
    public string ReadUnicode()
    {
        ushort length = ReadUShort();
        // The prefix is doubled to get bytes: a prefix of 3 reads 6 bytes.
        return Encoding.Unicode.GetString(Take(length * 2));
    }

    public void Seek(int position)
    {
        if (_payload is null)
            throw new InvalidOperationException("Kilitlenmemiş pakette konum değiştirilemez.");
        // A position equal to the length is allowed and leaves Remaining at 0.
        if (position < 0 || position > _payload.Length)
            throw new ArgumentOutOfRangeException(nameof(position));
        _position = position;
    }

    /// <summary>Hata ayıklama çıktılarında kullanılan okunabilir hex gösterimi.</summary>
    public string ToHex(int maxBytes = 48)
    {
        // Works in both states; an unlocked packet is copied out of its stream.
        byte[] data = _payload ?? _buffer!.ToArray();
        int shown = Math.Min(data.Length, maxBytes);
        string hex = Convert.ToHexString(data, 0, shown);
        // With the default 48 and a 100-byte payload, 96 hex characters are shown, followed by the
        // ellipsis.
        return data.Length > shown ? hex + "…" : hex;
    }

    public override string ToString() =>
        $"0x{Opcode:X4} ({Length} bayt{(Encrypted ? ", şifreli" : string.Empty)})";
}
