/*
 * Plain data record for one stall listing: the item's identity, its quantity and an unsigned
 * price.
 */
namespace Alrorex.Shared.Bot;

public sealed record StallRule
{
    public uint ItemId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Amount { get; set; }
    public ulong Price { get; set; }
    public string Icon { get; set; } = string.Empty;
}
