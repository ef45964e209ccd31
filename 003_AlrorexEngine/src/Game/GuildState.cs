/*
 * Turns guild server payloads into engine records. ReadGuildInfo reads a whole guild info buffer
 * field by field. It checks each member's name length and offline byte, and the number of bytes
 * left after the member list. It also turns read underruns into GameParseException.
 * ReadGuildEntityUpdate reads from wherever the caller's packet cursor already stands.
 * ReadMemberRegionUpdate matches a fixed 8-byte layout and returns null on any mismatch.
 */
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Guild ile ilgili sunucu paketleri.
/// </summary>
public static class GuildParsers
{
    private const ushort GuildInfo = 0x3101;

    /// <summary>Sunucunun guild bilgi paketini okur. Üye adı boş ya da 64 karakterden uzunsa,
    /// çevrimdışı baytı 0/1 değilse ya da üyelerden sonra birden fazla bayt kalırsa
    /// <see cref="GameParseException"/> fırlatır. Sondaki tek bayt isteğe bağlıdır ve
    /// <see cref="GuildInfoData.Trailer"/>'a yazılır.
    /// </summary>
    public static GuildInfoData ReadGuildInfo(byte[] data)
    {
        // The whole buffer, from offset 0 to its end, is wrapped as a guild info packet so that
        // the sequential reads below consume it in order.
        var r = new Packet(GuildInfo, false, false, data, 0, data.Length).Lock();
        try
        {
            uint guildId = r.ReadUInt();
            string name = r.ReadString();
            byte level = r.ReadByte();
            uint fame = r.ReadUInt();
            string note = r.ReadString();
            string announce = r.ReadString();
            uint unk84 = r.ReadUInt();
            byte unk88 = r.ReadByte();
            byte unk8F = r.ReadByte();
            byte memberCount = r.ReadByte();
            var members = new List<GuildMemberData>(memberCount);
            // memberCount is a byte, so at most 255 members are read. Each read advances the
            // cursor, so reordering or dropping any read shifts every later field.
            for (int i = 0; i < memberCount; i++)
            {
                uint charId = r.ReadUInt();
                string mname = r.ReadString();
                // An empty name or one longer than 64 characters is treated as a sign that the
                // layout has drifted. Parsing stops before later fields are taken from the wrong
                // offsets.
                if (mname.Length > 64 || mname.Length == 0)
                    throw new GameParseException(
                        $"guild verisi: {i + 1}. üyenin adı geçersiz (uzunluk {mname.Length}); biçim tutmadı.");
                byte job = r.ReadByte();
                byte mlevel = r.ReadByte();
                uint unk0E = r.ReadUInt();
                uint pk = r.ReadUInt();
                uint unk16 = r.ReadUInt();
                uint unk1A = r.ReadUInt();
                uint zone3 = r.ReadUInt();
                string pos = r.ReadString();
                uint gold = r.ReadUInt();
                byte famePercent = r.ReadByte();
                ushort serverId = r.ReadUShort();
                byte[] unk3A = r.ReadBytes(8);
                // Only 0 and 1 are accepted, and 1 becomes the member's offline flag below.
                byte rawOffline = r.ReadByte();
                if (rawOffline > 1)
                    throw new GameParseException(
                        $"guild verisi: '{mname}' çevrimdışı baytı {rawOffline} (0/1 bekleniyordu); biçim tutmadı.");
                byte[] unk3E = r.ReadBytes(4);
                members.Add(new GuildMemberData(charId, mname, job, mlevel, unk0E, pk, unk16, unk1A,
                    zone3, pos, gold, famePercent, serverId, unk3A, rawOffline == 1, unk3E));
            }
            // After the members, 0 or 1 byte may remain; for example, 2 leftover bytes throw.
            if (r.Remaining > 1)
                throw new GameParseException(
                    $"guild verisi: {memberCount} üyeden sonra {r.Remaining} bayt arttı " +
                    $"(ALROREX'da 0–1 bayt); biçim tutmadı.");
            // A single leftover byte becomes the trailer; no leftover gives null.
            byte? trueMemberByte = r.Remaining == 1 ? r.ReadByte() : null;
            return new GuildInfoData(guildId, name, level, fame, note, announce, unk84, unk88, unk8F,
                members, trueMemberByte);
        }
        catch (PacketReadException e)
        {
            // Reading past the end is rethrown with the buffer length, so callers handle one
            // exception type.
            throw new GameParseException(
                $"guild verisi erken bitti ({data.Length} bayt): {e.Message}");
        }
    }

    /// <summary>Guild üye güncellemesinin yükünü <paramref name="p"/>'nin güncel konumundan okur.</summary>
    public static GuildEntityUpdate ReadGuildEntityUpdate(Packet p) => new(
        p.ReadUInt(), p.ReadUInt(), p.ReadString(), p.ReadString(), p.ReadUInt(),
        p.ReadUInt(), p.ReadUInt(), p.ReadByte(), p.ReadByte());

    /// <summary>Üye bölge güncellemesi: yük tam 8 bayt, [0]=0x06 ve [5]=0x80 ise
    /// [1..4]'ten LE u32 <c>MemberDataPtr</c> ve [6..7]'den LE u16 <c>RegionData</c> döner;
    /// biçim tutmazsa null.</summary>
    public static (uint MemberDataPtr, ushort RegionData)? ReadMemberRegionUpdate(
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8 || payload[0] != 0x06 || payload[5] != 0x80)
            return null;
        // On a little-endian host, 06 10 00 00 00 80 02 00 gives MemberDataPtr 0x10 and RegionData
        // 2.
        return (BitConverter.ToUInt32(payload.Slice(1, 4)),
            BitConverter.ToUInt16(payload.Slice(6, 2)));
    }
}
