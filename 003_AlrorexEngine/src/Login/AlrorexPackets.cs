using System.Security.Cryptography;
using System.Text;
using Alrorex.Protocol;
using Alrorex.Protocol.Security;

namespace Alrorex.Engine.Login;

/// <summary>Builds and parses the packets of the login flow.</summary>
public static class AlrorexPackets
{
    public const string ClientIdentity = "SR_Client";
    public const byte DefaultChannel = 1;

    //— Patch (0x6100) ——————————————————————————————

    /// <summary>Send to the patch server.</summary>
    public static Packet PatchRequest(byte locale, int version)
        => new Packet(0x6100, encrypted: true)
            .WriteByte(locale)
            .WriteString(ClientIdentity)
            .WriteUInt((uint)version);

    /// <summary>Parses the patch response.</summary>
    public static PatchResult ParsePatchResponse(Packet p)
    {
        byte result = p.ReadByte();
        if (result == 1)
            return new PatchResult(true, 0, null, null, null);

        byte errorCode = p.Remaining > 0 ? p.ReadByte() : (byte)0;
        // Redirect fields are read only for error code 2; every other failure leaves version, host
        // and port null.
        if (errorCode == 2 && p.Remaining >= 2)      // outdated client: redirect
        {
            string host = p.ReadString();
            ushort port = p.ReadUShort();
            int version = p.ReadInt();
            return new PatchResult(false, errorCode, version, host, port);
        }
        return new PatchResult(false, errorCode, null, null, null);
    }

    //— Shard list (0x6101) —————————————————————————

    /// <summary>Send it after the patch handshake.</summary>
    public static Packet ShardListRequest() => new(0x6101, encrypted: true);

    /// <summary>Parses the shard list.</summary>
    public static IReadOnlyList<ShardInfo> ParseShardList(Packet p)
    {
        // Notices come first and must be consumed before the shard list; any non-zero flag byte
        // means another (id, message) entry follows.
        while (p.ReadByte() != 0)                     // notice list: (flag, id, message), terminated by 0
        {
            p.ReadByte();                             // notice ID
            p.ReadString();                           // message
        }
        var shards = new List<ShardInfo>();
        // Each shard entry is preceded by flag byte 1; any other value ends the list, so a leading
        // non-1 flag yields an empty list.
        while (p.ReadByte() == 1)                     // shard list, terminated by 0
        {
            ushort id = p.ReadUShort();
            string name = p.ReadUnicode();            // shard name is a unicode string
            byte serviceType = p.ReadByte();
            byte population = p.ReadByte();
            shards.Add(new ShardInfo(id, name, serviceType, population));
        }
        return shards;
    }

    //— Gateway login (0x610A) ———————————————————————

    /// <summary>Send after connecting to the gateway, encrypted. The MAC must be 6 bytes; <paramref name="shardId"/> comes from
    /// the shard list.</summary>
    public static Packet LoginRequest(byte locale, string username, string password,
        ReadOnlySpan<byte> mac, ushort shardId, byte channel = DefaultChannel)
    {
        // Checked before the packet is built, so a wrong MAC length never produces a partial
        // packet.
        if (mac.Length != 6) throw new ArgumentException("MAC 6 bayt olmalı.", nameof(mac));
        return new Packet(0x610A, encrypted: true)
            .WriteByte(locale)
            .WriteString(username)
            .WriteString(password)
            .WriteBytes(mac)                         // MAC in payload
            .WriteUShort(shardId)
            .WriteByte(channel);
    }

