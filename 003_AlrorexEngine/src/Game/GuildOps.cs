/*
 * Immutable records hold guild data: GuildInfoData pairs a guild's fields with its GuildMemberData
 * list, and GuildEntityUpdate ties a unique id to guild and union fields.
 */
using System.Collections.Generic;

namespace Alrorex.Engine.Game;

/// <summary>
/// Trailer is nullable, so a missing byte differs from any value.
/// </summary>
public sealed record GuildInfoData(uint GuildId, string Name, byte Level, uint GatheredSp,
    string NoticeTitle, string Notice, uint CrestRev, byte MercenaryAttr, byte HeaderExtra,
    IReadOnlyList<GuildMemberData> Members, byte? Trailer);
/// <summary>
/// Raw1 and Raw2 are arrays, so record equality compares them by reference.
/// </summary>
public sealed record GuildMemberData(uint CharId, string Name, byte ClassCode, byte Level,
    uint GpDonation, uint Permission, uint Contribution, uint WarKills, uint WarDeaths,
    string Nickname, uint ModelId, byte SiegeAuthority, ushort Region, byte[] Raw1, bool Offline,
    byte[] Raw2);
public sealed record GuildEntityUpdate(uint UniqueId, uint GuildId, string GuildName,
    string Nickname, uint CrestRev, uint UnionId, uint UnionCrestRev, byte Tail1, byte Tail2);
