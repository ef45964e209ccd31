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
