namespace Alrorex.Shared.Game;

/// <summary>A pending peer request to trade.</summary>
public sealed record TradeRequestView(uint PlayerUid, string PlayerName, DateTime Utc);

/// <summary>One row of the peer's trade window with its icon already resolved.</summary>
public sealed record TradeItemView(byte TradeSlot, byte? BagSlot, uint ItemId, string Code, string Name, int Amount, byte OptLevel, string Icon)
{
    /// <summary>True when the item is shown as rare.</summary>
    public bool Rare { get; init; }
}
