namespace TallaRa.ViewModels;

/// <summary>Kural Analizi "Okunan karakter" satırı. Tip boşsa ToolTip değerin
/// kendisini gösterir.</summary>
public sealed record AutoConfigFactRow(string Label, string Value, string Tip = "")
{
    /// <summary>
    /// An empty Tip falls back to Value, so the tooltip shows the value itself.
    /// </summary>
    public string ToolTipText => Tip.Length > 0 ? Tip : Value;
}
