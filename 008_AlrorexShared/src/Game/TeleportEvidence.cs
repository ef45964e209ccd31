using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>
/// Evidence status of one teleport request builder: production byte builder,
/// whether it is verified on ALROREX, and what is missing while the row stays closed.
/// </summary>
public sealed record TeleportRequestEvidence(
    TeleportCommandKind Kind,
    string Operation,
    string Opcode,
    string Packet,
    string Source,
    bool ProductionBuilder,
    bool AlrorexVerified,
    string AlrorexEvidence,
    string Missing)
{
    /// <summary>
    /// Both a production byte builder and game-side verification are required. Either one alone
    /// keeps the request unsendable.
    /// </summary>
    public bool Sendable => ProductionBuilder && AlrorexVerified;
}

/// <summary>
/// One protocol row for the teleport evidence panel: opcode, direction, layout,
/// its source and the ALROREX verification behind it.
/// </summary>
public sealed record TeleportProtocolRow(
    string Opcode,
    string Direction,
    string Layout,
    string Source,
    string Alrorex,
    string Use);

/// <summary>
/// Işınlanma isteklerinin kanıt durumu: biçimi ALROREX'da doğrulanmamış istek gönderilmez, kapı kapalı kalır.
/// </summary>
public static class TeleportEvidence
{
    /// <summary>NPC ile aradaki en büyük uzaklık (oyun birimi).</summary>
    public const double MaxNpcDistance = 40d;

    /// <summary>Bu istek biçimi ALROREX'da doğrulandı mı? Gerçek istemci ve sunucu kaydı olmadan kapalıdır.</summary>
    public static bool RequestVerified(TeleportCommandKind kind) => false;

    public static string Name(TeleportCommandKind kind) => kind switch
    {
        TeleportCommandKind.Teleport => "Işınlan",
        _ => "Ana Şehir Ayarla",
    };

    /// <summary>İsteğin neden kapalı olduğu, gösterildiği her yer için.</summary>
    public static string MissingEvidence(TeleportCommandKind kind) =>
        Name(kind) + " isteği ALROREX'da doğrulanmadı: oyun kayıtlarında bu isteğin ve yanıtının örneği yok. " +
        "Tahmini paket gönderilmez. Gereken kanıt: gerçek istemcinin bu isteği ve sunucu yanıtı.";

    public static string GateClosedText(TeleportCommandKind kind) => "Kapı kapalı: " + MissingEvidence(kind);

    /// <summary>NPC uzaktayken gösterilen neden; uzaklık tam birime yuvarlanır.</summary>
    public static string FarText(double distance) =>
        $"NPC çok uzak ({distance:0} birim; en çok {MaxNpcDistance:0})";
}
