// Stand-in: oyunun gateway/agent sunucularının güvenlik katmanı (sunucu tarafı). İstemcinin
// Alrorex.Protocol.Security.SecurityProtocol sınıfındaki çerçeve ve el sıkışma tarifinin karşılığıdır.
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using Alrorex.Protocol;
using Alrorex.Protocol.Security;

namespace GameServer;

/// <summary>
/// Kurulunca 0x5000 el sıkışma paketini kuyruğa koyar; istemcinin 0x5000 yanıtındaki kanıtı denetleyip
/// 0x9000 ile kendi kanıtını gönderir, istemcinin 0x9000 onayıyla hazır olur. İstemci çerçevelerinin
/// sayaç ve CRC baytlarını denetler; uyuşmazlıkta InvalidDataException fırlatır.
/// </summary>
public sealed class ServerSecurity
{
    private const uint Prime = 4294967291, Generator = 5;
    private const int MassiveChunk = 4096;

    private readonly object _gate = new();
    private readonly List<byte[]> _outgoing = [];
    private readonly List<Packet> _incoming = [];
    private byte[] _received = new byte[8192];
    private int _receivedCount;

    private readonly BigInteger _secret = RandomNumberGenerator.GetInt32(2, int.MaxValue);
    private readonly uint _serverPublic;
    private uint _countState = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    private readonly byte _crcSeed = (byte)RandomNumberGenerator.GetInt32(256);
    private uint _clientPublic;
    private Blowfish? _blowfish;

    public ServerSecurity()
    {
        _serverPublic = (uint)BigInteger.ModPow(Generator, _secret, Prime);
        Frame(new Packet(0x5000).WriteUInt(_countState).WriteUInt(_crcSeed).WriteUInt(Generator)
            .WriteUInt(Prime).WriteUInt(_serverPublic).Lock());
    }

    /// <summary>İstemci 0x9000 onayını gönderdi; uygulama paketleri akabilir.</summary>
    public bool Ready { get; private set; }

    public void Send(Packet packet)
    {
        lock (_gate) Frame(packet.Lock());
    }

    public IReadOnlyList<byte[]> TransferOutgoing()
    {
        lock (_gate) { var frames = _outgoing.ToArray(); _outgoing.Clear(); return frames; }
    }

    public IReadOnlyList<Packet> TransferIncoming()
    {
        lock (_gate) { var packets = _incoming.ToArray(); _incoming.Clear(); return packets; }
    }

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
            data = _blowfish?.Decode(data) ?? throw new InvalidDataException("Anahtar kurulmadan şifreli çerçeve geldi.");

        // Sayaç istemcinin aynı tohumla ürettiği sırayı izlemeli; CRC, CRC baytı sıfırken tüm çerçeveyi kapsar.
        byte[] frame = [.. BitConverter.GetBytes(size), .. data.AsSpan(0, 4 + length)];
        _countState = _countState * 1103515245 + 12345;
        byte crc = frame[5];
        frame[5] = 0;
        if (frame[4] != (byte)(_countState >> 16) || crc != Crc(frame, _crcSeed))
            throw new InvalidDataException("İstemci çerçevesinin sayaç ya da CRC baytı uyuşmuyor.");
        return new Packet(BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(2)), encrypted, false, frame, 6, length).Lock();
    }

    private void Dispatch(Packet packet)
    {
        if (packet.Opcode == 0x5000 && _blowfish is null)
        {
            _clientPublic = packet.ReadUInt();
            var shared = (uint)BigInteger.ModPow(_clientPublic, _secret, Prime);
            _blowfish = new Blowfish();
            _blowfish.Initialize(SHA256.HashData([.. BitConverter.GetBytes(shared), .. BitConverter.GetBytes(_serverPublic),
                .. BitConverter.GetBytes(_clientPublic)])[..8]);
            if (!packet.ReadBytes(8).AsSpan().SequenceEqual(Proof(_serverPublic, _clientPublic)))
                throw new InvalidDataException("İstemcinin el sıkışma kanıtı uyuşmuyor.");
            Frame(new Packet(0x9000).WriteBytes(Proof(_clientPublic, _serverPublic)).Lock());
        }
        else if (packet.Opcode == 0x9000 && _blowfish is not null && !Ready)
            Ready = true;
        else if (!Ready)
            throw new InvalidDataException($"El sıkışma tamamlanmadan 0x{packet.Opcode:X4} paketi geldi.");
        else
            _incoming.Add(packet);
    }

    private byte[] Proof(uint first, uint second) =>
        _blowfish!.Encode([.. BitConverter.GetBytes(first), .. BitConverter.GetBytes(second)])!;

    private void Frame(Packet packet)
    {
        if (packet.Massive)
        {
            byte[] data = packet.GetBytes();
            Frame(new Packet(0x600D).WriteByte(1).WriteUShort((ushort)((data.Length + MassiveChunk - 1) / MassiveChunk))
                .WriteUShort(packet.Opcode).Lock());
            for (int i = 0; i < data.Length; i += MassiveChunk)
                Frame(new Packet(0x600D).WriteByte(0).WriteBytes(data.AsSpan(i, Math.Min(MassiveChunk, data.Length - i))).Lock());
            return;
        }

        // Sunucu çerçevelerinde sayaç ve CRC baytları sıfırdır.
        var payload = packet.PayloadSpan;
        byte[] frame = new byte[6 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)(payload.Length | (packet.Encrypted ? 0x8000 : 0)));
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), packet.Opcode);
        payload.CopyTo(frame.AsSpan(6));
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
