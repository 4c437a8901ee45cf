/*
 * Turns a sensor type into a Sensor that is set up with the plot ranges it can show. Most types
 * get a plain Sensor whose ranges are passed to SetRanges, and the result of that call is
 * returned. The three accelerometer axes and the conductivity sensor get subclasses instead; these
 * set their own ranges and send each range change to the device mode.
 */
using System;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using TallaVia.Models.Sensors.Base;

namespace TallaVia.Models.Sensors;

/// <summary>
/// Keeps no state, and every call creates a new sensor. So each accelerometer axis becomes its own
/// AccelerometerSensor instance. Each one joins that class's shared list, and the axes then take on
/// one another's selected range.
/// </summary>
public static class SensorFactory
{
    /// <summary>
    /// Builds a sensor with the ranges its type supports. An unlisted type throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Sensor GetSensor(SensorType sensorType, ISensorDevice sensorDevice) => sensorType 
        switch
        {
            // The lambda in the °F range turns a Celsius value into Fahrenheit. For example, 100
            // gives 100 * 9 / 5 + 32 = 212, and the Celsius maximum of 165 gives 329, which
            // matches the °F maximum.
            SensorType.TempSensor => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-40, 165, "°С", 1),
                new PlotRange(-40, 329, "°F", 1, c => c * 9 / 5 + 32)
            ),
            SensorType.AbsolutePressureSensor =>  new Sensor(sensorDevice).SetRanges( 
                new PlotRange(0, 500, "кПа")
                ),
            SensorType.TeslameterSensor => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-100, 100, "мЛт"),
                new PlotRange(-1, 1, "Тл", 0.001)
            ),
            SensorType.VoltmeterSensor => new Sensor(sensorDevice).SetRanges(
                 new PlotRange(-15, 15, "В")
                ),
            SensorType.AmpermetrSensor => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-1, 1, "A"),
                new PlotRange(-10, 10, "A")
            ),
            SensorType.AccelerometerXSensor => new AccelerometerSensor(sensorDevice),
            SensorType.AccelerometerYSensor => new AccelerometerSensor(sensorDevice),
            SensorType.AccelerometerZSensor => new AccelerometerSensor(sensorDevice),
            SensorType.ElectricalConductivitySensor => new ConductometerSensor(sensorDevice),
            SensorType.HumiditySensor => new Sensor(sensorDevice).SetRanges(
                  new PlotRange(0, 100, unit: "%")
                ),
            SensorType.LightSensor => new Sensor(sensorDevice).SetRanges(
                new PlotRange(0, 180000, unit: "лк")
            ),
            SensorType.TempOutsideSensor => new Sensor(sensorDevice).SetRanges(
                new PlotRange(-40, 60, "°С", 1),
                new PlotRange(-40, 140, "°F", 1, c => c * 9 / 5 + 32)
            ),
            SensorType.ColorimeterSensor => new Sensor(sensorDevice).SetRanges(  
                  new PlotRange(0, 2, unit: "D")
               ),
            SensorType.PhSensor => new Sensor(sensorDevice).SetRanges(
                 new PlotRange(0, 14, unit: "pH")
                ),
            _ => throw new ArgumentOutOfRangeException(nameof(sensorType), sensorType, null),
        };
}
