/*
 * Holds per-sensor lookup tables keyed by SensorType: unit label, an accuracy number, Russian
 * display name, and which calibration points the sensor supports. All four are ReadOnlyDictionary
 * wrappers built once when the type initialises, so callers cannot add or remove entries through
 * them. Each table has an entry for every one of the fourteen declared SensorType members, so a
 * lookup with any declared member succeeds. An integer cast to SensorType outside that set throws
 * KeyNotFoundException.
 */
using System.Collections.ObjectModel;
using HardwareLib.Enums;

namespace HardwareLib.Constants
{
  public static class SensorConstants
    {
        /// <summary>
        /// Unit label to show after a value. The three accelerometer axes all share "g", and both
        /// temperature sensors share the same degree label.
        /// </summary>
        public static readonly ReadOnlyDictionary<SensorType, string> SensorsUnit = new (
            new Dictionary<SensorType, string>()
            {
                {SensorType.TempSensor, "°С"},
                {SensorType.AbsolutePressureSensor, "кПа"},
                {SensorType.TeslameterSensor, "мЛт"},
                {SensorType.VoltmeterSensor, "В"},
                {SensorType.AmpermetrSensor, "A"},
                {SensorType.AccelerometerXSensor, "g"},
                {SensorType.AccelerometerYSensor, "g"},
                {SensorType.AccelerometerZSensor, "g"},
                {SensorType.ElectricalConductivitySensor, "мкСм/см"},
                {SensorType.HumiditySensor, "%"},
                {SensorType.LightSensor, "лк"},
                {SensorType.TempOutsideSensor, "°С"},
                {SensorType.ColorimeterSensor, "D"},
                {SensorType.PhSensor, "pH"}
            }
        );
        
        /// <summary>
        /// The values range from 0 to 3 and are grouped by sensor kind. Voltmeter, ammeter and
        /// accelerometer channels get 3, pH and colorimeter get 2, the light sensor gets 0, and the
        /// rest get 1.
        /// </summary>
        public static readonly ReadOnlyDictionary<SensorType, int> SensorsAccuracy = new (
            new Dictionary<SensorType, int>()
            {
                {SensorType.TempSensor, 1},
                {SensorType.AbsolutePressureSensor, 1},
                {SensorType.TeslameterSensor, 1},
                {SensorType.VoltmeterSensor, 3},
                {SensorType.AmpermetrSensor, 3},
                {SensorType.AccelerometerXSensor, 3},
                {SensorType.AccelerometerYSensor, 3},
                {SensorType.AccelerometerZSensor, 3},
                {SensorType.ElectricalConductivitySensor, 1},
                {SensorType.HumiditySensor, 1},
                {SensorType.LightSensor, 0},
                {SensorType.TempOutsideSensor, 1},
                {SensorType.ColorimeterSensor, 2},
                {SensorType.PhSensor, 2},
            
            }
        );
        
        /// <summary>
        /// Russian display names. The three accelerometer names differ only in the final axis
        /// letter.
        /// </summary>
        public static readonly ReadOnlyDictionary<SensorType, string> SensorsName = new (
            new Dictionary<SensorType, string>()
            {
                {SensorType.TempSensor, "Датчик T эксп."},
                {SensorType.AbsolutePressureSensor, "Датчик P абс."},
                {SensorType.TeslameterSensor, "Тесламетр"},
                {SensorType.VoltmeterSensor, "Вольтметр"},
                {SensorType.AmpermetrSensor, "Амперметр"},
                {SensorType.AccelerometerXSensor, "Датчик ускорения. Ось Х"},
                {SensorType.AccelerometerYSensor, "Датчик ускорения. Ось Y"},
                {SensorType.AccelerometerZSensor, "Датчик ускорения. Ось Z"},
                {SensorType.ElectricalConductivitySensor, "Датчик электропроводимости"},
                {SensorType.HumiditySensor, "Датчик влажности"},
                {SensorType.LightSensor, "Датчик освещенности"},
                {SensorType.TempOutsideSensor, "Датчик Т окр."},
                {SensorType.ColorimeterSensor, "Колориметр"},
                {SensorType.PhSensor, "Датчик pH"},
               
            });
        /// <summary>
        /// Calibration points each sensor accepts, as [Flags] values that combine bitwise. Both is
        /// First | Second, which is 256 | 16 = 272. OnlyBoth is 273: it holds both of those bits
        /// plus bit 0, so a test like (steps &amp; First) != 0 is also true for it. Telling
        /// OnlyBoth apart from Both therefore needs an equality or bit-0 test. The accelerometers
        /// and the colorimeter map to None, which has no bits set.
        /// </summary>
        public static readonly ReadOnlyDictionary<SensorType, CalibrationSteps> SensorsCalibrationSteps = new 
        (
            new Dictionary<SensorType, CalibrationSteps>()
            {
                {SensorType.TempSensor, CalibrationSteps.Both},
                {SensorType.AbsolutePressureSensor, CalibrationSteps.First},
                {SensorType.TeslameterSensor, CalibrationSteps.Both},
                {SensorType.VoltmeterSensor, CalibrationSteps.Both},
                {SensorType.AmpermetrSensor, CalibrationSteps.Both},
                {SensorType.HumiditySensor, CalibrationSteps.First},
                {SensorType.LightSensor, CalibrationSteps.First},
                {SensorType.TempOutsideSensor, CalibrationSteps.First},
                {SensorType.PhSensor, CalibrationSteps.OnlyBoth},
                
                {SensorType.AccelerometerXSensor, CalibrationSteps.None},
                {SensorType.AccelerometerYSensor, CalibrationSteps.None},
                {SensorType.AccelerometerZSensor, CalibrationSteps.None},
                {SensorType.ElectricalConductivitySensor, CalibrationSteps.OnlyBoth},
                {SensorType.ColorimeterSensor, CalibrationSteps.None},
            });
    }
}
