/*
 * Holds two one-way binding converters. One maps a bool or a string to Visible or Collapsed, and
 * the other reduces a name to one capital initial. ConvertBack throws in both.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TallaRa.Views.Account;

/// <summary>Visible, når værdien er true (eller en ikke-tom streng); "not" parameteren vender den om.</summary>
public sealed class PanelVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Whitespace-only text counts as false, and any other non-null, non-bool value counts as
        // true.
        var flag = value switch
        {
            bool b => b,
            string s => !string.IsNullOrWhiteSpace(s),
            null => false,
            _ => true,
        };
        // With "not", a true value gives Collapsed and a false value gives Visible.
        if (parameter as string == "not") flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Navnets første bogstav som stort initial; "?" når navnet er tomt.</summary>
public sealed class FirstLetterConverter : IValueConverter
{
    /// <summary>
    /// Turkish casing turns a lowercase "i" into a dotted capital "İ" instead of "I".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The name is trimmed first, so " ada" gives "A", while an empty or whitespace-only name gives
    /// "?".
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string name && name.Length > 0 && name.Trim() is { Length: > 0 } trimmed
            ? trimmed[..1].ToUpper(Turkish)
            : "?";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
