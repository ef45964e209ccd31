using Alrorex.Shared;

namespace Alrorex.GameData;

/// <summary>Item identity. TypeId1/2/3 follow game convention: equipment is typeId2=1, a potion
/// is typeId1=3, typeId2=3, typeId3=1. SOX = rare equipment. This type is only identity.</summary>
public sealed record ItemRef(uint Id, string CodeName, string Name,
    byte TypeId1, byte TypeId2, byte TypeId3, byte TypeId4, int ReqLevel, long Price)
{
    /// <summary>Equipment with a rare codename — "…_RARE…".</summary>
    public bool IsSox => TypeId2 == 1 && CodeName.Contains("_RARE", StringComparison.OrdinalIgnoreCase);

    public bool IsEquipment => TypeId2 == 1;

    /// <summary>
    /// All three type ids must match. TypeId4 is ignored.
    /// </summary>
    public bool IsPotion => TypeId1 == 3 && TypeId2 == 3 && TypeId3 == 1;

    /// <summary>
    /// The Id is appended because names from text data may repeat.
    /// </summary>
    public string Display => $"{Name} [{Id}]";
}
