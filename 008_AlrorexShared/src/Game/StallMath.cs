using System.Globalization;
using System.Text;

namespace Alrorex.Shared.Game;

/// <summary>
/// Stall numbers bounded by the SilkroadDoc evidence (vSRO): 10 sale places,
/// item price 1–1.000.000.000 gold.
/// </summary>
public static class StallMath
{
    public const int MaxSlots = 10;
    public const ulong MaxSlotPrice = 1_000_000_000;
    /// <summary>
    /// This is the u16 maximum, matching the u16 amount field in the request layouts.
    /// </summary>
    public const int MaxAmount = 65535;

    /// <summary>Recorded stall title length limit (log evidence), in UTF-8 bytes.</summary>
    public const int MaxTitleBytes = 64;

    /// <summary>
    /// tr-TR groups thousands with '.', so 12500 formats as "12.500".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Line value; null on an impossible amount or an overflow.</summary>
    public static ulong? Total(int amount, ulong unitPrice)
    {
        // A negative int cast to ulong would wrap, so (ulong)(-1) would become
        // 18446744073709551615. It is rejected before the multiply.
        if (amount < 0) return null;
        try
        {
            // This overflows to null instead of wrapping, for example 5 ×
            // 4.000.000.000.000.000.000.
            return checked((ulong)amount * unitPrice);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>Sum of line totals; the flag is set while the sum is uncountable.</summary>
    public static (ulong Sum, bool Overflow) Sum(IEnumerable<(int Amount, ulong UnitPrice)> lines)
    {
        var sum = 0UL;
        foreach (var (amount, unitPrice) in lines)
        {
            // A bad line stops the loop and returns the partial sum with the flag set. The sum is
            // not a total whenever the flag is true.
            if (Total(amount, unitPrice) is not { } total) return (sum, true);
            try
            {
                sum = checked(sum + total);
            }
            catch (OverflowException)
            {
                return (sum, true);
            }
        }
        return (sum, false);
    }

    /// <summary>Sum of ready line totals; overflow flagged.</summary>
    public static (ulong Sum, bool Overflow) SumTotals(IEnumerable<ulong> totals)
    {
        var sum = 0UL;
        foreach (var total in totals)
        {
            try
            {
                sum = checked(sum + total);
            }
            catch (OverflowException)
            {
                return (sum, true);
            }
        }
        return (sum, false);
    }

    /// <summary>TR thousands: 12.500 gold.</summary>
    public static string Gold(ulong value) => value.ToString("N0", Tr);

    /// <summary>Byte length a stall title has in the game (UTF-8).</summary>
    public static int TitleBytes(string? title) => Encoding.UTF8.GetByteCount(title ?? "");

    /// <summary>Why a title cannot be opened as a stall; null when it is accepted.</summary>
    public static string? TitleProblem(string? title)
    {
        // The title is trimmed before any check, so a whitespace-only title counts as empty and
        // the byte limit is measured on the trimmed text.
        var trimmed = title?.Trim() ?? "";
        if (trimmed.Length == 0) return "tezgâh başlığı boş";
        // The limit counts UTF-8 bytes, not characters. 'ş' takes 2 bytes, so 32 of them fit in 64
        // and 33 do not.
        var bytes = TitleBytes(trimmed);
        return bytes <= MaxTitleBytes
            ? null
            : $"tezgâh başlığı {bytes} bayt; en çok {MaxTitleBytes} bayt (UTF-8; kayıtlardaki en uzun başlık)";
    }

    /// <summary>Why one sale line cannot be stored/shipped; null when it is accepted.</summary>
    public static string? LineProblem(int amount, ulong unitPrice)
    {
        // Zero is not a valid amount. The range is 1 to 65535 inclusive.
        if (amount is < 1 or > MaxAmount) return $"adet 1–{MaxAmount} olmalı";
        if (unitPrice < 1) return "birim fiyat en az 1 altın olmalı (varsayılan fiyat yok)";
        if (Total(amount, unitPrice) is not { } total) return "toplam tutar taşıyor";
        return total <= MaxSlotPrice
            ? null
            : $"toplam {Gold(total)} altın; yer başına en çok {Gold(MaxSlotPrice)} (SilkroadDoc sınırı)";
    }
}
