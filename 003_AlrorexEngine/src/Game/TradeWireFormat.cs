/*
 * Declares the data shapes for trade wire formats: a context record carrying the command, partner
 * and optional item, slot and gold values, reply formats that pair an opcode with a classifier,
 * request formats, partner notice formats, and the result and notice kinds.
 */
using System;
using System.Collections.Generic;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Game;

internal sealed record TradeRequestContext(
    TradeCommand Command, uint PartnerUid, string PartnerName,
    byte? BagSlot, uint? ItemId, int? Amount, byte? TradeSlot, ulong? Gold, long Revision);

internal sealed record TradeReplyFormat(
    ushort Opcode,
    Func<Packet, TradeRequestContext, ReplyMatch?> Classify);

/// <summary>
/// Only Kind is positional; an entry that sets nothing else is unverified, has no builder or
/// replies, and waits five seconds.
/// </summary>
internal sealed record TradeRequestFormat(TradeCommandKind Kind)
{
    public bool Verified { get; init; }
    public string Source { get; init; } = "kaynak yok";
    public Func<TradeRequestContext, Packet>? Build { get; init; }
    public IReadOnlyList<TradeReplyFormat> Replies { get; init; } = [];
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);
}

/// <summary>
/// ReadGold defaults to null, so a notice can be declared without a gold reader.
/// </summary>
internal sealed record TradeNoticeFormat(
    ushort Opcode, TradeNoticeKind Kind, Func<Packet, ulong>? ReadGold = null);

/// <summary>Bir takas isteğinin sonucu (dünya modeline uygulanır).</summary>
internal enum TradeResultKind
{
    NotSent,
    SentNoReply,
    Accepted,
    Rejected,
    Unmatched,
    Closed,
    NoReply,
}

/// <summary>Karşı tarafın takas bildirimleri.</summary>
internal enum TradeNoticeKind
{
    PartnerLocked,
    PartnerApproved,
    PartnerGold,
}
