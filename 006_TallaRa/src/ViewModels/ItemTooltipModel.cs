using System.Windows.Media;

namespace TallaRa.ViewModels;

/// <summary>One ordered cell of a tooltip. <see cref="InGrid"/> separates the
/// two-column rows (Level · Can Trade) from full-width attribute rows.</summary>
public sealed record ItemTooltipLine(ItemTooltipLineKind Kind, string Label, string Value = "", string Value2 = "")
{
    /// <summary>
    /// Only Pair and Requirement cells go in the two-column grid; every other kind renders full
    /// width.
    /// </summary>
    public bool InGrid => Kind is ItemTooltipLineKind.Pair or ItemTooltipLineKind.Requirement;
    public bool Wide => !InGrid;
    public bool HasValue2 => Value2.Length > 0;
}

/// <summary>
/// A fully formatted item tooltip.
/// </summary>
public sealed class ItemTooltipModel
{
    public required string Title { get; init; }
    public string Seal { get; init; } = string.Empty;
    public bool HasSeal => Seal.Length > 0;
    public ImageSource? Icon { get; init; }
    public bool ShowIcon { get; init; }
    public string IconMark { get; init; } = string.Empty;
    public bool Rare { get; init; }

    public IReadOnlyList<ItemTooltipLine> Lines { get; init; } = [];

    /// <summary>True when an <c>item.txt</c> row backs this tooltip.</summary>
    public bool IsItem { get; init; }

    /// False when the set-bonus listing was truncated.
    public bool Complete { get; init; } = true;

    /// <summary>
    /// Title, then the seal if non-empty, then each line's non-empty parts joined by two spaces:
    /// ("Level", "12", "") gives "Level  12".
    /// </summary>
    public string Text =>
        string.Join(Environment.NewLine,
            new[] { Title }.Concat(new[] { Seal }.Where(s => s.Length > 0))
                .Concat(Lines.Select(l => string.Join("  ", new[] { l.Label, l.Value, l.Value2 }.Where(s => s.Length > 0)))));

    public IReadOnlyList<ItemTooltipLine> SectionLines(string section)
    {
        var list = Lines.ToList();
        // Only the first Section with this label counts. Its lines run up to the next Section or
        // Footer.
        var idx = list.FindIndex(l => l.Kind == ItemTooltipLineKind.Section && l.Label == section);
        if (idx < 0) return [];
        return list.Skip(idx + 1).TakeWhile(l => l.Kind is not (ItemTooltipLineKind.Section or ItemTooltipLineKind.Footer)).ToList();
    }
}
