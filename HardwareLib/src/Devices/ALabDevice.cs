/*
 * Wraps one connected lab device and keeps its sensor readings current by polling through a
 * CommandTranslator. Init reads factory and user settings, lets the subclass build its sensors,
 * loads the archive settings, does one first read and then starts a five-second archive-status
 * poll. After Start, a timer calls Update, which hands the raw bytes to the subclass's
 * UpdateValues and then raises ValuesUpdated. Each sensor reads its own entry from Values when
 * that event fires. Archive reads go through the subclass's ParseArchive and are rounded per
 * sensor type.
 */
using System;
using System.Collections.Generic;
using ReactiveUI.Primitives.Signals;
using System.Threading;
using System.Threading.Tasks;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;
using ReactiveUI;

namespace HardwareLib.Devices;

public abstract class ALabDevice : ReactiveObject, ILabDevice
{
    /// <summary>
    /// Period of the archive-status poll that Init starts.
    /// </summary>
    private const int UpdateArchiveStatusIntervalMs = 5000;

    private bool _isDisconnected;

    /// <summary>
    /// Exposes the list that SetupSensors builds, so it stays null until Init has run.
    /// </summary>
    ICollection<ISensorDevice> ILabDevice.AvailableSensors => Sensors;

    public bool IsDisconnected
    {
        get => _isDisconnected;
        set => this.RaiseAndSetIfChanged(ref _isDisconnected, value);
    }

    public abstract LabType LabType { get; }

    public event Action? ValuesUpdated;
    public event Action? OnDisconnected;

    public ArchiveSettings? ArchiveSettings
    {
        get => _archiveSettings;
        set => this.RaiseAndSetIfChanged(ref _archiveSettings, value);
    }

    public string Name => DeviceInfo.Name;
    public DeviceInfo DeviceInfo { get; }
    protected IList<ISensorDevice> Sensors { get; set; } = null!;
    /// <summary>
    /// Written by the subclass's UpdateValues and read by sensors through GetSensorValue, keyed by
    /// sensor type.
    /// </summary>
    protected readonly Dictionary<SensorType, float> Values = new();

    protected CommandTranslator _commandTranslator;
    private Timer _updateValueTimer;
    private bool _isStoped = true;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so only one Update runs at a time.
    /// </summary>
    private int _isUpdating;
    private IDisposable _updateArchiveStatusTimer;
    private ArchiveSettings? _archiveSettings;

    protected ALabDevice(CommandTranslator commandTranslator, DeviceInfo deviceInfo)
    {
        _commandTranslator = commandTranslator;
        DeviceInfo = deviceInfo;

        // Ticks start 100 ms after construction and repeat every 150 ms on a thread-pool thread.
        // _isStoped starts true, so nothing is read until Start is called. A tick that comes while
        // the previous read still runs is skipped.
        _updateValueTimer = new Timer(_ =>
        {
            // ContinueWith runs whether Update succeeded or threw, so a failed read does not block
            // later ticks.
            if (!_isStoped && Interlocked.Exchange(ref _isUpdating, 1) == 0)
                Update().ContinueWith(_ => _isUpdating = 0);
        }, null, 100, 150);
    }

    private async Task UpdateArchiveInfo()
    {
        // If the device returns null, defaults are stored instead, so later code can dereference
        // _archiveSettings.
        ArchiveSettings = await _commandTranslator.GetArchiveInfo() ?? new ArchiveSettings();
    }

    private async Task UpdateArchiveStatus()
    {
        ArchiveSettings? archiveSettings = await _commandTranslator.GetArchiveInfo();
        // Only the status is copied into the existing object, and the other archive settings stay
        // as Init loaded them.
        if (archiveSettings != null)
            _archiveSettings!.ArchiveStatus = archiveSettings.ArchiveStatus;
    }

    protected abstract void SetCalibrationData(SensorType sensorType, float multiplier = 1, float delta = 0);

