using System;
using System.Globalization;
using System.Windows.Data;

namespace TallaRa.Views.Account;

/// <summary>0 (og værdier, der ikke er heltal) vises som tom celle.</summary>
public sealed class ZeroBlankConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int i && i != 0 ? i.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
