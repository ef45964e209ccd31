using System;
using System.Globalization;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>
/// The places in the app that have to tell the storage story (the Envanter tab, the standalone
/// storage log window and the Depo Takibi screen) share these sentences from this single copy.
///
/// Timestamps come out so that the *distance between them is visible at a glance*: the same
/// calendar day prints as a time, any other day prints as a date.
/// </summary>
public static class InventoryTabText
{
    /// <summary>
    /// A fixed culture keeps output independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Absolute time of an instant, as this machine's clock reads it. Today: HH:mm:ss,
    /// any other day: dd.MM.yyyy HH:mm.</summary>
    public static string When(DateTime utc, DateTime nowUtc)
    {
        var local = utc.ToLocalTime();
        // Both instants are compared as local calendar days, so the date form starts at this
        // machine's midnight.
        return local.Date == nowUtc.ToLocalTime().Date ? local.ToString("HH:mm:ss", Tr) : local.ToString("dd.MM.yyyy HH:mm", Tr);
    }

    /// <summary>How long ago, in words.</summary>
    public static string Age(DateTime utc, DateTime nowUtc)
    {
        var age = nowUtc - utc;
        // A timestamp later than now counts as zero age, so it prints as under a minute rather
        // than negative.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalMinutes < 1) return "1 dk'dan az";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} dk";
        // Parts are truncated, not rounded: 2 h 59 min 50 s prints "2 sa 59 dk".
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} sa {age.Minutes} dk";
        return $"{(int)age.TotalDays} gün {age.Hours} sa";
    }

    /// <summary>When the entry was read from the server. Without a read instant only the latest
    /// possible moment (<see cref="StorageCacheEntry.FirstSeenUtc"/>) is stated. With a
    /// <see cref="StorageCacheEntry.ReadAfterUtc"/> more than five seconds before the read, the
    /// read is stated as an interval; otherwise as a single instant.</summary>
    public static string Read(StorageCacheEntry e, DateTime nowUtc)
    {
        if (e.ReadUtc is not { } read) return "okunma zamanı bilinmiyor (bu verinin oturumunda Manager/pencere sonradan bağlandı; en geç " + When(e.FirstSeenUtc, nowUtc) + ")";
        // A gap of five seconds or less prints as the single read instant.
        if (e.ReadAfterUtc is { } after && read - after > TimeSpan.FromSeconds(5)) return When(after, nowUtc) + " ile " + When(read, nowUtc) + " arasında (Manager okumanın olduğu aralığı gördü)";
        return When(read, nowUtc) + " (Manager okumayı gördü)";
    }
}
