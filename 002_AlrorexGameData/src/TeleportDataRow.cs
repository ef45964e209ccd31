namespace Alrorex.GameData;

/// <summary>
/// Parsed <c>TeleportData</c> row, one per teleport-node sref.
/// </summary>
public sealed record TeleportDataRow(
    uint Id,
    string Code,
    uint AssocRefObjId,
    string Name,
    ushort Region,
    float X,
    float Y,
    short Radius,
    bool CanBeResurrectPos,
    bool CanGotoResurrectPos)
{
    /// <summary>True when the <c>0x8000</c> bit is set on the region —
    /// the node lives inside a dungeon rather than a region.</summary>
    public bool IsDungeon => (Region & 0x8000) != 0;
}
