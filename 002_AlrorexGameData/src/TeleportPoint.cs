using Alrorex.Protocol;

namespace Alrorex.GameData;

/// <summary>
/// Computed teleport entry built from teleport data.
/// </summary>
public sealed record TeleportPoint(
    uint Id,
    string Code,
    uint StructureId,
    string Name,
    ushort Region,
    float X,
    float Y);
