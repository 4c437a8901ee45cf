/*
 * Decodes the bio lab's five readings: temperature, pH, humidity, light and outside temperature.
 * SetupSensors copies the factory and user calibration out of the device settings and creates one
 * SensorDevice per reading. UpdateValues applies only factory calibration to live data, and each
 * SensorDevice then adds the user multiplier and delta. ParseArchive applies factory and user
 * calibration together to each 64-byte archive record. SetCalibrationData keeps the user fields in
 * step with calibrations sent through the base Calibrate.
 */
using System;
using System.Collections.Generic;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using HardwareLib.Devices.Sensors;

namespace HardwareLib.Devices.Labs;

internal class BioLab : ALabDevice
{
    public override LabType LabType => LabType.Bio;

    /// <summary>
    /// Temperature uses two factory line segments, and _temperaturePointT on the raw value chooses
    /// between them.
    /// </summary>
    private float _temperatureFactoryMultiplier1;
    private float _temperatureFactoryDelta1;
    private float _temperatureFactoryMultiplier2;
    private float _temperatureFactoryDelta2;
    private float _temperaturePointT;
    private float _temperatureUserMultiplier;
    private float _temperatureUserDelta;

    private float _pHFactoryMultiplier;
    private float _pHFactoryDelta;
    private float _pHUserMultiplier;
    private float _pHUserDelta;

    /// <summary>
    /// Humidity, light and outside temperature have only a delta, with an implied multiplier of 1.
    /// </summary>
    private float _humidityFactoryDelta;
    private float _humidityUserDelta;

    private float _lightFactoryDelta;
    private float _lightUserDelta;

    private float _tOutsideFactoryDelta;
    private float _tOutsideUserDelta;

    internal BioLab(CommandTranslator commandTranslator, DeviceInfo deviceInfo) : base(commandTranslator, deviceInfo)
    {
    }

    protected override void SetupSensors(FactorySettings rawFactoryValues, UserSettings rawUserValues)
    {
        // Sensors are added in this order: temperature, pH, humidity, light, outside temperature.
        // Each SensorDevice subscribes to ValuesUpdated in its constructor.
        Sensors = new List<ISensorDevice>(5);

        _temperatureFactoryMultiplier1 = rawFactoryValues.k1_Channel2;
        _temperatureFactoryDelta1 = rawFactoryValues.delta1_Channel2;
        _temperatureFactoryMultiplier2 = rawFactoryValues.k2_Channel2;
        _temperatureFactoryDelta2 = rawFactoryValues.delta2_Channel2;
        _temperaturePointT = rawFactoryValues.pointT_Channel2;
        _temperatureUserMultiplier = rawUserValues.k_TempSensor;
        _temperatureUserDelta = rawUserValues.delta_TempSensor;

        Sensors.Add(new SensorDevice(this, SensorType.TempSensor, _temperatureUserMultiplier, _temperatureUserDelta));

        _pHFactoryMultiplier = rawFactoryValues.k_Channel0;
        _pHFactoryDelta = rawFactoryValues.delta_Channel0;
        _pHUserMultiplier = rawUserValues.k_pHSensor;
        _pHUserDelta = rawUserValues.delta_pHSensor;
        Sensors.Add(new SensorDevice(this, SensorType.PhSensor, _pHUserMultiplier, _pHUserDelta));

        _humidityFactoryDelta = rawFactoryValues.delta_HumiditySensor;
        _humidityUserDelta = rawUserValues.delta_HumiditySensor;
        // No multiplier is passed, so the sensor's user multiplier stays 1.
        Sensors.Add(new SensorDevice(this, SensorType.HumiditySensor, userDelta: _humidityUserDelta));

        _lightFactoryDelta = rawFactoryValues.delta_LightSensor;
        _lightUserDelta = rawUserValues.delta_LightSensor;
        Sensors.Add(new SensorDevice(this, SensorType.LightSensor, userDelta: _lightUserDelta));

        _tOutsideFactoryDelta = rawFactoryValues.delta_ToutSensor;
        _tOutsideUserDelta = rawUserValues.delta_TempOutsideSensor;
        Sensors.Add(new SensorDevice(this, SensorType.TempOutsideSensor, userDelta: _tOutsideUserDelta));
    }

    protected override void SetCalibrationData(SensorType sensorType, float multiplier = 1, float delta = 0)
    {
        // Temperature and pH take both values. The other three take only the delta, so a
        // multiplier sent for them is not stored here. Unlisted types are ignored.
        switch (sensorType)
        {
            case SensorType.TempSensor:
                _temperatureUserMultiplier = multiplier;
                _temperatureUserDelta = delta;
                break;
            case SensorType.PhSensor:
                _pHUserMultiplier = multiplier;
                _pHUserDelta = delta;
                break;
            case SensorType.HumiditySensor:
                _humidityUserDelta = delta;
                break;
            case SensorType.LightSensor:
                _lightUserDelta = delta;
                break;
            case SensorType.TempOutsideSensor:
                _tOutsideUserDelta = delta;
                break;
            default:
                break;
        }
    }

