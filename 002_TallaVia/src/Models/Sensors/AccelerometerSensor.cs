using System;
using DynamicData;
using HardwareLib.Interfaces;
using ReactiveUI;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Models.Sensors;

public class AccelerometerSensor : Sensor
{
    /// <summary>
    /// The array index equals the AccelerometerMode value; the code casts between them both ways.
    /// </summary>
    private static readonly PlotRange[] Modes = 
    {
        new(-2, 2, "g"),
        new(-4, 4, "g"),
        new(-8, 8, "g"),
        new(-16, 16, "g"),
    };
    
    private static readonly System.Collections.Generic.List<AccelerometerSensor> _instances = new(3);
    
    public AccelerometerSensor(ISensorDevice sensorDevice) : base(sensorDevice)
    {
        SetRanges(Modes);

        // A null mode falls back to index 0, the ±2 g range.
        var idx = (int)((HardwareLib.Enums.AccelerometerMode?)sensorDevice.GetMode()).GetValueOrDefault();
        _selectedRange = Modes[idx]; 
        
        this.WhenAnyValue(x => x.SelectedRange).Subscribe((async selected =>
        { 
            var index = Modes.IndexOf(selected);
            
            foreach (var plot in _instances)
            {
                if (plot == this)
                    continue;

                // Other instances get the field written directly, so their subscriptions do not
                // fire and their devices receive no SetMode.
                plot._selectedRange = Modes[index];
            }
            
            await sensorDevice.SetMode((HardwareLib.Enums.AccelerometerMode)index);
        }));
        
        _instances.Add(this);
    }
}
