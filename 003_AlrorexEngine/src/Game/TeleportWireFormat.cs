using System;
using System.Collections.Generic;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Teleport'un BELGELİ wire-format'ları. Her istek ALROREX üzerinde doğrulanmadı; kaynak olmadan
/// bir alan/cevap EKLENMEZ. Doğrulanmamış istekler
/// reddedilir, sayılmaz — sessizce bir şey yollayıp "gitti" denmez.
/// </summary>
internal sealed class TeleportWireFormats
{
    public required string Name { get; init; }

    public required IReadOnlyDictionary<TeleportCommandKind, TeleportRequestFormat> Requests { get; init; }

    /// <summary>
    /// An absent kind gets a bare format for that kind instead of a lookup failure, so For and Gate
    /// always return a value.
    /// </summary>
    public TeleportRequestFormat For(TeleportCommandKind kind) =>
        Requests.TryGetValue(kind, out var format) ? format : new TeleportRequestFormat(kind);

    /// <summary>Komutların göndermeden önce sorduğu kapı; doğrulanmamış istek "reddedilebilir".</summary>
    public TeleportGate Gate => new(
        For(TeleportCommandKind.Teleport).Sendable,
        For(TeleportCommandKind.DesignateRecall).Sendable);

    /// <summary>
    /// Only Teleport is given a Build and Replies; DesignateReturnPoint keeps just its evidence and source
    /// note, so no packet is produced for it.
    /// </summary>
    public static TeleportWireFormats Production { get; } = new()
    {
        Name = "üretim (teleport istekleri ALROREX'da doğrulanmadı)",
        Requests = new Dictionary<TeleportCommandKind, TeleportRequestFormat>
        {
            // AGENT_TELEPORT_USE: UInt(npcUid) + Byte(0x02) + UInt(destId).
            // Cevaplar: 0x34B5 (yükleniyor) ve 0xB8DA (istek reddedildi).
            [TeleportCommandKind.Teleport] = new(TeleportCommandKind.Teleport)
            {
                Verified = TeleportEvidence.RequestVerified(TeleportCommandKind.Teleport),
                Source = "OasisBot Library\\RSBot.Core\\Components\\Scripting\\Commands\\TeleportScriptCommand.cs 73–76; SilkroadDoc AGENT_TELEPORT_USE",
                Build = c => TeleportPackets.Use(c.NpcUid, c.Destination.Point.Id),
                Replies = [TeleportPackets.Loading, TeleportPackets.UseRejected],
                ExpectsArrival = true,
                Timeout = TimeSpan.FromSeconds(10),
            },
            // Kaynak yok: paket üretilmez, belgelenmemiş paket YAZILMAZ (fail-closed).
            [TeleportCommandKind.DesignateRecall] = new(TeleportCommandKind.DesignateRecall)
            {
                Verified = TeleportEvidence.RequestVerified(TeleportCommandKind.DesignateRecall),
                Source = "kaynak yok (OasisBot'ta 0x7059 yok, SilkroadDoc'ta sayfa yok)",
            },
        },
    };
}

/// <summary>
/// Teleport isteğinin yazımı (0x705A) ve cevaplarının (0x34B5, 0xB8DA) sınıflandırılması.
/// </summary>
internal static class TeleportPackets
{
    /// <summary>
    /// AGENT_TELEPORT_USE: UInt(npcUid) + Byte(0x02) + UInt(destLocationId) (0x705A).
    /// </summary>
    public static Packet Use(uint npcUid, uint destinationId) =>
        new Packet((ushort)0x705A)
            .WriteUInt(npcUid)
            .WriteByte(2)
            .WriteUInt(destinationId);

    /// <summary>
    /// 0x34B5 cevabı: ilk UInt16 bölgedir; hedefin bölgesiyle eşleşirse "ışınlandı" demek.
    /// Bölge taşımayan ya da eşleşmeyen cevap kabul edilir ama hedefle eşlenmiş SAYILMAZ.
    /// </summary>
    public static TeleportReplyFormat Loading { get; } = new((ushort)0x34B5,
        (r, ctx) =>
        {
            // With fewer than two bytes no region can be read, so the reply is still accepted, at
            // 1 and not tied to the destination.
            if (r.Remaining < 2)
                return ReplyMatch.Accepted(1, false, "0x34B5 bölge taşımıyor (hedefle eşlenemedi)");
            var location = r.ReadUShort();
            // A null Destination never matches. A different region is accepted at 1 rather than
            // rejected, since the loading reply may belong to another teleport.
            return ctx.Destination is not null && location == ctx.Destination.Point.Region
                ? ReplyMatch.Accepted(3, true)
                : ReplyMatch.Accepted(1, false,
                    $"0x34B5 bölgesi {location} hedefin bölgesi {ctx.Destination?.Point.Region} değil (başka bir ışınlanma olabilir)");
        });

    /// <summary>
    /// 0xB8DA "istek reddedildi". Payload: [0]=01 başarılı (eşleşme yok); aksi hâlde ardından
    /// gelen UInt16 (ya da tek bayt) neden olarak okunur ve istek reddedilmiş sayılır.
    /// </summary>
    public static TeleportReplyFormat UseRejected { get; } = new((ushort)0xB8DA,
        (r, _) =>
        {
            // A leading byte of 1 means success and returns null: this reply neither accepts nor
            // rejects the request.
            if (r.ReadByte() == 1) return null;
            // Two or more remaining bytes give a UInt16 reason, exactly one gives a byte, and none
            // leaves the reason null.
            var reason = r.Remaining >= 2 ? (int?)r.ReadUShort() : r.Remaining == 1 ? r.ReadByte() : null;
            // The request counts as rejected even when no reason could be read.
            return ReplyMatch.Rejected(1, reason);
        });
}
