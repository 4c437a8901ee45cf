using System.Linq;
using TallaVia.ViewModels;

namespace TallaVia.Models;

/// <summary>
/// Experiment settings, read when a dashboard, plot or table is built, so a change takes effect on
/// the next dashboard. All members are static; the class is not static only so that a view can
/// take an instance as its DataContext and bind these properties by name.
/// </summary>
public class Settings
{
    /// <summary>
    /// Counted in TimeUnit, so 5 with minutes gives 300 seconds.
    /// </summary>
    public static double ExperimentTime { get; set; } = 60;

    public static TimeUnit TimeUnit { get; set; } = TimeUnit.TimeUnits[0];

    /// <summary>
    /// The format TimeConverter writes times in.
    /// </summary>
    public static TimeFormat TimeFormat { get; set; } = TimeFormat.Seconds;

    public static ChartFormat ChartFormat { get; set; } = ChartFormat.Both;

    /// <summary>
    /// The time format as shown in axis labels and column headers.
    /// </summary>
    public static string TimeFormatString => TimeFormat switch
    {
        TimeFormat.MinutesSeconds => "мм:сс",
        TimeFormat.HoursMinutesSeconds => "чч:мм:сс",
        _ => "с"
    };

    public static TimeFormatListBoxItem[] TimeFormats { get; } =
    {
        new("Секунды", TimeFormat.Seconds),
        new("Минуты и секунды", TimeFormat.MinutesSeconds),
        new("Часы, минуты и секунды", TimeFormat.HoursMinutesSeconds)
    };

    public static ChartFormatListBoxItem[] ChartFormats { get; } =
    {
        new("Линия", ChartFormat.Line),
        new("Точки", ChartFormat.Dots),
        new("Линия и точки", ChartFormat.Both)
    };

    /// <summary>
    /// The list-box item of the current TimeFormat; setting an item sets its format.
    /// </summary>
    public static TimeFormatListBoxItem SelectedTimeFormat
    {
        get => TimeFormats.First(item => item.Format == TimeFormat);
        set => TimeFormat = value.Format;
    }

    public static ChartFormatListBoxItem SelectedChartFormat
    {
        get => ChartFormats.First(item => item.Format == ChartFormat);
        set => ChartFormat = value.Format;
    }
}

public enum TimeFormat
{
    Seconds,
    MinutesSeconds,
    HoursMinutesSeconds
}

/// <summary>
/// What a sensor's chart draws: the line, the points, or both.
/// </summary>
public enum ChartFormat
{
    Line,
    Dots,
    Both
}
