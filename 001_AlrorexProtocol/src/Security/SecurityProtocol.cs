using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Alrorex.Protocol.Security;

/// <summary>
/// İstemci tarafı güvenlik katmanı: gelen ham baytları çerçevelere ayırıp paketlere çevirir, giden
/// paketleri çerçeveler. El sıkışmayı sunucunun 0x5000 paketi başlatır; tümü bu sınıfın içinde yürür
/// ve yanıtlar TransferOutgoing kuyruğuna girer. Send bağlantının gönderme kapısı dışında çağrıldığı
/// için her üye aynı kilidi tutar.
/// <para>
/// Çerçeve: ushort boyut (bit 15 şifreli, kalan bitler yük uzunluğu), ushort opcode, bayt sayaç,
/// bayt CRC, yük. Şifreli çerçevede boyuttan sonrası 8'in katına tamamlanıp Blowfish ile şifrelenir.
/// Sayaç ve CRC (çerçevenin, CRC baytı sıfırken CRC-8'i) istemcinin gönderdiklerinde dolar; sunucu
/// sırayı ve bütünlüğü bunlarla denetler.
/// </para>
/// <para>
/// El sıkışma: S→İ 0x5000 [uint sayaç tohumu, uint CRC tohumu, uint G, uint P, uint A = G^a mod P];
/// İ→S 0x5000 [uint B = G^b mod P, 8 bayt Blowfish_K(A‖B)]; S→İ 0x9000 [8 bayt Blowfish_K(B‖A)];
/// İ→S 0x9000 (boş onay). K, SHA-256(A^b mod P ‖ A ‖ B) özetinin ilk 8 baytıdır. Onaydan sonra sunucu
/// kimliğini (0x2001) gönderir; el sıkışma bitmeden gönderilen paketler o ana dek bekletilir.
/// </para>
/// <para>
/// Massive paketler 0x600D ile taşınır: başlık [1][ushort parça sayısı][ushort opcode], ardından her
/// parça [0][veri].
/// </para>
/// </summary>
public sealed class SecurityProtocol
{
    private const ushort HandshakeOpcode = 0x5000, ConfirmOpcode = 0x9000, MassiveOpcode = 0x600D;
    private const int MassiveChunk = 4096;

    private readonly object _gate = new();
    private readonly List<byte[]> _outgoing = [];
    private readonly List<Packet> _incoming = [];
    private readonly List<Packet> _pending = [];
    private byte[] _received = new byte[8192];
    private int _receivedCount;

    private Blowfish? _blowfish;
    private bool _ready;
    private uint _countState;
    private byte _crcSeed;
    private uint _serverPublic, _clientPublic;

    private MemoryStream? _massive;
    private int _massiveLeft;
    private ushort _massiveOpcode;

    /// <summary>Kilitli paketi kuyruğa alır; el sıkışma bitmediyse bitene dek bekletir.</summary>
    public void Send(Packet packet)
    {
        lock (_gate)
        {
            if (_ready) Frame(packet);
            else _pending.Add(packet);
        }
    }

    /// <summary>Yazılmayı bekleyen çerçeveleri sırasıyla verir ve kuyruğu boşaltır.</summary>
    public IEnumerable<byte[]> TransferOutgoing()
    {
        lock (_gate)
        {
            var frames = _outgoing.ToArray();
            _outgoing.Clear();
            return frames;
        }
    }

