/*
 * Turns a number of seconds into text in the format Settings.TimeFormat holds at the time of the
 * call, both for XAML bindings through Convert and for code that calls SecondsToString directly.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using TallaVia.Models;

namespace TallaVia.Helpers;

/// <summary>
/// Writes seconds in Settings.TimeFormat: 75.5 gives "75.5", "01:15.50" or "00:01:15.50". The
/// hundredths are shown only when there are any.
/// </summary>
public class TimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not seconds are passed back unchanged.
        if (value is not double seconds)
            return value;
        return SecondsToString(seconds);
    }

    public static string SecondsToString(double seconds)
    {
        var sign = seconds < 0 ? "-" : string.Empty;
        // The sign is split off so a negative time reads as "-01:15" and not with negative fields;
        // rounding to hundredths first makes 59.999 a whole minute, "01:00".
        var time = TimeSpan.FromSeconds(Math.Round(Math.Abs(seconds), 2));
        var fraction = time.Milliseconds == 0 ? string.Empty : time.ToString(@"\.ff");

        // Whole minutes or hours come from the totals, so they do not wrap: 3700 seconds in
        // minutes and seconds gives "61:40".
        return Settings.TimeFormat switch
        {
            TimeFormat.MinutesSeconds => $"{sign}{(int)time.TotalMinutes:00}:{time.Seconds:00}{fraction}",
            TimeFormat.HoursMinutesSeconds => $"{sign}{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}{fraction}",
            _ => Math.Round(seconds, 2).ToString(CultureInfo.InvariantCulture)
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
