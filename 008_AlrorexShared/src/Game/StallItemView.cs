namespace Alrorex.Shared.Game;

/// <summary>개설 진행 중인 개인상점의 등록 품목(클라 UI용).</summary>
public sealed record StallItemView(
    byte StallSlot,
    byte BagSlot,
    uint ItemId,
    string Code,
    string Name,
    int Amount,
    ulong Price,
    byte OptLevel,
    string Icon)
{
    /// <summary>표시용 총액.</summary>
    public ulong TotalPrice { get; init; }
}
