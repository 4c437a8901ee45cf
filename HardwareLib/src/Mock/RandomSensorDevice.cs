using System;
using System.Threading;
using System.Threading.Tasks;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using ReactiveUI;

namespace HardwareLib.Mock;

/// <summary>
/// A stand-in sensor with no unit behind it: while started, RawValue takes a random value every
/// 150 ms, like a lab's polling. Calibration is accepted and not applied.
/// </summary>
public class RandomSensorDevice : ReactiveObject, ISensorDevice
{
    private const int UpdateIntervalMs = 150;

    public static RandomSensorDevice Instance { get; } = new();

    private readonly Timer _timer;
    private float _rawValue;

    public SensorType SensorType => SensorType.TempSensor;

    public float RawValue
    {
        get => _rawValue;
        private set
        {
            this.RaiseAndSetIfChanged(ref _rawValue, value);
            this.RaisePropertyChanged(nameof(CalibratedValue));
        }
    }

    public double CalibratedValue => RawValue;

    public RandomSensorDevice()
    {
        _timer = new Timer(_ => RawValue = Random.Shared.NextSingle() * 100);
    }

    public Task<bool> Calibrate(float userMultiplier, float userDelta)
    {
        return Task.FromResult(true);
    }

    public Task SetMode(object mode)
    {
        return Task.CompletedTask;
    }

    public object GetMode()
    {
        return null;
    }

    public void Start()
    {
        _timer.Change(0, UpdateIntervalMs);
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }
}
