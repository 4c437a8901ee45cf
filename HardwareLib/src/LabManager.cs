/*
 * Finds lab devices over Bluetooth or USB, connects to one, and keeps the connected labs keyed by
 * device Id. ConnectToLab opens the adapter connection, builds a CommandTranslator, asks for the
 * lab type and lets LabFactory build the lab. It then wires the translator's disconnect event to
 * drop and dispose that lab. DisconnectLab closes the adapter connection and, if the lab is
 * tracked, removes it, raises OnDeviceDisconnected and disposes it.
 */
using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;

namespace HardwareLib;

public class LabManager : ILabManager {
    public event Action? OnDeviceFound;
    public event Action<ILabDevice>? OnDeviceConnected;
    public event Action<ILabDevice, Exception?>? OnDeviceDisconnected;
    public ICollection<ILabDevice> ConnectedLabs => _connectedLabs.Values;


    /// <summary>
    /// Keyed by DeviceInfo.Id; connecting the same Id again replaces the entry.
    /// </summary>
    private Dictionary<string, ILabDevice> _connectedLabs { get; } = new();
    private readonly IConnectionAdapter _bluetoothAdapter;
    private readonly IConnectionAdapter _usbAdapter;

    internal LabManager(IConnectionAdapter? bluetoothAdapter, IConnectionAdapter usbAdapter) {
        // Without a Bluetooth adapter the field stays null: Bluetooth device searches return an
        // empty array and Bluetooth connects fail.
        if (bluetoothAdapter != null) {
            bluetoothAdapter.OnDeviceFound += () => OnDeviceFound?.Invoke();
            _bluetoothAdapter = bluetoothAdapter;
        }

        _usbAdapter = usbAdapter;
    }
    
    public async Task<DeviceInfo[]> GetDevicesAsync(ConnectionType connectionType) {
        try {
            switch (connectionType) {
                case ConnectionType.Bluetooth when _bluetoothAdapter != null: 
                    var devices = await _bluetoothAdapter.GetDevicesAsync();
                    // Keeps only devices whose lab type ILabDevice.GetLabType recognises.
                    return devices.Where(device => ILabDevice.GetLabType(device) != LabType.None).ToArray();
                case ConnectionType.Usb when _usbAdapter != null: 
                    return await _usbAdapter.GetDevicesAsync();
                default:
                    return Array.Empty<DeviceInfo>();
            }
        }
        catch (Exception) {
            // Any adapter failure yields an empty list rather than an exception.
            return Array.Empty<DeviceInfo>();
        }
    }

    public async Task<ILabDevice> ConnectToLab(DeviceInfo deviceInfo) {
        // The switch has no default arm, so any other connection type throws
        // SwitchExpressionException before the try block, with no cleanup.
        var adapter = deviceInfo.ConnectionType switch {
            ConnectionType.Bluetooth => _bluetoothAdapter,
            ConnectionType.Usb => _usbAdapter
        };

        try {
            
            await adapter.ConnectToDevice(deviceInfo);
            // Short commands are used only over Bluetooth.
            var translator = new CommandTranslator(adapter, deviceInfo, deviceInfo.ConnectionType == ConnectionType.Bluetooth);
            var labType = await translator.GetLabType();
            // A device that does not answer also lands here, since GetLabType maps a missing reply
            // to None.
            if (labType == LabType.None) {
                throw new IncorrectLabTypeException("Подключаемое устройство не поддерживается");
            }
            var lab = await LabFactory.Create(labType, translator, deviceInfo);
        
            _connectedLabs[deviceInfo.Id] = lab;
            OnDeviceConnected?.Invoke(lab);
            // The handler is attached only after OnDeviceConnected has fired. The lab leaves
            // ConnectedLabs first, so DisconnectLab does not announce it a second time.
            translator.OnDisconnected += async (exception) 
                => {
                _connectedLabs.Remove(lab.DeviceInfo.Id);
                OnDeviceDisconnected?.Invoke(lab, exception);
                // By now DisconnectLab finds no entry, so it only closes the adapter connection;
                // the lab is then disposed here.
                await DisconnectLab(lab.DeviceInfo); 
                lab.Dispose();
            };            
            return lab;
        }
        catch (ConnectionRefusedException e) {
            // A refused connection is logged and rethrown without the disconnect that other
            // failures get.
            Console.WriteLine(e);
            throw;
        }
        catch (Exception) {
            // Closes the adapter connection, and also drops and disposes any lab already tracked
            // under this Id.
            await DisconnectLab(deviceInfo);
            throw;
        }
    }

    /// <summary>
    /// dispose goes only to the adapter; a tracked lab is disposed either way. The adapter is
    /// closed first, even for a lab that is not tracked.
    /// </summary>
    public async Task DisconnectLab(DeviceInfo deviceInfo, bool dispose = true) {
        var adapter = deviceInfo.ConnectionType switch {
            ConnectionType.Bluetooth => _bluetoothAdapter,
            ConnectionType.Usb => _usbAdapter
        };
        if (adapter is not null) {
            await adapter.DisconnectDevice(deviceInfo, dispose);
        }
        
        if (!_connectedLabs.ContainsKey(deviceInfo.Id)) {
            return;
        }
        var lab = _connectedLabs[deviceInfo.Id];
        _connectedLabs.Remove(deviceInfo.Id);
        OnDeviceDisconnected?.Invoke(lab, null);
        lab.Dispose();
    }
}
