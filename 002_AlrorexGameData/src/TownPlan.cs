using System.Collections.Generic;
using System.Linq;

namespace Alrorex.GameData;

/// <summary>
/// One thing to buy at a shop: which catalogue slot, how many, what the bag holds
/// already, and how deep to stock it.
///
/// Amount is how many get bought now. Have is the stack already in the bag when the
/// route was planned. Target is the stack size the buy is filling up to.
/// </summary>
public sealed record TownBuy(ShopSlot Slot, int Amount, int Have, int Target,
    string? Limit = null)
{
    /// <summary>
    /// Price is clamped so a negative price counts as free, and the product is taken in long so
    /// large stacks cannot overflow int: a price of 3,000,000 times 1,000 is 3,000,000,000.
    /// </summary>
    public long Cost => (long)System.Math.Max(0, Slot.Item.Price) * Amount;
}

/// <summary>
/// A stop in town: which shop role, which NPC of that kind, and the shopping for it.
///
/// SkipReason says why a stop was not needed. Sells and Withdraws do not change
/// whether the stop is Needed.
/// </summary>
public sealed record TownStop(int StepIndex, string Role, string RoleText, NpcSpot? Npc,
    IReadOnlyList<TownBuy> Buys, IReadOnlyList<TownItem> Repairs, IReadOnlyList<TownItem> Stores,
    string? SkipReason, IReadOnlyList<TownItem>? Sells = null,
    IReadOnlyList<TownWithdraw>? Withdraws = null,
    IReadOnlyList<TownItem>? GuildStores = null)
{
    /// <summary>
    /// Only a null SkipReason makes a stop needed.
    /// </summary>
    public bool Needed => SkipReason == null;

    public string NpcText => RoleText + (Npc != null ? " (" + Npc.Name + ")" : "");

    public IReadOnlyList<TownItem> SellItems => Sells ?? System.Array.Empty<TownItem>();

    /// <summary>
    /// What gets withdrawn at this stop; empty when nothing is.
    /// </summary>
    public IReadOnlyList<TownWithdraw> WithdrawItems =>
        Withdraws ?? System.Array.Empty<TownWithdraw>();

    /// <summary>
    /// What goes into the guild storage at this stop; empty when nothing does.
    /// </summary>
    public IReadOnlyList<TownItem> GuildStoreItems =>
        GuildStores ?? System.Array.Empty<TownItem>();
}

/// <summary>
/// One town, and the plan for the services a character in it can need.
///
/// Unaffordable lists the buys that had to be dropped for money.
/// </summary>
public sealed record TownPlan(TownLocation Location, string Place,
    IReadOnlyList<TownStop> Stops, IReadOnlyList<string> Notes,
    IReadOnlyList<string>? Unaffordable = null, IReadOnlyList<string>? NoBagRoom = null)
{
    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public IReadOnlyList<TownStop> Needed => Stops.Where(s => s.Needed).ToList();

    /// <summary>
    /// Null when Location is null.
    /// </summary>
    public string? TownName => Location?.Script.Name;

    /// <summary>
    /// Only buys on needed stops are summed, so buys left on a skipped stop cost nothing here.
    /// </summary>
    public long BuyCost => Stops.Where(s => s.Needed).SelectMany(s => s.Buys).Sum(b => b.Cost);

    /// <summary>
    /// True when some buy was dropped because it does not fit in the bag.
    /// </summary>
    public bool BagFullForBuys => NoBagRoom is { Count: > 0 };
}