    protected override UserCalibrationData GetUserSettings()
        {
            const int factoryStep = 1;
            return new UserCalibrationData
            {
                step_TempSensor = (byte)(_temperatureUserMultiplier == 1 ? factoryStep : factoryStep + 1),
                k_TempSensor = _temperatureUserMultiplier,
                delta_TempSensor = _temperatureUserDelta,

                delta_pHSensor_inPH = _pHUserDelta,
                k_pHSensor_inPH = _pHUserMultiplier,

                delta_HumiditySensor = _humidityUserDelta,
                delta_LightSensor = _lightUserDelta,
                delta_TempOutsideSensor = _tOutsideUserDelta,
            };
        }

    protected override void UpdateValues(byte[] rawValues)
    {
        // The raw float at byte 24 is read first to pick the segment. With pointT 20, a raw 15
        // uses k1 and delta1, while a raw 20 or more uses k2 and delta2.
        float temp = BitConverter.ToSingle(rawValues, 24);
        float tempK = temp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
        float tempD = temp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
        Values[SensorType.TempSensor] = GetConvertedSingle(rawValues, 24, tempK, tempD);
        // The pH factory multiplier is scaled by 1000 for live values.
        Values[SensorType.PhSensor] = GetConvertedSingle(rawValues, 16, _pHFactoryMultiplier * 1000, _pHFactoryDelta);
        // Unsigned 16-bit in hundredths: raw 4550 gives 45.5 plus the factory delta.
        Values[SensorType.HumiditySensor] = GetConvertedUShort(rawValues, 44, 0.01f, _humidityFactoryDelta);
        Values[SensorType.LightSensor] = GetConvertedSingle(rawValues, 40, 1, _lightFactoryDelta);
        // Signed 16-bit in hundredths, so raw -250 gives -2.5 plus the factory delta.
        Values[SensorType.TempOutsideSensor] = GetConvertedShort(rawValues, 12, 0.01f, _tOutsideFactoryDelta);
    }

    protected override IList<ArchiveData> ParseArchive(byte[] archive)
        {
            const int itemByteLength = 64;
            // Trailing bytes that do not fill a record are dropped: 200 bytes give 3 records. An
            // empty archive still yields five series, each of length 0.
            int itemsCount = archive.Length / itemByteLength;

            double[] temperature = new double[itemsCount];
            double[] ph = new double[itemsCount];
            double[] humidity = new double[itemsCount];
            double[] light = new double[itemsCount];
            double[] tempOutside = new double[itemsCount];

            for (int i = 0; i < itemsCount; i++)
            {
                // Record i starts at byte 64*i. Within it, temperature sits at offset 20, pH at
                // 12, humidity at 40, light at 36 and outside temperature at 8.
                float rawTemp = BitConverter.ToSingle(archive, 20 + itemByteLength * i);
                float tempK = rawTemp < _temperaturePointT ? _temperatureFactoryMultiplier1 : _temperatureFactoryMultiplier2;
                float tempD = rawTemp < _temperaturePointT ? _temperatureFactoryDelta1 : _temperatureFactoryDelta2;
                // Unlike live values, archive values include the user calibration here, because
                // nothing else applies it later.
                temperature[i] = GetConvertedSingle(archive, 20 + itemByteLength * i, tempK, tempD, _temperatureUserMultiplier, _temperatureUserDelta);
                ph[i] = GetConvertedSingle(archive, 12 + itemByteLength * i, _pHFactoryMultiplier, _pHFactoryDelta, _pHUserMultiplier, _pHUserDelta);
                humidity[i] = GetConvertedShort(archive, 40 + itemByteLength * i, 0.01f, _humidityFactoryDelta, 1f, _humidityUserDelta);
                light[i] = GetConvertedSingle(archive, 36 + itemByteLength * i, 1, _lightFactoryDelta, 1f, _lightUserDelta);
                tempOutside[i] = GetConvertedShort(archive, 8 + itemByteLength * i, 0.01f, _tOutsideFactoryDelta, 1f, _tOutsideUserDelta);
            }

            // One series per sensor, in the same order as Sensors.
            return new List<ArchiveData>()
            {
                new(SensorType.TempSensor, temperature),
                new(SensorType.PhSensor, ph),
                new(SensorType.HumiditySensor, humidity),
                new(SensorType.LightSensor, light),
                new(SensorType.TempOutsideSensor, tempOutside)
            };
        }
}
