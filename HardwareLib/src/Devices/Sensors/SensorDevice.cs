/*
 * Presents one sensor of a lab device: it pulls its raw value from the lab on every ValuesUpdated
 * and shows it with the user multiplier and delta applied. Calibration, mode and start/stop calls
 * go through to the lab.
 */
using System;
using System.Threading.Tasks;
using HardwareLib.Constants;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using ReactiveUI;

namespace HardwareLib.Devices.Sensors;

internal class SensorDevice : ReactiveObject, ISensorDevice
{
    private readonly ALabDevice _lab;
    private float _rawValue;

    public SensorType SensorType { get; }

    public float RawValue
    {
        get => _rawValue;
        set
        {
            this.RaiseAndSetIfChanged(ref _rawValue, value);
            // CalibratedValue is computed from RawValue, so it is notified as changed too.
            this.RaisePropertyChanged(nameof(CalibratedValue));
        }
    }

    public double CalibratedValue
    {
        get
        {
            // For example, raw 20.123 with multiplier 1 and delta 0.5 gives 20.623 before rounding
            // to the sensor type's accuracy.
            return Math.Round(RawValue * UserMultiplier + UserDelta, SensorConstants.SensorsAccuracy[SensorType]);
        }
    }

    public float UserMultiplier { get; internal set; }
    public float UserDelta { get; internal set; }

    internal SensorDevice(ALabDevice lab, SensorType sensorType, float userMultiplier = 1, float userDelta = 0)
    {
        UserMultiplier = userMultiplier;
        UserDelta = userDelta;
        _lab = lab;
        SensorType = sensorType;
        lab.ValuesUpdated += UpdateValue;
    }

    protected virtual void UpdateValue()
    {
        // Gets NaN after a failed read, or 0 if the lab never wrote this type.
        RawValue = _lab.GetSensorValue(SensorType);
    }

    public async Task<bool> Calibrate(float userMultiplier, float userDelta)
    {
        UserMultiplier = userMultiplier;
        UserDelta = userDelta;
        // Pauses polling for the whole lab, then waits 200 ms before writing the calibration.
        // Polling is left running afterwards even if it was stopped before.
        Stop();
        await Task.Delay(200);

        var res = await _lab.Calibrate(SensorType, userMultiplier, userDelta);
        Start();
        return res;
    }

    public async Task SetMode(object mode)
    {
        await _lab.SetMode(SensorType, mode);
    }

    public object? GetMode()
    {
        return _lab.GetMode(SensorType);
    }


    /// <summary>
    /// Starts or stops polling for the whole lab, which affects every sensor on it.
    /// </summary>
    public void Start()
    {
        _lab.Start();
    }

    public void Stop()
    {
        _lab.Stop();
    }
}
