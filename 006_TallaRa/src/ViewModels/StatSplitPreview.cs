/*
 * Carries a previewed STR/INT point split and renders its allocation order as text.
 */
namespace TallaRa.ViewModels;

public sealed record StatSplitPreview(int Str, int Int, int Points, int StartPosition,
    int StrAdded, int IntAdded, int EndPosition, IReadOnlyList<bool> Order)
{
    public string OrderText(int max = 9)
    {
        if (Points == 0) return "—";
        var shown = string.Join(", ", Order.Take(max).Select(static s => s ? "STR" : "INT"));
        // With Points 12 and max 9, nine labels are shown, then ", … (+3)".
        return Points <= max ? shown : shown + $", … (+{Points - max})";
    }
}
