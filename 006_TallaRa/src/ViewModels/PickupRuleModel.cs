using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>One picker item: the shown label and the filter it selects.</summary>
public sealed record PickupActionFilterOption(string Label, PickupActionFilter Value);
/// <summary>One picker item: the shown label and the import mode it selects.</summary>
public sealed record PickupImportModeOption(string Label, PickupImportMode Value);
/// <summary>
/// One line of the import preview. <c>Display</c> is the visible text: the kind character followed by the line's text.
/// </summary>
public sealed record PickupDiffLine(char Kind, string Text)
{
    /// <summary>
    /// For example, Kind '+' and Text "x" give "+ x".
    /// </summary>
    public string Display => $"{Kind} {Text}";
}
