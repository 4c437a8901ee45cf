/*
 * Drives the sensor-connection page: it asks the lab manager for Bluetooth and USB devices,
 * connects to a chosen device, turns each of its sensor devices into a Sensor model, and can
 * disconnect it again. Sensors of a connected device are kept in three places that must stay in
 * step: ConnectedSensors keyed by device id, the bound AvailableSensors list, and the owner's
 * collection reached through the add and remove callbacks. Two flags stop a second refresh or
 * connect while an earlier one is still awaiting. Disconnects raised by the lab manager arrive as
 * an event and take the same removal path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Unit = ReactiveUI.Primitives.RxVoid;
using ReactiveUI.Primitives.Concurrency;
using System.Threading.Tasks;
using Avalonia.Controls;
using DynamicData;
using HardwareLib.Devices;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;
using HardwareLib;
using MessageBox.Avalonia.Enums;
using ReactiveUI;
using TallaVia.Helpers;
using TallaVia.Models;
using TallaVia.Models.Sensors;
using TallaVia.Models.Sensors.Base;
using TallaVia.ViewModels.Base;

namespace TallaVia.ViewModels;

public class SensorsConnectionViewModel : ViewModelBase, IPage
{
    /// <summary>
    /// Owner's callbacks, called with the sensors of a device as they join or leave, and with
    /// single sensors from ToggleIncludeSensor.
    /// </summary>
    private readonly Action<IEnumerable<Sensor>> _addSensors;
    private readonly Action<IEnumerable<Sensor>> _removeSensors;
    private readonly ILabManager _deviceManager;

    /// <summary>
    /// Plain flags rather than locks: they turn away a second call while an earlier one is paused
    /// at an await.
    /// </summary>
    private bool _labConnecting = false,
        _refreshInProcess = false;
    
    public string Name => "Датчики";

    public string ImagePath => "/Assets/Img/Compass.png";

    private DeviceInfo[] _usbDevices = Array.Empty<DeviceInfo>();
    public DeviceInfo[] UsbDevices
    {
        get => _usbDevices;
        set => this.RaiseAndSetIfChanged(ref _usbDevices, value);
    }
    
    private DeviceInfo[] _bluetoothDevices = Array.Empty<DeviceInfo>();
    public DeviceInfo[] BluetoothDevices
    {
        get => _bluetoothDevices;
        set => this.RaiseAndSetIfChanged(ref _bluetoothDevices, value);
    }
    
    private bool _isBluetoothTab = true;
    public bool IsBluetoothTab
    {
        get => _isBluetoothTab;
        set => this.RaiseAndSetIfChanged(ref _isBluetoothTab, value);
    }

    /// <summary>
    /// Sensors created for each connected device, keyed by DeviceInfo.Id; ConnectToDevice uses it
    /// to skip repeat connects and DisconnectDevice to skip unknown devices.
    /// </summary>
    public Dictionary<string, Sensor[]> ConnectedSensors = new();

    public ReactiveCommand<DeviceInfo, Unit> DisconnectDeviceCommand { get; }
    
    public ObservableCollection<Sensor> AvailableSensors { get; } = new();

    public ConnectionType ConnectionType => _isBluetoothTab ? ConnectionType.Bluetooth : ConnectionType.Usb;
    

    /// <summary>
    /// Design-time setup with no-op callbacks; after the chained constructor runs, both lists are
    /// set to ten references to one DeviceInfo named "test", written to the fields so no change
    /// notification is raised.
    /// </summary>
    public SensorsConnectionViewModel() : this(
        _ => {}, _ => {})
    {
        _bluetoothDevices = Enumerable.Repeat(new DeviceInfo { Name = "test" }, 10).ToArray();
        _usbDevices = _bluetoothDevices;
    }
    
    
    public SensorsConnectionViewModel(Action<IEnumerable<Sensor>> addSensors, Action<IEnumerable<Sensor>> removeSensors)
    {
        _addSensors = addSensors;
        _removeSensors = removeSensors;
        // The command runs until the device is disconnected, and a failure is shown in a message.
        DisconnectDeviceCommand = ReactiveCommand.CreateFromTask<DeviceInfo>(di => DisconnectDevice(di));
        DisconnectDeviceCommand.ThrownExceptions.Subscribe(e => MessageBoxProvider.SimpleMessage(e.Message, "Внимание!", Icon.None));
        
        // Without a registered ILabManager the constructor stops here, leaving _deviceManager null
        // and skipping the first refresh; the disconnect command already exists.
        if (HardwareServiceProvider.GetService<ILabManager>() is not {} labManager) return;
        labManager.OnDeviceDisconnected += (device, exception) =>
        {
            // The work is posted to the main-thread scheduler because it changes collections the
            // view is bound to.
            RxSchedulers.MainThreadScheduler.Schedule(() =>
            {
                if (exception is not null)
                    MessageBoxProvider.SimpleMessage($"Устройство {device.Name} было отключено", "Внимание", Icon.None);    
                // USB devices are disconnected with dispose set to false, every other connection
                // type with true.
                DisconnectDevice(device.DeviceInfo, device.DeviceInfo.ConnectionType is not ConnectionType.Usb);
            });
        };

        _deviceManager = labManager;
        // Not awaited; RefreshDevices catches its own exceptions and resets its flag in finally.
        RefreshDevices();
    }

    /// <summary>
    /// Queries Bluetooth first, then USB; on any exception the remaining list keeps its old value,
    /// so a USB failure can leave only the Bluetooth list updated.
    /// </summary>
    public async Task RefreshDevices()
    {
        if (_refreshInProcess) return;
        
        try
        {
            _refreshInProcess = true;
            BluetoothDevices = await _deviceManager.GetDevicesAsync(ConnectionType.Bluetooth);
            UsbDevices = await _deviceManager.GetDevicesAsync(ConnectionType.Usb);
        }
        catch (Exception)
        {
            // ignored
        }
        finally
        { _refreshInProcess = false; }
    }

    public async Task ConnectToDevice(DeviceInfo deviceInfo)
    {
        // A device whose sensors are already shown is not connected a second time.
        if (_labConnecting || ConnectedSensors.ContainsKey(deviceInfo.Id)) return;

        _labConnecting = true;
        try
        {
            var lab = await _deviceManager.ConnectToLab(deviceInfo);
            // Each sensor device becomes a Sensor model chosen by SensorFactory from its
            // SensorType.
            var sensors = lab.AvailableSensors
                .Select(sensorDevice => SensorFactory.GetSensor(sensorDevice.SensorType, sensorDevice))
                .ToArray();

            // A lab that reports no sensors counts as a failure, so the catch below disconnects
            // it.
            if (sensors.Length == 0) throw new UnknownDeviceException("Устройство не распознано");
            
            // The dictionary is filled first, then the bound list, then the owner is told;
            // DisconnectDevice undoes these steps in the same order.
            ConnectedSensors.Add(deviceInfo.Id, sensors);
            AvailableSensors.AddRange(sensors);
            _addSensors(sensors);
        }
        catch (Exception e)
        {
            // Library exceptions keep their own message; anything else is wrapped, so the user
            // sees the generic connection message.
            if (e is not HardwareLibException)
                e = new ConnectionRefusedException("Невозможно подключиться к устройству", e);
            
            // The half-open lab is disconnected and disposed, and the device lists are reloaded
            // after the message.
            await _deviceManager.DisconnectLab(deviceInfo, true);
            MessageBoxProvider.SimpleMessage(e.Message, "Внимание!", Icon.None);
            await RefreshDevices();
        }
        finally
        {
            // Reset whatever the catch throws, so later connects are not ignored.
            _labConnecting = false;
        }
    }

    /// <summary>
    /// A device not in ConnectedSensors returns at once, so DisconnectLab is never called for it.
    /// </summary>
    public async Task DisconnectDevice(DeviceInfo deviceInfo, bool dispose = true)
    {
        if (!ConnectedSensors.ContainsKey(deviceInfo.Id)) return;
        
        _removeSensors(ConnectedSensors[deviceInfo.Id]);
        AvailableSensors.RemoveMany(ConnectedSensors[deviceInfo.Id]);
        ConnectedSensors.Remove(deviceInfo.Id);
        
        await _deviceManager.DisconnectLab(deviceInfo, dispose);
    }

    public void ToggleIncludeSensor(Sensor sensor)
    {
        // The callback is chosen from IsOn before it flips, so a sensor that was on is removed and
        // one that was off is added.
        if (sensor.IsOn) _removeSensors(Enumerable.Repeat(sensor, 1));
        else _addSensors(Enumerable.Repeat(sensor, 1));
        sensor.IsOn = !sensor.IsOn;
    }
}