    /// <summary>Parses the gateway login response. Success: status byte 1 + token + session name + 2 extra bytes;
    /// failure: a reason byte, followed by reason-specific data.</summary>
    public static GatewayLoginResult ParseLoginResponse(Packet p)
    {
        byte result = p.ReadByte();                  // first byte: 1=success / 0=failure
        if (result == 1)
        {
            uint token = p.ReadUInt();               // login key for the agent
            string sessionName = p.ReadString();     // session name
            ushort extra = p.ReadUShort();           // extra 2 bytes after name
            return new GatewayLoginResult(true, token, sessionName, extra, 0, null, null, null, null, null);
        }

        byte reason = p.ReadByte();
        uint? remainingSeconds = null;
        uint? activeSessionToken = null;
        switch (reason)
        {
            // When a `when` guard fails for lack of bytes, control falls out of the switch and
            // only the reason byte is reported.
            case 26 when p.Remaining >= 2 + 4:       // UShort + Int
                ushort adReason = p.ReadUShort();
                int adFlag = p.ReadInt();
                return new GatewayLoginResult(false, 0, null, 0, reason, adReason, adFlag, null, null, null);
            // The token comes before the remaining time on the wire; both stay null unless 8 bytes
            // are left.
            case 1 when p.Remaining >= 8:            // active session token + time remaining
                activeSessionToken = p.ReadUInt();
                remainingSeconds = p.ReadUInt();
                break;
            case 42 when p.Remaining >= 4 + 2:       // UInt + message string
                p.ReadUInt();
                string message = p.ReadString();
                // Surrounding whitespace is removed from the server message; the leading UInt is
                // read only to reach it.
                return new GatewayLoginResult(false, 0, null, 0, reason, null, null, message.Trim(), null, null);
        }
        return new GatewayLoginResult(false, 0, null, 0, reason, null, null, null, remainingSeconds, activeSessionToken);
    }

    /// <summary>Cancels the queue wait.</summary>
    public static Packet QueueCancelRequest() =>
        new Packet(0x610F, encrypted: false).WriteByte(1);

    /// <summary>Logout request.</summary>
    public static Packet LogoutRequest() => new Packet(0x7005, encrypted: false).WriteByte(1);

    /// <summary>Parses the logout response (0x7005): if accepted, the logout state follows; otherwise a reason code.</summary>
    public static (bool Allowed, byte State, ushort Reason) ParseLogoutResponse(Packet p)
    {
        // An empty body counts as a refusal with reason 0.
        byte response = p.Remaining > 0 ? p.ReadByte() : (byte)0;
        if (response == 1)
            return (true, p.Remaining > 0 ? p.ReadByte() : (byte)0, 0);
        return (false, 0, p.Remaining >= 2 ? p.ReadUShort() : (ushort)0);
    }

