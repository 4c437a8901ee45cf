using System;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TallaVia.Helpers;

public class BitmapAssetValueConverter : IValueConverter
{
    /// <summary>
    /// Returns a new converter on each access.
    /// </summary>
    public static BitmapAssetValueConverter Instance => new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string values, and targets that cannot hold a Bitmap, pass through as they are.
        if (value is not string rawUri || !targetType.IsAssignableFrom(typeof(Bitmap)))
            return value;

        return Convert(rawUri);
    }

    public static Bitmap Convert(string rawUri)
    {
        if (rawUri is null) return null;
        Uri uri;
        // Allow for assembly overrides
        if (rawUri.StartsWith("avares://"))
        {
            uri = new Uri(rawUri);
        }
        else
        {
            var assemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
            uri = new Uri($"avares://{assemblyName}{rawUri}");
        }

        return new Bitmap(AssetLoader.Open(uri));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
