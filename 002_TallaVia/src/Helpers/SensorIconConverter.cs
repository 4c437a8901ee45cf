using Avalonia.Data.Converters;
using HardwareLib.Enums;
using System;
using System.Globalization;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using HardwareLib.Constants;
using HardwareLib.Data;

namespace TallaVia.Helpers;

public class SensorIconConverter : IValueConverter
{
    /// <summary>
    /// These paths are relative and are resolved against the entry assembly by
    /// BitmapAssetValueConverter. The three acceleration axes share one icon. A type missing here
    /// throws KeyNotFoundException both in Convert and when a Sensor is constructed.
    /// </summary>
    public static readonly Dictionary<SensorType, string> SensorIcons = new()
    {
        [SensorType.TemperatureInAir] = "/Assets/Img/Sensors/Temp_1.png",
        [SensorType.AtmosphericPressure] = "/Assets/Img/Sensors/Pressure.png",
        [SensorType.MagneticInduction] = "/Assets/Img/Sensors/Tesla.png",
        [SensorType.Voltage] = "/Assets/Img/Sensors/Voltage.png",
        [SensorType.Current] = "/Assets/Img/Sensors/Amper.png",
        [SensorType.AccelerationComponentX] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.AccelerationComponentY] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.AccelerationComponentZ] = "/Assets/Img/Sensors/Accelerometr.png",
        [SensorType.ElectricalConductivity] = "/Assets/Img/Sensors/Electrical_conduct.png",
        [SensorType.Humidity] = "/Assets/Img/Sensors/Humidity.png",
        [SensorType.Illumination] = "/Assets/Img/Sensors/Illumination.png",
        [SensorType.TemperatureOfTheSoilOrLiquid] = "/Assets/Img/Sensors/Temp_2.png",
        [SensorType.SolutionColorParameters] = "/Assets/Img/Sensors/Colorimeter.png",
        [SensorType.Acidity] = "/Assets/Img/Sensors/pH.png"
    };
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not a SensorType are returned unchanged.
        if (value is not SensorType sensorType) return value;
        return Convert(sensorType);
    }

    public static Bitmap Convert(SensorType sensorType)
    {
        return BitmapAssetValueConverter.Convert(SensorIcons[sensorType]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This is one-way only, so converting back always gives null.
        return null;
    }
}
