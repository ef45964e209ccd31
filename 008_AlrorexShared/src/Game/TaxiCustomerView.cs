/*
 * Holds one taxi customer's state as the panel displays it. StatusText picks a single line from
 * that state: blacklist first, then remaining paid time via RemainingSeconds and Duration,
 * otherwise the payment state plus any warning and kick timing.
 */
using System;
using System.Collections.Generic;

namespace Alrorex.Shared.Game;

/// <summary>Taksi komutunun panelde gösterdiği birebir görünüm.</summary>
public sealed record TaxiCustomerView(
    string Name,
    DateTime AddedUtc,
    DateTime? PaidUntilUtc,
    long PaidGold,
    int Kicks,
    DateTime? WarnedUtc,
    DateTime? LastKickUtc,
    bool AutoBlacklisted,
    string Note,
    IReadOnlyList<string> History)
{
    /// <summary>Ödemeden kalan süre, tam saniyeye kesilerek.</summary>
    public int RemainingSeconds(DateTime utc) => PaidUntilUtc is { } until && until > utc
        ? (int)Math.Min(int.MaxValue, (until - utc).TotalSeconds) : 0;

    /// <summary>Süreyi rakamsız okunmayan tek satır: <c>2 dk 40 sn</c>, <c>1 sa 5 dk</c>.</summary>
    public static string Duration(int seconds)
    {
        // Zero or negative input returns a bare "0" with no unit.
        if (seconds <= 0) return "0";
        var duration = TimeSpan.FromSeconds(seconds);
        // TotalHours is not capped at 24, so 90000 seconds gives "25 sa 0 dk"; leftover seconds
        // are dropped.
        if (duration.TotalHours >= 1) return $"{(int)duration.TotalHours} sa {duration.Minutes} dk";
        // For example, 160 seconds gives "2 dk 40 sn" and 40 seconds gives "40 sn".
        return duration.TotalMinutes >= 1 ? $"{duration.Minutes} dk {duration.Seconds} sn" : $"{duration.Seconds} sn";
    }

    /// <summary>Tek satırlık açıklama: ödeme kaldıysa kaldığı gösterilir, bittiyse uyarı ve sonra atma saati.</summary>
    public string StatusText(DateTime utc, int delayMinutes)
    {
        // The blacklist check comes first, so it overrides any paid time that is left.
        if (AutoBlacklisted) return "kara listede (" + Kicks + " kez atıldı)";
        var remaining = RemainingSeconds(utc);
        if (remaining > 0) return "ödendi · kalan " + Duration(remaining);
        var paymentState = PaidUntilUtc is null ? "ödenmedi" : "süresi doldu";
        if (WarnedUtc is not { } warned) return paymentState;
        // If the customer was warned at 10:00 with a 5-minute delay, they can be kicked from
        // 10:05.
        var kickAt = warned.AddMinutes(delayMinutes);
        // The warning hour is shown in local time, but the comparison uses the UTC values.
        return kickAt <= utc
            ? paymentState + " · uyarıldı " + warned.ToLocalTime().ToString("HH:mm") + ", gecikme doldu"
            : paymentState + " · uyarıldı " + warned.ToLocalTime().ToString("HH:mm") + ", "
                + Duration((int)(kickAt - utc).TotalSeconds) + " sonra atılabilir";
    }
}
