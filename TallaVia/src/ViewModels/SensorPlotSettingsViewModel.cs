/*
 * Exposes one sensor's plot settings to the view, reading and writing each value straight on the
 * wrapped Sensor rather than keeping a copy. The polling interval is picked from a fixed list of
 * label and millisecond pairs, and the constructor moves the sensor's interval onto an entry of
 * that list so the selection getter finds a match.
 */
using System.Linq;
using Avalonia.Media;
using TallaVia.Models;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;
using Color = Avalonia.Media.Color;

namespace TallaVia.ViewModels;

public class SensorPlotSettingsViewModel : ViewModelBase, IPage
{
    /// <summary>
    /// Shared Sensor object; the setters below change it in place and raise no change notification
    /// of their own.
    /// </summary>
    private Sensor _sensor;
    public System.Collections.ObjectModel.ObservableCollection<PlotRange> Ranges => _sensor.Ranges;

    public PlotRange SelectedRange
    {
        get => _sensor.SelectedRange;
        set
        {
            _sensor.SelectedRange = value;
        }
    }

    public string Name => _sensor.Name;
    
    public string ImagePath => _sensor.ImagePath;
    
    /// <summary>
    /// Intervals run from 250 ms up to one hour; for example, 1000 * 60 * 15 gives 900,000 ms for
    /// the fifteen-minute entry.
    /// </summary>
    public static PollingTime[] PollingTimeList { get; } = {
        new("4 точек/сек.", 250),
        new("2 точек/сек.", 500),
        new("1 точка/сек.", 1000),
        new("1 точка/мин.", 1000 * 60),
        new("1 точка/10 мин.", 1000 * 60 * 10),
        new("1 точка/15 мин.", 1000 * 60 * 15),
        new("1 точка/30 мин.", 1000 * 60 * 30),
        new("1 точка/час", 1000 * 60 * 60)
    };

    /// <summary>
    /// Choices for line and marker color, given as alpha, red, green, blue bytes; alpha 255 makes
    /// each one fully opaque.
    /// </summary>
    public static Color[] ColorsList { get; } =
    {
        new(255, 255, 0, 0),
        new(255, 255, 128, 0),
        new(255, 255, 255, 0),
        new(255, 0, 255, 0),
        new(255, 0, 128, 255),
        new(255, 0, 0, 255),
        new(255, 128, 0, 255),
        new(255, 255, 0, 255),
        new(255, 255, 0, 128)
    };
    
    public int MarkerSize
    {
        get => _sensor.MarkerSize;
        set => _sensor.MarkerSize = value;
    }
    
    public int LineSize
    {
        get => _sensor.LineSize;
        set => _sensor.LineSize = value;
    }

    public PollingTime SelectedPollingTime
    {
        // First throws if no entry holds the sensor's interval, which is why the constructor moves
        // an unlisted interval onto the first entry.
        get => PollingTimeList.First(pt => pt.ValueInMilliseconds == _sensor.PlotInterval);
        set => _sensor.PlotInterval = value.ValueInMilliseconds;
    }
    
    public Color SelectedLineColor
    {
        get => _sensor.LineColor;
        set => _sensor.LineColor = value;
    }
    
    public Color SelectedMarkerColor
    {
        get => _sensor.MarkerColor;
        set => _sensor.MarkerColor = value;
    }

    public SensorPlotSettingsViewModel(Sensor sensor)
    {
        _sensor = sensor;
        // A sensor whose interval is not in the list gets the first entry (250 ms, four points per
        // second); a choice made on an earlier page for the same sensor is kept.
        if (PollingTimeList.All(pt => pt.ValueInMilliseconds != sensor.PlotInterval))
            sensor.PlotInterval = PollingTimeList[0].ValueInMilliseconds;
    }

    /// <summary>
    /// Instance built over a mock sensor device, for use where no real hardware is connected.
    /// </summary>
    public static SensorPlotSettingsViewModel SamplePlotSettingsViewModel { get; } = new(new Sensor(new HardwareLib.Mock.RandomSensorDevice()));
}

/// <summary>
/// Pairs a display label with a polling interval; SelectedPollingTime matches entries by the
/// millisecond value only, so the label plays no part in the lookup.
/// </summary>
public class PollingTime
{
    public string Key { get; }
    
    public int ValueInMilliseconds { get; }

    public PollingTime(string key, int valueInMilliseconds)
    {
        Key = key;
        ValueInMilliseconds = valueInMilliseconds;
    }
}
