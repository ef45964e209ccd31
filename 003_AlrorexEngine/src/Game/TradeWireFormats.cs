/*
 * Maps each trade command kind to its outgoing packet layout and the parsers that recognize the
 * server's replies, plus notice layouts looked up by opcode. The Production set gives every enum
 * value an entry, but only AcceptRequest has a builder, replies and a timeout; the others carry
 * only their verification flag.
 */
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Takas isteklerinin (C&gt;S) ve sunucunun bunlara verdiği cevapların ve bildirimlerin
/// türe göre paket dizilimi haritası.
/// </summary>
internal sealed class TradeWireFormats
{
    public required string Name { get; init; }
    // Kayıtlı olmayan bir tür için `For`, Build'siz yeni bir dizilim döner.
    public required IReadOnlyDictionary<TradeCommandKind, TradeRequestFormat> Requests { get; init; }
    public TradeRequestFormat For(TradeCommandKind kind)
    {
        return Requests.TryGetValue(kind, out var f) ? f : new TradeRequestFormat(kind);
    }
    public IReadOnlyList<TradeNoticeFormat> Notices { get; init; } = [];
    public TradeNoticeFormat? Notice(ushort opcode)
    {
        // Linear scan that returns the first notice with this opcode, so an earlier entry wins
        // over a duplicate; returns null when none match.
        foreach (var n in Notices)
        {
            if (n.Opcode == opcode) return n;
        }

        return null;
    }
    public bool Reads(TradeNoticeKind kind)
    {
        return Notices.Any(n => n.Kind == kind);
    }
    public static TradeWireFormats Production { get; } = new()
    {
        Name = "üretim (hiçbir takas isteği ALROREX'da doğrulanmadı)",
        Requests = Enum.GetValues<TradeCommandKind>().ToDictionary(k => k, k => k switch
        {
            TradeCommandKind.AcceptRequest => new TradeRequestFormat(k)
            {
                Verified = TradeEvidence.RequestVerified(k),
                Source = "OasisBot Objects\\AcceptanceRequest.cs Accept (türden bağımsız; tür 1 OasisBot'ta yok)",
                Build = _ => new Packet(0x3080, false, false).WriteByte(1).WriteByte(1),
                Replies =
                [
                    new TradeReplyFormat(0x3085, (r, c) =>
                    {
                        // A reply whose uid differs from the partner's yields null instead of a
                        // match.
                        if (r.ReadUInt() != c.PartnerUid) return null;
                        return ReplyMatch.Accepted(3, true, null, null);
                    }),
                    new TradeReplyFormat(0xB081, (r, c) =>
                    {
                        // Reads the status byte before the uid, so a status other than 1 rejects
                        // without checking which partner the reply concerns.
                        if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, null);
                        if (r.ReadUInt() != c.PartnerUid) return null;
                        return ReplyMatch.Accepted(3, true, null, null);
                    }),
                ],
                Timeout = TimeSpan.FromSeconds(10),
            },
            _ => new TradeRequestFormat(k) { Verified = TradeEvidence.RequestVerified(k) },
        }),
    };
}
