using System.Globalization;

namespace TallaRa.ViewModels;

/// <summary>
/// Row in the committed trade window. The server assigns the window's own
/// slot for it (from its 0x308C list), which may differ from the bag slot.
/// </summary>
public sealed record TradeItemRow(
    byte TradeSlot,
    byte? BagSlot,
    uint ItemId,
    string Name,
    int Amount,
    byte OptLevel,
    string Icon,
    bool Rare)
{
    public string NameText => TradeOfferLogic.ItemName(Name, OptLevel, Rare);
    public string AmountText => TradeOfferLogic.AmountText(Amount);

    /// <summary>
    /// With a known bag slot both slots are shown, e.g. trade slot 3 from bag slot 12 gives "3 ←
    /// çanta 12"; otherwise only the trade slot.
    /// </summary>
    public string SlotText =>
        BagSlot is { } slot
            ? $"{TradeSlot} ← çanta {slot}"
            : TradeSlot.ToString(CultureInfo.InvariantCulture);

    public string Tip => $"{NameText} {AmountText} · takas yeri {SlotText} " +
        "(sunucunun 0x308C listesi)";
}

/// <summary>
/// An item that may be traded: a slot of the Worker's own bag.
/// </summary>
public sealed record TradeBagChoice(
    byte Slot,
    uint ItemId,
    string Name,
    int Amount,
    byte OptLevel,
    bool Rare,
    string Icon)
{
    public string NameText => TradeOfferLogic.ItemName(Name, OptLevel, Rare);
    public string AmountText => TradeOfferLogic.AmountText(Amount);
    public string Display => $"yer {Slot} · {NameText} {AmountText}";
    public string Tip => Display + " (çanta, Worker görüntüsü)";
}

/// <summary>Player nearby in the world, one row of the picker.</summary>
public sealed record TradePlayerRow(
    uint UniqueId,
    string Name,
    string? Guild,
    byte? Level,
    double Distance,
    bool HasRequest)
{
    /// <summary>
    /// An unknown level shows "?" so the column never stays blank.
    /// </summary>
    public string LevelText => Level?.ToString(CultureInfo.InvariantCulture) ?? "?";
    /// <summary>
    /// A whitespace-only guild counts as none; the null check above it also covers the "!".
    /// </summary>
    public string GuildText =>
        string.IsNullOrWhiteSpace(Guild) ? "—" : Guild!;
    /// <summary>
    /// Only players with a pending request get a mark; the rest get an empty string.
    /// </summary>
    public string Mark => HasRequest ? "✉" : string.Empty;
}
