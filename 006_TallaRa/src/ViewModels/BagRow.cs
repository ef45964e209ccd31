/*
 * Turns inventory items into grid rows ordered by slot. Each row reads its slot, icon, name and
 * amount straight from the item. The constructor builds its three texts once: an amount text, a
 * one-line detail and a multi-line technical tooltip. The amount shows Turkish digit grouping, so
 * 12345 becomes "12.345".
 */
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Çanta ızgarasının bir satırı: eşya, miktar metni, kısa ayrıntı ve teknik ipucu metni.</summary>
public sealed class BagRow
{
    /// <summary>
    /// The culture is cached once and shared by every row, so all amounts use the same grouping;
    /// with "N0", 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public BagRow(ItemView item)
    {
        Item = item;
        AmountText = item.Amount.ToString("N0", Tr);
        TechText = Tech(item);
        DetailText = ActionTraceText.Join(
            $"Seçili: {item.Name} ×{AmountText}", $"yer {item.Slot}", item.Kind,
            item.OptLevel > 0 ? $"+{item.OptLevel}" : null,
            item.DurabilityText.Length > 0 ? $"dayanıklılık {item.DurabilityText}" : null,
            item.Rare ? "SOX" : null,
            item.Code.Length > 0 ? item.Code : null);
    }

    public ItemView Item { get; }
    public byte Slot => Item.Slot;
    public string Icon => Item.Icon;
    public string Name => Item.Name;
    public int Amount => Item.Amount;
    public string AmountText { get; }
    public string TechText { get; }
    public string DetailText { get; }

    /// <summary>
    /// Three lines always appear: name with amount, slot with item id and code, and kind with
    /// T1–T4. The later lines appear only when their value is set, and all lines are joined with
    /// newlines.
    /// </summary>
    private static string Tech(ItemView i)
    {
        var l = new List<string>
        {
            $"{i.Name} ×{i.Amount.ToString("N0", Tr)}",
            $"Yer {i.Slot} · ItemData {i.ItemId} · {(i.Code.Length > 0 ? i.Code : "kod bilinmiyor")}",
            $"Tür: {i.Kind} (tip {i.T1}/{i.T2}/{i.T3}/{i.T4})",
        };
        // The line appears when either the level or the magic option count is positive; whichever
        // of the two is zero is passed as null.
        if (i.OptLevel > 0 || i.MagicOptions > 0)
            l.Add(ActionTraceText.Join(
                i.OptLevel > 0 ? $"+{i.OptLevel}" : null,
                i.MagicOptions > 0 ? $"sihir seçeneği {i.MagicOptions}" : null));
        if (i.DurabilityText.Length > 0)
            l.Add($"Dayanıklılık: {i.DurabilityText}"
                + (i.DurabilitySourceText.Length > 0 ? $" ({i.DurabilitySourceText})" : string.Empty));
        if (i.Rare) l.Add("SOX (nadir)");
        if (i.ReqLevel > 0) l.Add($"Seviye şartı: {i.ReqLevel}");
        if (i.Icon.Length > 0) l.Add($"Simge: icon\\{i.Icon}");
        return string.Join(Environment.NewLine, l);
    }

    /// <summary>
    /// Rows come out in ascending Slot order, and ToList builds them once so repeated enumeration
    /// does not rebuild rows.
    /// </summary>
    public static IReadOnlyList<BagRow> From(IEnumerable<ItemView> inventory) =>
        inventory.OrderBy(i => i.Slot).Select(i => new BagRow(i)).ToList();
}
