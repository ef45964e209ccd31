/*
 * Sorts strings in natural order, comparing digit runs by numeric value and other runs as
 * culture-aware, case-insensitive text. It also formats an elapsed UTC interval as a short Turkish
 * relative-time label, and a percentage floored to two decimals in Turkish number format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Alrorex.GameData;

namespace TallaRa.ViewModels;

public sealed class MainNaturalComparer : IComparer<string>
{
    public static readonly MainNaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
            return 0;
        if (x is null)
            return -1;
        if (y is null)
            return 1;

        var ix = 0;
        var iy = 0;
        while (ix < x.Length && iy < y.Length)
        {
            // A run is numeric only when both strings have a digit here. Otherwise both scan
            // non-digit runs, so a digit facing a letter gives an empty run on that side, which
            // sorts first.
            var digits = char.IsAsciiDigit(x[ix]) && char.IsAsciiDigit(y[iy]);
            var ax = ix;
            var ay = iy;
            while (ix < x.Length && char.IsAsciiDigit(x[ix]) == digits)
                ix++;
            while (iy < y.Length && char.IsAsciiDigit(y[iy]) == digits)
                iy++;
            int cmp;
            if (digits)
            {
                var nx = x[ax..ix].TrimStart('0');
                var ny = y[ay..iy].TrimStart('0');
                // Leading zeros are stripped, so the longer run is the larger number. For example,
                // "007" against "12" becomes "7" against "12", and 7 sorts first.
                cmp = nx.Length == ny.Length
                    ? string.CompareOrdinal(nx, ny)
                    : nx.Length.CompareTo(ny.Length);
            }
            else
            {
                cmp = string.Compare(
                    x[ax..ix],
                    y[ay..iy],
                    StringComparison.CurrentCultureIgnoreCase);
            }
            if (cmp != 0)
                return cmp;
        }

        // Once either string is used up, the one with characters left sorts after.
        return (x.Length - ix).CompareTo(y.Length - iy);
    }
}

public static class MainRelativeTime
{
    public static string Ago(DateTime utc, DateTime nowUtc)
    {
        var delta = nowUtc - utc;
        // Future times give a negative delta and also land here.
        if (delta < TimeSpan.FromMinutes(1))
            return "az önce";
        if (delta < TimeSpan.FromHours(1))
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)delta.TotalMinutes} dk önce");
        if (delta < TimeSpan.FromDays(1))
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return delta.Minutes == 0
                ? string.Create(ci, $"{(int)delta.TotalHours} sa önce")
                : string.Create(ci, $"{(int)delta.TotalHours} sa {delta.Minutes} dk önce");
        }
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)delta.TotalDays} gün önce");
    }

    public static string Percent(double percent) =>
        string.Format(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), "%{0:0.00}", FloorPercent(percent));

    /// <summary>
    /// The tiny epsilon keeps values such as 12.34, stored just below that decimal, from flooring
    /// to 12.33.
    /// </summary>
    public static double FloorPercent(double percent) => Math.Floor(percent * 100 + 0.0000001) / 100;
}
