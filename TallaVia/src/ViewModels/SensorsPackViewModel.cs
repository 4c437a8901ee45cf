/*
 * Backs the sensor-pack page with a collection of sensors, plus two list-box item types that pair
 * a display label with a TimeFormat or a ChartFormat. The page keeps the caller's collection
 * itself, so sensors added or removed elsewhere appear here; the parameterless constructor uses
 * the test sensors instead.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using ReactiveUI;
using TallaVia.Helpers;
using TallaVia.Models;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;

namespace TallaVia.ViewModels;

public class SensorsPackViewModel : ViewModelBase, IPage
{
    public ObservableCollection<Sensor> Sensors { get; }
    public string Name => "Связка датчиков";
    public string ImagePath => "/Assets/Img/Pack.png";

    public SensorsPackViewModel(ObservableCollection<Sensor> sensors)
    {
        Sensors = sensors;
    }

    public SensorsPackViewModel()
    {
        Sensors = Sensor.TestSensors;
    }
}

/// <summary>
/// ToString returns Label, so a list box that shows items as text displays the label.
/// </summary>
public class TimeFormatListBoxItem
{
    public string Label;
    public TimeFormat Format;

    public TimeFormatListBoxItem(string label, TimeFormat format)
    {
        Label = label;
        Format = format;
    }

    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
/// Same pattern as TimeFormatListBoxItem, for a chart format.
/// </summary>
public class ChartFormatListBoxItem
{
    public string Label;
    public ChartFormat Format;
    
    public ChartFormatListBoxItem(string label, ChartFormat format)
    {
        Label = label;
        Format = format;
    }
    
    public override string ToString()
    {
        return Label;
    }
}
