/*
 * Estimates the maximum durability of weapons, shields and armor and reconciles it with the values
 * actually observed. The estimate takes the reference range, scales it by the low five bits of the
 * variance, and then adjusts it by the summed percentages of the durability options. DurabilityKey
 * identifies an item instance by id, variance, plus level and a canonical options string. Assess
 * merges the current value, the highest value seen and the estimate into one maximum.
 */
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

public readonly record struct DurabilityKey(uint ItemId, ulong Variance, byte OptLevel, string Options)
{
    /// <summary>
    /// Options are sorted by field and then by value, so the same option set given in any order
    /// yields an identical key.
    /// </summary>
    public static DurabilityKey Of(uint itemId, ulong variance, byte optLevel,
        IEnumerable<(uint Field, uint Value)> magicOptions) =>
        new(itemId, variance, optLevel, string.Join(",",
            magicOptions.OrderBy(m => m.Field).ThenBy(m => m.Value).Select(m => $"{m.Field}={m.Value}")));

    /// <summary>
    /// The variance is printed as 16 uppercase hex digits.
    /// </summary>
    public string Text => $"{ItemId}/{Variance:X16}/+{OptLevel}/{Options}";
    public override string ToString() => Text;
}

public sealed record LearnedDurability(uint Max, DurabilitySource Evidence, DateTime LearnedUtc, string? Name = null);

public sealed record DurabilityInfo(uint Now, uint? Max, DurabilitySource Source, uint? Observed, uint? Estimated,
    uint SessionSeen, bool Worn, bool Known);

/// <summary>Dayanıklılık değeri formülü: temel aralığın seçenek yüzdesiyle ölçeklenmiş tabanı.</summary>
public static class Durability
{
    public static uint? EstimateMax(RefItem? item, ulong variance, IEnumerable<(uint Field, uint Value)> magicOptions,
        IReadOnlySet<uint> durabilityOptionIds)
    {
        if (item is null || !(item.IsWeapon || item.IsShield || item.IsArmor) || item.DurHigh <= 0) return null;
        // The five bits give 0–31, so v/31 spans the whole range: with DurLow 100 and DurHigh 200,
        // v 0 gives 100 and v 31 gives 200.
        int v = (int)(variance & 31); // 5 bit
        double baseVal = Math.Floor(item.DurLow + (item.DurHigh - item.DurLow) * v / 31.0);
        // Option values are summed as percentage points: with a base of 150 and adj 20, the result
        // is floor(150 * 120 / 100) = 180.
        long adj = magicOptions.Where(m => durabilityOptionIds.Contains(m.Field)).Sum(m => (long)m.Value);
        return (uint)Math.Floor(baseVal * (100 + adj) / 100.0);
    }

    /// <summary>
    /// One percent rounded up, with a minimum of 2: a max of 500 gives 5, and a max of 100 gives 2.
    /// </summary>
    public static uint Tolerance(uint max) => Math.Max(2U, (uint)Math.Ceiling(max * 0.01)); // %1 yukarı

    /// <summary>
    /// With no estimate, any value counts as consistent.
    /// </summary>
    public static bool ConsistentWithEstimate(uint now, uint? estimate) =>
        estimate is not { } e || now + Tolerance(e) >= e;

    /// <summary>Bir eşyanın gözlenen dayanıklılığını, görülen en yüksek değer ve tahmini max ile
    /// birleştirip bir sayıya çevirir.</summary>
    public static (uint? Max, bool Exceeded, bool FromModel) Assess(uint? now, uint? seenMax, uint? estimatedMax)
    {
        if (now is not { } value) return (null, false, false);
        // seen is the larger of the stored maximum and the current value.
        uint seen = Math.Max(seenMax ?? value, value);
        if (estimatedMax is { } estimated)
            return (Math.Max(estimated, seen), value < seen || value + Tolerance(estimated) < estimated, true);
        bool exceeded = value < seen;
        // Without an estimate, a maximum is reported only once the current value has dropped below
        // a higher value seen earlier.
        return (exceeded ? seen : null, exceeded, exceeded);
    }
}
