namespace Alrorex.Shared.Bot;

/// <summary>One staged stall item: source bag slot, expected item <c>baseId</c>,
/// amount, and unit price.</summary>
/// <param name="BagSlot">Source bag slot of the item.</param>
/// <param name="ExpectedItemId">Item baseId that must be in the source bag slot (0 = check disabled).</param>
/// <param name="Amount">Quantity of the item.</param>
/// <param name="UnitPrice">Unit price of the item.</param>
public sealed record StallCommandItem(byte BagSlot, uint ExpectedItemId, int Amount, ulong UnitPrice);

/// <summary>
/// Only Kind is required. Every other member is optional and init-only, so each kind sets just the
/// fields it uses, and changes go through with-expressions. Record equality compares Items and
/// Protection by their own Equals, so two commands built with separate but equal item lists are
/// unequal.
/// </summary>
public sealed record StallCommand(StallCommandKind Kind)
{
    /// <summary>Stall title.</summary>
    public string? Title { get; init; }

    /// <summary>Stall-page slot the item is listed at; unused for open/close.</summary>
    public byte? StallSlot { get; init; }

    /// <summary>Source bag slot for sell — the bot reads the source item's <c>baseId</c> from this slot before stamping.</summary>
    public byte? BagSlot { get; init; }

    /// <summary>Item <c>baseId</c> the bot must find at <see cref="BagSlot"/> / <see cref="StallSlot"/> (<c>0</c> = any). Prevents a tray-index shift (e.g. a bag_refresh inserting mid-list) from silently applying to a different item.</summary>
    public uint? ExpectedItemId { get; init; }

    /// <summary>Quantity to buy or sell.</summary>
    public int? Amount { get; init; }

    /// <summary>Unit price of the item.</summary>
    public ulong? Price { get; init; }

    /// <summary>Multi-item batch (buy/sell).</summary>
    public IReadOnlyList<StallCommandItem>? Items { get; init; }

    /// <summary>Staging guards so this command can't apply to a different target than the one it was published for.</summary>
    public StallProtection? Protection { get; init; }
}
