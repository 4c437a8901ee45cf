using System;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Models.Sensors;

public static class SensorFactory
{
    /// <summary>
    /// Builds a sensor with the ranges its type supports. An unlisted type throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Sensor GetSensor(SensorType sensorType, ISensorDevice sensorDevice) => sensorType 
        switch
        {
            SensorType.Temperature => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-40, 165, "°С", 1),
                new PlotRange(-40, 329, "°F", 1, c => c * 9 / 5 + 32)
            ),
            SensorType.Pressure =>  new Sensor(sensorDevice).SetRanges( 
                new PlotRange(0, 500, "кПа")
                ),
            SensorType.MagneticField => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-100, 100, "мЛт"),
                new PlotRange(-1, 1, "Тл", 0.001)
            ),
            SensorType.Voltmeter => new Sensor(sensorDevice).SetRanges(
                 new PlotRange(-15, 15, "В")
                ),
            SensorType.Amperemeter => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-1, 1, "A"),
                new PlotRange(-10, 10, "A")
            ),
            SensorType.Accelerometer2 => new AccelerometerSensor(sensorDevice),
            SensorType.Accelerometer4 => new AccelerometerSensor(sensorDevice),
            SensorType.Accelerometer8 => new AccelerometerSensor(sensorDevice),
            SensorType.Conductometer => new ConductometerSensor(sensorDevice),
            SensorType.Humidity => new Sensor(sensorDevice).SetRanges(
                  new PlotRange(0, 100, unit: "%")
                ),
            SensorType.Illuminance => new Sensor(sensorDevice).SetRanges(
                new PlotRange(0, 180000, unit: "лк")
            ),
            SensorType.ExtTemperature => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-40, 60, "°С", 1),
                new PlotRange(-40, 140, "°F", 1, c => c * 9 / 5 + 32)
            ),
            SensorType.PowerSupply => new Sensor(sensorDevice).SetRanges(  
                  new PlotRange(0, 2, unit: "D")
               ),
            SensorType.pHMeter => new Sensor(sensorDevice).SetRanges(
                 new PlotRange(0, 14, unit: "pH")
                ),
            _ => throw new ArgumentOutOfRangeException(nameof(sensorType), sensorType, null),
        };
}
