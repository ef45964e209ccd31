/*
 * Formats a skill id as a level and MP suffix through the externally assigned Resolver.
 */
namespace TallaRa.Services;

using System.Windows.Data;

/// <summary>
/// Yetenek kimliğinden seviye + MP özeti. <see cref="Resolver"/> dışarıdan atanır.
/// </summary>
public sealed class SkillInfoConverter : IValueConverter
{
    public static Func<uint, (byte Level, int Mp)?>? Resolver { get; set; }

    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is uint id && Resolver?.Invoke(id) is { } info)
        {
            // Level 5 with 42 MP gives " · Sv 5 · MP 42".
            return $" · Sv {info.Level} · MP {info.Mp}";
        }
        // Also returned when the value is not a uint, Resolver is unset or it finds nothing.
        return string.Empty;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
