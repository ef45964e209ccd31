using Alrorex.GameData;

using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>One entry of the toolbar's kind dropdown.</summary>
/// <param name="Group">The one cluster it narrows to, or null for the other specials.</param>
/// <param name="Special">All / OnlyGroup / Accessory / Other (0 = all, no group picked).</param>
public sealed record PickupSearchKind(string Label, PickupGroup? Group, int Special)
{
    public const int All = 0;
    public const int OnlyGroup = 1;
    public const int Accessory = 2;
    public const int Other = 3;

    /// <summary>
    /// A null item matches only All; the default arm covers Other and any unknown Special value.
    /// </summary>
    public bool Matches(RefItem? item) => Special switch
    {
        All => true,
        OnlyGroup => item is not null && PickupGroups.Of(item) == Group,
        Accessory => item is not null && item.IsAccessory,
        _ => item is not null && PickupGroups.Of(item) is null && !item.IsAccessory,
    };
}
