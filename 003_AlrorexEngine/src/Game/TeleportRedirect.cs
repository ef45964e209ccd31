using Alrorex.GameData;
using Alrorex.Protocol;

namespace Alrorex.Engine.Game;

/// <summary>Teleport komutu için istek/yanıt biçimleri — <see cref="TeleportRequestContext"/> (komut artı NPC/sahip/hedef bağlamı),
/// <see cref="TeleportReplyFormat"/> (yanıt opcode'u ve sınıflandırıcısı) ve
/// <see cref="TeleportRequestFormat"/> (komut tipi başına istek paketi, yanıt biçimleri, süre sınırı ve bayraklar).
/// Yalnızca doğrulanmış ve paket kurucusu olan biçim gönderilebilir.</summary>
internal sealed record TeleportRequestContext(
    Alrorex.Shared.Bot.TeleportCommand Command, uint NpcUid, uint NpcRefId,
    string NpcName, TeleportDataRow Owner, TeleportDestination Destination);
internal sealed record TeleportReplyFormat(
    ushort Opcode, Func<Packet, TeleportRequestContext, ReplyMatch?> Classify);
internal sealed record TeleportRequestFormat(Alrorex.Shared.Bot.TeleportCommandKind Kind)
{
    /// <summary>
    /// With only Kind given, a format is unverified, has no builder or replies, and keeps a 10 s
    /// timeout, so it is not sendable.
    /// </summary>
    public bool Verified { get; init; }
    public string Source { get; init; } = "kaynak yok";
    public Func<TeleportRequestContext, Packet>? Build { get; init; }
    public IReadOnlyList<TeleportReplyFormat> Replies { get; init; } = Array.Empty<TeleportReplyFormat>();
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);
    public bool ExpectsArrival { get; init; }
    /// <summary>
    /// Sending needs both a verified format and a packet builder; a verified format without Build
    /// is still not sendable.
    /// </summary>
    public bool Sendable => Verified && Build != null;
}
