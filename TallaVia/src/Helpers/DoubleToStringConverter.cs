/*
 * Formats double values as text for Avalonia bindings, one way only, and leaves other values or
 * non-string targets untouched.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using HardwareLib;

namespace TallaVia.Helpers;

public class DoubleToStringConverter : IValueConverter
{
    /// <summary>
    /// Each access creates a new converter, because the property builds one on every read.
    /// </summary>
    public static DoubleToStringConverter Instance => new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double d || !targetType.IsAssignableFrom(typeof(string)))
            return value;
        return Convert(d);
    }
    
    public static string Convert(double val)
    {
        // NaN and infinities show the no-data text; 0 is a reading. Invariant culture always
        // prints a dot.
        return double.IsFinite(val) ? val.ToString(CultureInfo.InvariantCulture) : "Нет данных";
    }

    /// <summary>
    /// Text cannot be turned back into a double, so two-way bindings throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
