using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Evcil hayvan envanterinin oturum boyu anlık görüntüsü.
/// </summary>
public sealed class PetInventoryData
{
    /// <summary>
    /// Items can outnumber Capacity. Free then stays at 0, so capacity 5 with 7 items gives 0, not
    /// -2.
    /// </summary>
    public byte Capacity;
    /// <summary>
    /// Keyed by slot, so enumeration runs in ascending slot order. Each slot holds at most one
    /// item.
    /// </summary>
    public readonly SortedDictionary<byte, ItemData> Items = [];

    /// <summary>Boş yer sayısı: <see cref="Capacity"/> eksi dolu yer, en az 0.</summary>
    public int Free => Math.Max(0, (int)Capacity - Items.Count);
}

/// <summary>
/// Öğrenilen bir yetenek; varsa yerini aldığı yetenek <see cref="ReplacedSkillId"/>'dedir.
/// </summary>
public sealed record SkillLearnedInfo(uint SkillId, int GroupId, byte Level,
    uint? ReplacedSkillId);

/// <summary>Tezgâhtaki bir satış satırı.</summary>
public sealed record StallEntry(
    byte Slot, ItemData Item, byte SourceSlot, int Amount, ulong TotalPrice)
{
    /// <summary>Adet başına fiyat; adet 0 ya da negatifse toplam fiyat döner.</summary>
    public ulong UnitPrice => Amount > 0 ? TotalPrice / (ulong)Amount : TotalPrice;
}

/// <summary>
/// Sunucunun tezgâh anlık görüntüsü.
/// </summary>
public sealed record StallSnapshotInfo(
    StallState State, bool Selling, string Title, IReadOnlyList<StallEntry> Items,
    int SalesCount, bool ClosedByUser, DateTime? ClosedUtc, long Version,
    bool PausedByUser = false);

/// <summary>Takas isteği denetiminin sonucu.</summary>
internal sealed record TradeCheck(
    string Problem, TradeRequestContext Context, string Detail, string Before);
