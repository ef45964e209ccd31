namespace Alrorex.Shared.Game;

/// <summary>개인상점에서 실제로 팔린 1건(서버→관리/클라 패널).</summary>
public sealed record StallSaleView(
    DateTime Utc,
    uint ItemId,
    string Name,
    int Amount,
    ulong TotalPrice,
    string Buyer)
{
    /// <summary>판매 슬롯.</summary>
    public byte StallSlot { get; init; }
    /// <summary>구매 경로. 빈 문자열=실측 없음.</summary>
    public string Source { get; init; } = string.Empty;
    /// <summary>아이콘 id. 빈 문자열=없음.</summary>
    public string Icon { get; init; } = string.Empty;
}
