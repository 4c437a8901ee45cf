/*
 * Wraps a hardware sensor device for the UI. It adds a display name, an icon path, plot styling
 * and a set of selectable measurement ranges. Readings flow from the device's CalibratedValue
 * through the selected range's converter into LastValue. Every change of the device's RawValue
 * raises ValueChanged and the property-change notifications that bindings need. PlotRange
 * describes one range as its limits, its unit and a conversion function. PlotRange.Disabled marks
 * a sensor as switched off.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using DynamicData;
using TallaVia.Helpers;
using Avalonia.Media;
using HardwareLib.Constants;
using HardwareLib.Enums;
using HardwareLib.Mock;
using ReactiveUI;
using HardwareLib.Interfaces;

namespace TallaVia.Models.Sensors.Base;

public class Sensor : ReactiveObject, IPage
{
    public readonly ISensorDevice SensorDevice;

    public SensorType SensorType => SensorDevice.SensorType;

    public event Action<double> ValueChanged;
    public CalibrationSteps CalibrationSteps;

    public string Name { get; }
    public string ImagePath { get; }
    

    protected PlotRange _selectedRange;

    public PlotRange SelectedRange
    {
        get => _selectedRange;
        set 
        { 
            this.RaiseAndSetIfChanged(ref _selectedRange, value);
            // Disabled and Unit are derived from SelectedRange, so their bindings must be told
            // separately whenever the range changes.
            this.RaisePropertyChanged(nameof(Disabled));
            this.RaisePropertyChanged(nameof(Unit));
        }
    }

    public bool Disabled
    {
        get => SelectedRange.Equals(PlotRange.Disabled);
    }

    public double LastValue
    {
        get
        {
            // With a default PlotRange the converter is null, so the calibrated value passes
            // through unchanged.
            return _selectedRange.Convert(SensorDevice.CalibratedValue);
        }
    }
    public bool InPack { get; set; }
    
    
    private bool _isOn = true;
    public bool IsOn
    {
        get => _isOn;
        set { this.RaiseAndSetIfChanged(ref _isOn, value); }
    }

    public string Unit => SelectedRange.Unit;
    public string DefaultUnit { get; set; } = "у.е.";

    public ObservableCollection<PlotRange> Ranges { get; } = new();

    public int PlotInterval;

    public int MarkerSize = 2;
    public Color MarkerColor = Colors.Red;
    public int LineSize = 2;
    public Color LineColor = Colors.Red;


    public Sensor(ISensorDevice sensorDevice)
    {
        SensorDevice = sensorDevice;
        // Name, calibration steps and icon all come from per-type lookup tables, so the device's
        // type must appear in each of them.
        CalibrationSteps = SensorConstants.SensorsCalibrationSteps[SensorType];
        Name = SensorConstants.SensorsName[SensorType];
        ImagePath = SensorIconConverter.SensorIcons[SensorType];
        PlotInterval = 250;

        // WhenAnyValue observes the device's RawValue. Each change pushes the converted LastValue
        // to ValueChanged subscribers and refreshes the LastValue and RawValue bindings.
        this.WhenAnyValue(x => x.SensorDevice.RawValue).Subscribe(_ =>
        {
            ValueChanged?.Invoke(LastValue);
            this.RaisePropertyChanged(nameof(LastValue));
            this.RaisePropertyChanged(nameof(RawValue));
        });
    }


    public void Start()
    {
        SensorDevice.Start();
    }

    public void Stop()
    {
        SensorDevice.Stop();
    }

    public double RawValue => SensorDevice.RawValue;

    public delegate double ConverterFunc(double i);



    /// <summary>
    /// Replaces the available ranges and selects the one at startIndex, which must be a valid
    /// index. That range's unit becomes DefaultUnit. The selection is written to the field
    /// directly, so no change notification is raised.
    /// </summary>
    public Sensor SetRanges(IList<PlotRange> ranges, int startIndex = 0)
    {
        DefaultUnit = ranges[startIndex].Unit;
        Ranges.Clear();
        Ranges.AddRange(ranges);
        _selectedRange = Ranges[startIndex];
        return this;
    }

    public Sensor SetRanges(params PlotRange[] ranges) => SetRanges(ranges, 0);

    /// <summary>
    /// Thirteen sample sensors, each built over RandomSensorDevice.Instance.
    /// </summary>
    public static ObservableCollection<Sensor> TestSensors =  new (){
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance),
        new Sensor(RandomSensorDevice.Instance)
    };
}

public struct PlotRange
{
    public double Min;
    public double Max;

    public string Unit;
    /// <summary>
    /// May be null for a default-constructed range. Convert then returns its input.
    /// </summary>
    Sensor.ConverterFunc Converter;


    public PlotRange(double min, double max, string unit, double unitMultiplier = 1, Sensor.ConverterFunc converter = null)
    {
        Min = min;
        Max = max;
        Unit = unit;
        // With no converter given, values are scaled by unitMultiplier. A multiplier of 1000 turns
        // 0.5 into 500.
        converter ??= (d => d * unitMultiplier);
        Converter = converter;
    }

    /// <summary>
    /// Struct equality compares every field, including this delegate instance. So only copies of
    /// Disabled itself are equal to it, and Sensor.Disabled depends on that.
    /// </summary>
    public static readonly PlotRange Disabled =
        new() { Min = 0, Max = 0, Converter = _ => 0, Unit = "отключен" };

    public double Convert(double val) => Converter?.Invoke(val) ?? val;

    public static string ToString(PlotRange? nullableRange)
    {
        if (nullableRange is {} range)
            return range.ToString();
        return "отключен";
    }

    public override string ToString()
    {
        if (this.Equals(Disabled))
            return Disabled.Unit;
        // Min 0 and Max 100 in °C render as "0...+100 °C". A negative Max still gets the plus
        // sign, as in "-40...+-10".
        return $"{Min}...+{Max} {Unit}";
    }
}
