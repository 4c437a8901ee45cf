using System;
using System.Globalization;
using Avalonia.Data.Converters;
using HardwareLib;

namespace TallaVia.Helpers;

public class DoubleToStringConverter : IValueConverter
{
    public static DoubleToStringConverter Instance => new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double d || !targetType.IsAssignableFrom(typeof(string)))
            return value;
        return Convert(d);
    }
    
    public static string Convert(double val)
    {
        // IsNormal also rejects zero, so 0, NaN, infinities and subnormals all show the no-data
        // text. Invariant culture always prints a dot.
        return double.IsNormal(val) ? val.ToString(CultureInfo.InvariantCulture) : "Нет данных";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
