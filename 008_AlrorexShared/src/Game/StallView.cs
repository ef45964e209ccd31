/*
 * Immutable shop snapshot where State and Title are required and the rest is set through init, so
 * changed copies come from with-expressions. Lists and strings default to empty instead of null,
 * while timestamps stay null until set.
 */
namespace Alrorex.Shared.Game;

/// <summary>
/// UI snapshot of the local personal shop.
/// </summary>
public sealed record StallView(StallState State, string Title)
{
    public IReadOnlyList<StallItemView> Items { get; init; } = Array.Empty<StallItemView>();
    public IReadOnlyList<StallSaleView> Sales { get; init; } = Array.Empty<StallSaleView>();
    public string LastEvent { get; init; } = string.Empty;
    public DateTime? OpenedUtc { get; init; }
    public bool ClosedByUser { get; init; }
    public bool AutoActive { get; init; }
    public string AutoStatus { get; init; } = string.Empty;
    public bool Selling { get; init; }
    public int Visitors { get; init; }
    /// <summary>
    /// Nothing in this record ties this to ClosedByUser or State.
    /// </summary>
    public DateTime? ClosedUtc { get; init; }
    public string CloseReason { get; init; } = string.Empty;
    public DateTime? SoldOutUtc { get; init; }
    public string LastServerPacket { get; init; } = string.Empty;
}
