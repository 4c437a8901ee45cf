/*
 * Conductometer sensor with a disabled entry and three ranges up to 20000 microsiemens per
 * centimetre. An entry's position in Modes is the device mode number, and range changes spread to
 * other instances and the device as they do for the accelerometer.
 */
using System;
using System.Linq;
using DynamicData;
using HardwareLib.Interfaces;
using ReactiveUI;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Models.Sensors;

public class ConductometerSensor : Sensor
{
    private static readonly PlotRange[] Modes = 
    {
        PlotRange.Disabled,
        new(0,  200, "мкСм/см"),
        new(0, 2000, "мкСм/см"),
        new(0, 20000, "мкСм/см"),
    };

    /// <summary>
    /// The instances of connected labs share one selected range; the others leave this list.
    /// </summary>
    private static readonly System.Collections.Generic.List<ConductometerSensor> _instances = new(3);

    public ConductometerSensor(ISensorDevice sensorDevice) : base(sensorDevice)
    {
        SetRanges(Modes);

        // A null mode gives index 0, which is PlotRange.Disabled; mode 3 selects 0..20000.
        var idx = (int)((HardwareLib.Enums.ConductometerMode?)sensorDevice.GetMode()).GetValueOrDefault();
        _selectedRange = Modes[idx];

        // WhenAnyValue also emits the current value on subscribing, so construction sends the
        // device's own mode back to it and to the existing instances. Choosing Disabled sends mode
        // 0.
        this.WhenAnyValue(x => x.SelectedRange).Subscribe((async (selected) =>
        {
            var index = Modes.IndexOf(selected);
            var labs = HardwareLib.HardwareServiceProvider.GetService<ILabManager>()?.ConnectedLabs;
            _instances.RemoveAll(instance => labs?.Any(lab => lab.AvailableSensors.Contains(instance.SensorDevice)) == false);
            foreach (var instance in _instances.ToArray())
            {
                if (instance == this)
                    continue;

                instance.SelectedRange = Modes[index];
            }

            await sensorDevice.SetMode((HardwareLib.Enums.ConductometerMode)index);
        }));

        _instances.Add(this);
    }
}