    private async Task Update()
    {
        byte[]? data = await _commandTranslator.GetSensorsValues();
        if (data == null)
        {
            // Only keys already present become NaN, so before the first good read the dictionary
            // stays empty and readers get 0.
            foreach (SensorType sensorType in Values.Keys)
            {
                Values[sensorType] = float.NaN;
            }

            ValuesUpdated?.Invoke();
        }
        else
        {
            UpdateValues(data);
            ValuesUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Both settings must be read before SetupSensors, and archive info must be loaded before the
    /// status poll writes into it.
    /// </summary>
    internal async Task<ALabDevice> Init()
    {
        var factoryValues = await _commandTranslator.GetFactorySettings();
        UserSettings? userSettings = await _commandTranslator.GetUserSettings(LabType);

        if (userSettings == null || factoryValues == null)
            throw new ReadSettingsException("Произошла ошибка чтения данных с устройства");

        SetupSensors(factoryValues, userSettings);

        await UpdateArchiveInfo();

        await Update();
        // Fires 100 ms after Init, then every 5 s on the main-thread scheduler, and Start and Stop
        // do not affect it.
        _updateArchiveStatusTimer = Signal
            .Timer(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(UpdateArchiveStatusIntervalMs), RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await UpdateArchiveStatus());


        return this;
    }

    internal float GetSensorValue(SensorType sensorType)
    {
        // Returns 0 for a sensor type that UpdateValues never wrote.
        return Values.GetValueOrDefault(sensorType);
    }

    protected abstract void SetupSensors(FactorySettings rawFactoryValues, UserSettings rawUserValues);

    /// <summary>
    /// Only gates the value-polling timer. The flag is shared by every sensor of this device.
    /// </summary>
    public void Start()
    {
        _isStoped = false;
    }

    public void Stop()
    {
        _isStoped = true;
    }

    public virtual Task SetMode(SensorType sensorType, object mode)
    {
        return Task.CompletedTask;
    }

    public virtual object? GetMode(SensorType sensorType)
    {
        return null;
    }

    internal virtual async Task<bool> Calibrate(SensorType sensorType, float multiplier = 1, float delta = 0)
    {
        // The local calibration changes first and is kept whatever SetUserSetting returns.
        SetCalibrationData(sensorType, multiplier, delta);
        return await _commandTranslator.SetUserSetting(LabType, sensorType, multiplier, delta);
    }

    protected abstract UserCalibrationData GetUserSettings();

    protected async Task SendMode(AccelerometerMode accelerometerMode = AccelerometerMode.M2G, ConductometerMode conductometerMode = ConductometerMode.K0)
    {
        await _commandTranslator.SetSensorModes((byte)accelerometerMode, (byte)conductometerMode);
    }

    public async Task StartRecording()
    {
        // Needs Init to have run, since _archiveSettings is only set there.
        _archiveSettings!.StartRecordDate = DateTime.Now;
        _archiveSettings.ArchiveStatus = ArchiveStatus.Processing;
        await _commandTranslator.StartRecording(_archiveSettings);
    }

    protected abstract void UpdateValues(byte[] values);

    /// <summary>
    /// Считать архив с устройства
    /// </summary>
    public async Task<IList<ArchiveData>?> ReadArchiveData(CancellationToken? token = null)
    {
        // The record count comes from the archive settings. If the translator returns null, no
        // parsing is done.
        byte[]? archive = await _commandTranslator.GetArchive(_archiveSettings!.RecordsCount, token);
        if (archive == null)
            return null;

        IList<ArchiveData> archiveValues = ParseArchive(archive);
        foreach (ArchiveData sensor in archiveValues)
        {
            for (int i = 0; i < sensor.Values.Length; i++)
            {
                // Rounds each value to the number of decimal places listed for its sensor type.
                sensor.Values[i] = Math.Round(sensor.Values[i], Constants.SensorConstants.SensorsAccuracy[sensor.SensorType]);
            }
        }

        return archiveValues;
    }

    protected abstract IList<ArchiveData> ParseArchive(byte[] archive);

    protected static float GetConvertedSingle(byte[] archive, int index, float factoryK = 1, float factoryD = 0, float userK = 1, float userD = 0)
    {
        float rawValue = BitConverter.ToSingle(archive, index);
        // Factory correction first, then user correction: raw 10 with factoryK 2, factoryD 1,
        // userK 1.5 and userD 0.5 gives (10*2+1)*1.5+0.5 = 32.
        return (rawValue * factoryK + factoryD) * userK + userD;
    }

    /// <summary>
    /// The raw value is a signed 16-bit integer and the result keeps its fraction: 1234 with k 0.01
    /// gives 12.34.
    /// </summary>
    protected static float GetConvertedShort(byte[] archive, int index, float factoryK = 1, float factoryD = 0, float userK = 1, float userD = 0, int round = 2)
    {
        float rawValue = BitConverter.ToInt16(archive, index);
        return (rawValue * factoryK + factoryD) * userK + userD;
    }

    protected static float GetConvertedUShort(byte[] archive, int index, float factoryK = 1, float factoryD = 0, float userK = 1, float userD = 0)
    {
        float rawValue = BitConverter.ToUInt16(archive, index);
        // Reads an unsigned 16-bit value, so it ranges from 0 to 65535 before scaling.
        return (rawValue * factoryK + factoryD) * userK + userD;
    }

    public void Dispose()
    {
        // Stops both the value poll and the archive-status poll.
        _updateValueTimer.Dispose();
        _updateArchiveStatusTimer.Dispose();
    }
}
