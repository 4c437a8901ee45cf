/*
 * Maps each sensor type to the asset path of its icon and loads that icon as a Bitmap. The loading
 * goes through BitmapAssetValueConverter, which resolves these relative paths inside the entry
 * assembly. The path table is public and is also read by Sensor to fill its ImagePath. In
 * bindings, values that are not a SensorType pass through unchanged. ConvertBack is not supported
 * and returns null.
 */
using Avalonia.Data.Converters;
using HardwareLib.Enums;
using System;
using System.Globalization;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using HardwareLib.Constants;

namespace TallaVia.Helpers;

public class SensorIconConverter : IValueConverter
{
    /// <summary>
    /// The three accelerometer axes share one image. A type with no entry makes the dictionary
    /// indexer throw KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<SensorType, string> SensorIcons = new()
    {
        [SensorType.TempOutsideSensor] = "/Assets/Img/Sensors/Temp_1.png",
        [SensorType.AbsolutePressureSensor] = "/Assets/Img/Sensors/Pressure.png",
        [SensorType.TeslameterSensor] = "/Assets/Img/Sensors/Tesla.png",
        [SensorType.VoltmeterSensor] = "/Assets/Img/Sensors/Voltage.png",
        [SensorType.AmpermetrSensor] = "/Assets/Img/Sensors/Amper.png",
        [SensorType.AccelerometerXSensor] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.AccelerometerYSensor] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.AccelerometerZSensor] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.ElectricalConductivitySensor] = "/Assets/Img/Sensors/Electrical_conduct.png",
        [SensorType.HumiditySensor] = "/Assets/Img/Sensors/Humidity.png",
        [SensorType.LightSensor] = "/Assets/Img/Sensors/Illumination.png",
        [SensorType.TempSensor] = "/Assets/Img/Sensors/Temp_2.png",
        [SensorType.ColorimeterSensor] = "/Assets/Img/Sensors/Colorimeter.png",
        [SensorType.PhSensor] = "/Assets/Img/Sensors/pH.png"
    };
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SensorType sensorType) return value;
        return Convert(sensorType);
    }

    public static Bitmap Convert(SensorType sensorType)
    {
        // Creates a new Bitmap on every call. Nothing is cached.
        return BitmapAssetValueConverter.Convert(SensorIcons[sensorType]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
