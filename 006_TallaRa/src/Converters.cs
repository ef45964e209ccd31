/*
 * WPF value converters turn RowTone and LogLevel values into brushes for rows and log lines, and
 * match a selected section name against a parameter to produce Visibility. Every converter is
 * one-way: ConvertBack throws NotSupportedException. Most of them build a new SolidColorBrush on
 * each call, while DarkToneBrushConverter hands out shared frozen brushes from a static table.
 * Input of the wrong type or an unlisted enum value gets a default color instead of an exception.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TallaRa.ViewModels;
using Alrorex.Shared;

namespace TallaRa;

/// <summary>
/// Only Good, Busy, Warning, Bad and Unknown have their own colors. Any other tone, such as
/// Neutral, Closed or Queue, and any non-RowTone value share the same default color.
/// </summary>
public sealed class ToneToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => new SolidColorBrush(value is RowTone tone ? tone switch
    {
        RowTone.Good => Color.FromRgb(0x1E, 0x8E, 0x3E),
        RowTone.Busy => Color.FromRgb(0x1F, 0x5F, 0xAD),
        RowTone.Warning => Color.FromRgb(0xB2, 0x6A, 0x00),
        RowTone.Bad => Color.FromRgb(0xC6, 0x28, 0x28),
        RowTone.Unknown => Color.FromRgb(0x80, 0x80, 0x80),
        _ => Color.FromRgb(0x33, 0x33, 0x33),
    } : Color.FromRgb(0x33, 0x33, 0x33));

    /// <summary>
    /// Binding back from a brush to a tone is not supported, so these bindings must stay one-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Ana panel bölüm görünürlüğü: ekran (string) parametresi seçili bölümle eşleşirse Visible, değilse Collapsed.</summary>
public sealed class SectionVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Both sides are cast with "as string", so a non-string value or a missing parameter becomes
    /// null. A null value with no ConverterParameter therefore compares equal and yields Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Equals(value as string, parameter as string) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// Yönetici koyu tema palet değerleri
public sealed class DarkToneBrushConverter : IValueConverter
{
    /// <summary>
    /// Covers every tone handled here, and Neutral doubles as the fallback entry that Convert
    /// relies on.
    /// </summary>
    private static readonly Dictionary<RowTone, SolidColorBrush> Brushes = new()
    {
        [RowTone.Neutral] = Freeze(0xE6, 0xE6, 0xE6),
        [RowTone.Closed] = Freeze(0xE8, 0x55, 0x55),
        [RowTone.Busy] = Freeze(0x6C, 0xB6, 0xFF),
        [RowTone.Queue] = Freeze(0xE3, 0xB3, 0x41),
        [RowTone.Good] = Freeze(0x5B, 0xD7, 0x6B),
        [RowTone.Warning] = Freeze(0xF0, 0xA0, 0x30),
        [RowTone.Bad] = Freeze(0xFF, 0x52, 0x52),
        [RowTone.Unknown] = Freeze(0x8A, 0x8A, 0x8A),
    };

    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, so the single static instance can be shared across
        // bindings and threads without being changed.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns the cached instance instead of allocating a brush. A tone missing from the table or
    /// a non-RowTone value gets the Neutral brush.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is RowTone tone && Brushes.TryGetValue(tone, out var brush) ? brush : Brushes[RowTone.Neutral];

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class DarkLevelBrushConverter : IValueConverter
{
    /// <summary>
    /// Error, Warning and Debug each get a distinct color. Every other level, and any value that is
    /// not a LogLevel, gets the same default.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => new SolidColorBrush(value is LogLevel level ? level switch
    {
        LogLevel.Error => Color.FromRgb(0xFF, 0x7B, 0x72),
        LogLevel.Warning => Color.FromRgb(0xE3, 0xB3, 0x41),
        LogLevel.Debug => Color.FromRgb(0x8B, 0x94, 0x9E),
        _ => Color.FromRgb(0xD0, 0xD7, 0xDE),
    } : Color.FromRgb(0xD0, 0xD7, 0xDE));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

// Yönetici açık tema palet değerleri
public sealed class LightLevelBrushConverter : IValueConverter
{
    /// <summary>
    /// Follows the same mapping as the dark-theme level converter but with the light-theme values.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => new SolidColorBrush(value is LogLevel level ? level switch
    {
        LogLevel.Error => Color.FromRgb(0xC0, 0x00, 0x00),
        LogLevel.Warning => Color.FromRgb(0x9A, 0x60, 0x00),
        LogLevel.Debug => Color.FromRgb(0x70, 0x70, 0x70),
        _ => Color.FromRgb(0x10, 0x10, 0x10),
    } : Color.FromRgb(0x10, 0x10, 0x10));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class LevelToBrushConverter : IValueConverter
{
    /// <summary>
    /// Gives exactly the same color as DarkLevelBrushConverter for every input, including the
    /// default for other levels and for non-LogLevel values.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => new SolidColorBrush(value is LogLevel level ? level switch
    {
        LogLevel.Error => Color.FromRgb(0xFF, 0x7B, 0x72),
        LogLevel.Warning => Color.FromRgb(0xE3, 0xB3, 0x41),
        LogLevel.Debug => Color.FromRgb(0x8B, 0x94, 0x9E),
        _ => Color.FromRgb(0xD0, 0xD7, 0xDE),
    } : Color.FromRgb(0xD0, 0xD7, 0xDE));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
