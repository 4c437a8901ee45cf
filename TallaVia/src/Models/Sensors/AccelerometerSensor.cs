/*
 * Accelerometer sensor with four ranges, ±2 to ±16 g, where an entry's position in Modes is the
 * device mode number. A new instance starts at the device's reported mode. A change of
 * SelectedRange spreads to the static list of other instances and is then sent to this instance's
 * own device.
 */
using System;
using System.Linq;
using DynamicData;
using HardwareLib.Interfaces;
using ReactiveUI;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Models.Sensors;

public class AccelerometerSensor : Sensor
{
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

        // A null mode gives 0, the ±2 g range; otherwise the mode number indexes Modes directly.
        var idx = (int)((HardwareLib.Enums.AccelerometerMode?)sensorDevice.GetMode()).GetValueOrDefault();
        _selectedRange = Modes[idx]; 
        
        this.WhenAnyValue(x => x.SelectedRange).Subscribe((async selected =>
        { 
            var index = Modes.IndexOf(selected);
            var labs = HardwareLib.HardwareServiceProvider.GetService<ILabManager>()?.ConnectedLabs;
            // Instances of labs no longer connected leave the list. The others take the range
            // through the property, so their views are told and their devices get SetMode.
            _instances.RemoveAll(instance => labs?.Any(lab => lab.AvailableSensors.Contains(instance.SensorDevice)) == false);
            // With no lab manager, labs is null, so the comparison is false and nothing is
            // removed. The loop walks a copy because each assignment runs that instance's
            // subscription, which calls RemoveAll on this list.
            foreach (var instance in _instances.ToArray())
            {
                if (instance == this)
                    continue;

                instance.SelectedRange = Modes[index];
            }
            
            await sensorDevice.SetMode((HardwareLib.Enums.AccelerometerMode)index);
        }));
        
        _instances.Add(this);
    }
}