    // Blowfish key for the secondary password.
    private static readonly byte[] SecondaryPasswordKey =
        { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>Secondary password submission (0x6117, op byte 4, passcode length, Blowfish-encrypted passcode).</summary>
    public static Packet SecondaryPasswordRequest(string passcode)
    {
        var bf = new Blowfish();
        bf.Initialize(SecondaryPasswordKey);
        // ASCII encoding turns any non-ASCII character into '?'. A null result from Encode sends
        // an empty cipher.
        byte[] cipher = bf.Encode(Encoding.ASCII.GetBytes(passcode)) ?? Array.Empty<byte>();

        return new Packet(0x6117, encrypted: true)
            .WriteByte(4)
            .WriteUShort(checked((ushort)passcode.Length))  // plaintext length
            .WriteBytes(cipher);
    }

    /// <summary>Parses a secondary-password reply: status byte, result byte (1=OK) and an optional fault code (0 if none).</summary>
    public static (byte Status, bool Ok, byte Fault) ParseSecondaryPasswordResponse(Packet p)
    {
        byte status = p.ReadByte();
        // A reply with only the status byte counts as not OK with fault 0.
        if (p.Remaining == 0)
            return (status, false, 0);
        if (p.ReadByte() == 1)
            return (status, true, 0);
        byte fault = p.Remaining > 0 ? p.ReadByte() : (byte)0;
        return (status, false, fault);
    }

    /// <summary>Queue progression: id (UShort) + total (Int) + position (UShort).</summary>
    public static QueueUpdate? ParseQueueUpdate(Packet p)
    {
        // The flag byte is consumed before the size check, so a null result can still have
        // advanced the packet.
        if (p.Remaining < 1 || p.ReadByte() != 1 || p.Remaining < 2 + 4 + 2) return null;
        // C# evaluates arguments left to right, which matches the wire order id, total, position.
        return new QueueUpdate(p.ReadUShort(), p.ReadInt(), p.ReadUShort());
    }

    //— Agent authentication (0x6103) ——————————————————

    /// <summary>Send to the agent: token + username + uppercase SHA-256 hex of the password + locale + MAC.</summary>
    public static Packet AgentAuthRequest(uint token, string username, string password, byte locale, ReadOnlySpan<byte> mac) =>
        new Packet(0x6103, encrypted: true)
            .WriteUInt(token)
            .WriteString(username)
            .WriteString(Sha256Upper(password))
            .WriteByte(locale)
            .WriteBytes(mac);

    /// <summary>Uppercase hex SHA-256 of the UTF-8 bytes of the value.</summary>
    public static string Sha256Upper(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Parses the agent authentication response: 1 = accepted, otherwise a reason byte follows.</summary>
    public static AgentAuthResult ParseAgentAuthResponse(Packet p)
    {
        if (p.ReadByte() == 1) return new AgentAuthResult(true, 0);
        return new AgentAuthResult(false, p.Remaining > 0 ? p.ReadByte() : (byte)0);
    }

    //— Character list (0x7007) ——————————————————————————————

    /// <summary>Requests the character list.</summary>
    public static Packet CharacterListRequest() =>
        new Packet(0x7007, encrypted: false).WriteByte(2);

    /// <summary>Parses the character list; fields not needed for login are skipped.</summary>
    public static CharacterListResult ParseCharacterList(Packet p)
    {
        byte action = p.ReadByte();
        byte status = p.ReadByte();
        // Any other action or status returns no characters but keeps both bytes for the caller.
        if (action != 2 || status != 1)
            return new CharacterListResult(action, status, Array.Empty<LobbyCharacter>());

        byte count = p.ReadByte();
        var list = new List<LobbyCharacter>(count);
        // Every field must be read in wire order even when discarded; skipping one misaligns all
        // later characters.
        for (int i = 0; i < count; i++)
        {
            uint id = p.ReadUInt();
            string name = p.ReadString();
            p.ReadString();                          // second name field
            byte level = p.ReadByte();
            byte job = p.ReadByte();
            p.ReadULong();
            p.ReadUShort();
            p.ReadUShort();
            p.ReadUShort();
            p.ReadInt();
            p.ReadInt();
            p.ReadInt();
            p.ReadUShort();
            bool deleteMark = p.ReadBool();          // true = pending deletion
            // The deletion time is present only when the mark is set.
            if (deleteMark) p.ReadInt();             // deletion time
            p.ReadUInt();
            p.ReadByte();
            // The string follows only when the flag byte is 1.
            if (p.ReadByte() == 1) p.ReadString();   // optional string when flag is 1
            p.ReadByte();
            byte hairTableCount = p.ReadByte();      // table of (Int, Byte) entries
            for (int j = 0; j < hairTableCount; j++) { p.ReadInt(); p.ReadByte(); }
            byte itemTableCount = p.ReadByte();      // table of (Int, Byte) entries
            for (int j = 0; j < itemTableCount; j++) { p.ReadInt(); p.ReadByte(); }
            list.Add(new LobbyCharacter(id, name, level, job, deleteMark));
        }
        return new CharacterListResult(action, status, list);
    }

    //— Character join (0x7001) / Data initialization (0x3013) ——————————

    /// <summary>Sends the character name to join with that character.</summary>
    public static Packet CharacterJoinRequest(string name) =>
        new Packet(0x7001, encrypted: false).WriteString(name);

    /// <summary>Parses the header of a data-initialization body: entity, map, and position.</summary>
    public static CharacterDataHeader ParseCharacterDataHeader(byte[] data)
    {
        // The data-initialization body is not encrypted; parse it from data.
        var p = new Packet(0x3013, encrypted: false, massive: false,
                           bytes: data, offset: 0, length: data.Length).Lock();
        // The header is 11 bytes: entity 4, map 4, then x, z and facing at 1 byte each.
        uint entityId   = p.ReadUInt();
        uint mapId      = p.ReadUInt();
        byte x          = p.ReadByte();
        byte z          = p.ReadByte();
        byte facing     = p.ReadByte();
        return new CharacterDataHeader(entityId, mapId, x, z, facing);
    }

    /// <summary>Looks for the name as a length-prefixed string (2-byte little-endian length) in the buffer.</summary>
    public static bool ContainsLengthPrefixedName(byte[] data, string name)
    {
        // Uses the same encoding as packet strings, so the bytes match what the server wrote.
        byte[] bytes = Packet.DefaultTextEncoding.GetBytes(name);
        // An empty name would match any bare zero length prefix, so it returns false instead.
        if (bytes.Length == 0 || bytes.Length > ushort.MaxValue) return false;
        var pattern = new byte[bytes.Length + 2];
        // Length is written little-endian: a 5-byte name gives 05 00, a 300-byte name gives 2C 01.
        pattern[0] = (byte)(bytes.Length & 0xFF);
        pattern[1] = (byte)(bytes.Length >> 8);
        bytes.CopyTo(pattern, 2);
        return data.AsSpan().IndexOf(pattern) >= 0;
    }
}