    /// <summary>Ham baytları alır; tamamlanan çerçeveler paket olur, el sıkışma paketleri burada işlenir.</summary>
    public void Recv(byte[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_receivedCount + count > _received.Length)
                Array.Resize(ref _received, Math.Max(_received.Length * 2, _receivedCount + count));
            Buffer.BlockCopy(buffer, offset, _received, _receivedCount, count);
            _receivedCount += count;

            int start = 0;
            while (TakeFrame(ref start) is { } packet)
                Dispatch(packet);
            Buffer.BlockCopy(_received, start, _received, 0, _receivedCount - start);
            _receivedCount -= start;
        }
    }

    /// <summary>Çözülmüş ve kilitlenmiş paketleri verir; hazır paket yoksa null.</summary>
    public IEnumerable<Packet>? TransferIncoming()
    {
        lock (_gate)
        {
            if (_incoming.Count == 0) return null;
            var packets = _incoming.ToArray();
            _incoming.Clear();
            return packets;
        }
    }

    private Packet? TakeFrame(ref int start)
    {
        if (_receivedCount - start < 2) return null;
        ushort size = BinaryPrimitives.ReadUInt16LittleEndian(_received.AsSpan(start));
        bool encrypted = (size & 0x8000) != 0;
        int length = size & 0x7FFF;
        int body = encrypted ? (4 + length + 7) / 8 * 8 : 4 + length;
        if (_receivedCount - start < 2 + body) return null;

        byte[] data = _received.AsSpan(start + 2, body).ToArray();
        start += 2 + body;
        if (encrypted)
            data = _blowfish?.Decode(data) ?? throw new HandshakeSecurityException("Şifreli paket, el sıkışmada anahtar kurulmadan geldi.");
        return new Packet(BinaryPrimitives.ReadUInt16LittleEndian(data), encrypted, false, data, 4, length).Lock();
    }

    private void Dispatch(Packet packet)
    {
        if (packet.Opcode is HandshakeOpcode or ConfirmOpcode)
        {
            Handshake(packet);
            packet.Seek(0);
            _incoming.Add(packet);
        }
        else if (!_ready)
            throw new HandshakeSecurityException($"El sıkışma tamamlanmadan 0x{packet.Opcode:X4} paketi geldi.");
        else if (packet.Opcode != MassiveOpcode)
            _incoming.Add(packet);
        else if (MassivePart(packet) is { } whole)
            _incoming.Add(whole);
    }

    private void Handshake(Packet packet)
    {
        try
        {
            if (packet.Opcode == HandshakeOpcode)
            {
                if (_blowfish is not null)
                    throw new HandshakeSecurityException("Sunucu el sıkışmayı ikinci kez başlattı.");
                _countState = packet.ReadUInt();
                _crcSeed = (byte)packet.ReadUInt();
                uint generator = packet.ReadUInt(), prime = packet.ReadUInt();
                _serverPublic = packet.ReadUInt();
                if (prime < 3 || generator < 2 || generator >= prime || _serverPublic < 2 || _serverPublic >= prime)
                    throw new HandshakeSecurityException("Sunucunun anahtar değişimi değerleri geçersiz.");

                var secret = new BigInteger(RandomNumberGenerator.GetInt32(2, int.MaxValue));
                _clientPublic = (uint)BigInteger.ModPow(generator, secret, prime);
                var shared = (uint)BigInteger.ModPow(_serverPublic, secret, prime);
                _blowfish = new Blowfish();
                _blowfish.Initialize(SessionKey(shared, _serverPublic, _clientPublic));
                Frame(new Packet(HandshakeOpcode).WriteUInt(_clientPublic).WriteBytes(Proof(_serverPublic, _clientPublic)).Lock());
            }
            else
            {
                if (_blowfish is null || _ready)
                    throw new HandshakeSecurityException("Beklenmeyen el sıkışma onayı (0x9000).");
                if (!packet.ReadBytes(8).AsSpan().SequenceEqual(Proof(_clientPublic, _serverPublic)))
                    throw new HandshakeSecurityException("Sunucunun el sıkışma kanıtı uyuşmuyor; anahtarlar farklı.");
                Frame(new Packet(ConfirmOpcode).Lock());
                _ready = true;
                _pending.ForEach(Frame);
                _pending.Clear();
            }
        }
        catch (PacketReadException ex)
        {
            throw new HandshakeSecurityException("El sıkışma paketi eksik: " + ex.Message, ex);
        }
    }

    private static byte[] SessionKey(uint shared, uint serverPublic, uint clientPublic)
    {
        Span<byte> input = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(input, shared);
        BinaryPrimitives.WriteUInt32LittleEndian(input[4..], serverPublic);
        BinaryPrimitives.WriteUInt32LittleEndian(input[8..], clientPublic);
        return SHA256.HashData(input)[..8];
    }

    private byte[] Proof(uint first, uint second)
    {
        byte[] plain = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(plain, first);
        BinaryPrimitives.WriteUInt32LittleEndian(plain.AsSpan(4), second);
        return _blowfish!.Encode(plain)!;
    }

    private Packet? MassivePart(Packet part)
    {
        if (part.ReadByte() == 1)
        {
            _massiveLeft = part.ReadUShort();
            _massiveOpcode = part.ReadUShort();
            _massive = new MemoryStream();
        }
        else
        {
            if (_massive is null)
                throw new InvalidDataException("Başlığı gelmemiş massive parçası (0x600D).");
            _massive.Write(part.PayloadSpan[1..]);
            _massiveLeft--;
        }

        if (_massiveLeft > 0) return null;
        byte[] data = _massive.ToArray();
        _massive = null;
        return new Packet(_massiveOpcode, false, true, data, 0, data.Length).Lock();
    }

    private void Frame(Packet packet)
    {
        if (packet.Massive)
        {
            byte[] data = packet.GetBytes();
            int parts = (data.Length + MassiveChunk - 1) / MassiveChunk;
            Frame(new Packet(MassiveOpcode).WriteByte(1).WriteUShort(checked((ushort)parts)).WriteUShort(packet.Opcode).Lock());
            for (int i = 0; i < data.Length; i += MassiveChunk)
                Frame(new Packet(MassiveOpcode).WriteByte(0).WriteBytes(data.AsSpan(i, Math.Min(MassiveChunk, data.Length - i))).Lock());
            return;
        }

        var payload = packet.PayloadSpan;
        if (payload.Length > 0x7FFF)
            throw new ArgumentException($"0x{packet.Opcode:X4} paketi tek çerçeveye sığmıyor ({payload.Length} bayt).");
        byte[] frame = new byte[6 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)(payload.Length | (packet.Encrypted ? 0x8000 : 0)));
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), packet.Opcode);
        _countState = _countState * 1103515245 + 12345;
        frame[4] = (byte)(_countState >> 16);
        payload.CopyTo(frame.AsSpan(6));
        frame[5] = Crc(frame, _crcSeed);
        if (packet.Encrypted)
            frame = [.. frame.AsSpan(0, 2), .. _blowfish!.Encode(frame[2..])!];
        _outgoing.Add(frame);
    }

    private static byte Crc(ReadOnlySpan<byte> data, byte seed)
    {
        byte crc = seed;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return crc;
    }
}
