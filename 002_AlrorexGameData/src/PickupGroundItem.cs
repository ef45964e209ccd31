using Alrorex.Protocol;

namespace Alrorex.GameData;

/// <summary>
/// One ground item shown for pickup: its unique id, item id, owner
/// (<see cref="OwnerJid"/>, null when nobody owns it), rarity and distance.
/// </summary>
public sealed record PickupGroundItem(uint UniqueId, uint RefId, uint? OwnerJid, byte Rarity, double Distance);
