/*
 * Converts condition values between the editor's text and the stored double, and parses two-number
 * points. TryParse branches on the subject. Boolean subjects map yes/no words to 1 or 0, time of
 * day becomes minutes since midnight, and anything else becomes a finite double. Format reverses
 * this for display, so a parsed time shows again as "HH:mm". Failures return false or null instead
 * of throwing, and TryParse sets a Turkish message in error.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Alrorex.Shared.Bot;

/// <summary>Şart değerlerinin editördeki biçim kuralları — tek yerden.</summary>
public static class ConditionValues
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Editörden gelen metni şart değerine çevirir. Saat: "SS:dd" (ör. 14:30) ya da 0–1439 dakika.
    /// </summary>
    public static bool TryParse(ConditionSubject subject, string? text, out double value, out string? error)
    {
        value = 0;
        error = null;
        var s = (text ?? string.Empty).Trim();

        if (ConditionClause.IsBoolean(subject))
        {
            // Lowering with tr-TR lets upper-case Turkish input match, e.g. "HAYIR" becomes
            // "hayır", whereas invariant lowering would give "hayir".
            switch (s.ToLower(Tr))
            {
                case "evet" or "true" or "doğru" or "1" or "e":
                    value = 1;
                    return true;
                case "hayır" or "false" or "yanlış" or "0" or "h":
                    value = 0;
                    return true;
                default:
                    error = "evet/hayır konusu: 1 (evet) ya da 0 (hayır) yazın";
                    return false;
            }
        }

        if (subject == ConditionSubject.TimeOfDay)
        {
            if (TimeOnly.TryParseExact(s, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            {
                // Stored as minutes since midnight, e.g. "14:30" gives 14*60+30 = 870.
                value = (t.Hour * 60) + t.Minute;
                return true;
            }

            // A bare minute count is also accepted, but only 0..1439; "1440" is rejected.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m is >= 0 and < 1440)
            {
                value = m;
                return true;
            }

            error = "saat: SS:dd biçiminde yazın (ör. 14:30)";
            return false;
        }

        // The comma is swapped so "2,5" parses as 2.5; IsFinite rejects "NaN" and "Infinity",
        // which float parsing accepts.
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
            double.IsFinite(value))
        {
            return true;
        }

        error = "değer sayı olmalı";
        return false;
    }

    /// <summary>Şart değerini editörde göstermek için yazıya çevirir (saat → SS:dd).</summary>
    public static string Format(ConditionSubject subject, double value)
    {
        if (subject == ConditionSubject.TimeOfDay)
        {
            // The int cast drops any fraction; 870 gives 14 and 30, shown as "14:30".
            var h = (int)value / 60;
            var m = (int)value % 60;
            return $"{h:00}:{m:00}";
        }

        // Up to two decimals without trailing zeros, e.g. 2.456 gives "2.46" and 3 gives "3".
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>"x,y" / "x y" / "x;y" metnini dünya noktasına çevirir; boş ya da geçersizse null.</summary>
    public static (double X, double Y)? ParsePoint(string? text)
    {
        var s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return null;
        }

        // A semicolon wins, then exactly one comma, otherwise spaces or tabs: "10,20" splits on
        // the comma and "10 20" on the space.
        var parts = s.Contains(';')
            ? s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : s.Count(c => c == ',') == 1
                ? s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Exactly two finite numbers are required; "1;2;3" yields three parts and so null.
        if (parts.Length != 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !double.IsFinite(x) || !double.IsFinite(y))
        {
            return null;
        }

        return (x, y);
    }
}
