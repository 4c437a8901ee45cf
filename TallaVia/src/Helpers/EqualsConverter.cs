/*
 * Binding converter that yields true when the converter parameter equals the bound value, and
 * false for a null parameter. Converting back always gives null.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Metadata;

namespace TallaVia.Helpers
{
    public class EqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => 
            parameter is not null && parameter.Equals(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => 
            null;
    }
}
