/*
 * Mutable records for a party: PartyData holds its ids, a setting byte and a list of
 * PartyMemberData entries.
 */
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed class PartyMemberData
{
    public string Name = string.Empty;
    public uint MemberId;
    public uint RefId;
    public byte Level;
    public byte HpMp;
    public GamePosition Position;
    public uint Mastery1;
    public uint Mastery2;
    public string Guild = string.Empty;
}

public sealed class PartyData
{
    public uint PartyId;
    public uint LeaderId;
    public byte Setting;
    /// <summary>
    /// The reference is fixed but the list's contents stay mutable; it starts empty.
    /// </summary>
    public readonly List<PartyMemberData> Members = [];
}
