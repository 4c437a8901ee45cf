/*
 * Wraps the first BlueZ adapter found over D-Bus as one shared IConnectionAdapter for BLE lab
 * devices. GetInstance builds and initialises that instance, and Init subscribes to BlueZ
 * device-added notifications that raise OnDeviceFound. GetDevicesAsync runs a short discovery pass
 * and reports each device under its D-Bus object path as DeviceInfo.Id. ConnectToDevice wraps the
 * matching device in a LinuxLabBleDevice stored in ConnectedDevices, and DisconnectDevice and
 * SendWithResponse find it there by the same Id.
 */
using HardwareLib.Devices;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Extensions;
using HardwareLib.Interfaces;
using Linux.Bluetooth;
using Linux.Bluetooth.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareLib.PlatformDepended.LinuxBluetooth
{
    public class LinuxBluetoothAdapter : IConnectionAdapter
    {
        public event Action? OnDeviceFound;

        private IAdapter1? _adapter;
        /// <summary>
        /// Keyed by D-Bus object path; DeviceInfo.Id holds the same path as text, so string Ids
        /// find the entries ConnectToDevice adds.
        /// </summary>
        private Dictionary<Tmds.DBus.ObjectPath, LinuxLabBleDevice> ConnectedDevices { get; } = new();

        private static LinuxBluetoothAdapter? _instance;

        private LinuxBluetoothAdapter() { }

        /// <summary>
        /// Only the first call whose Init succeeds keeps the instance. Later calls return the same
        /// object.
        /// </summary>
        public async static Task<IConnectionAdapter> GetInstance()
        {
            if (_instance == null)
            {
                var instance = new LinuxBluetoothAdapter();

                // If Init throws, _instance stays null and the next call tries again from scratch.
                await instance.Init();
                _instance = instance;
            }

            return _instance;
        }

        private async Task Init()
        {
            var adapters = await BlueZManager.GetAdaptersAsync();

            // Throws when the list is empty or its first entry is null; a null list also throws,
            // because adapters?[0] is then null.
            if ((adapters is not null && adapters.Count == 0) || adapters?[0] is null)
            {
                throw new DeviceNotFoundException("Устройство Bluetooth не найдено");
            }

            this._adapter = adapters[0];

            if (this._adapter == null)
            {
                throw new DeviceNotFoundException("Устройство Bluetooth не найдено");
            }

            // Raised for every device BlueZ adds, with no arguments, so subscribers must call
            // GetDevicesAsync to learn which device appeared.
            await this._adapter.WatchDevicesAddedAsync(_ => OnDeviceFound?.Invoke());
        }

        public async Task<DeviceInfo[]> GetDevicesAsync()
        {
            // Discovery is on only for the length of this call and is stopped again after the
            // listing.
            await this._adapter!.TryStartDiscoveringAsync();
            var devices = await this._adapter!.GetDevicesAsync();

            var devicesInfo = new List<DeviceInfo>();

            foreach (var device in devices)
            {
                // A device whose name can't be read is left out of the result instead of failing
                // the whole listing.
                try
                {
                    var deviceName = await device.GetNameAsync();

                    var deviceInfo = new DeviceInfo()
                    {
                        Name = deviceName,
                        Id = device.ObjectPath.ToString(),
                        IsConnected = this.ConnectedDevices.Any(pair => pair.Value.ObjectPath == device.ObjectPath),
                        ConnectionType = ConnectionType.Bluetooth
                    };

                    devicesInfo.Add(deviceInfo);
                }
                catch
                {
                }
            }

            await this._adapter.TryStopDiscoveringAsync();

            return devicesInfo.ToArray();
        }

        public async Task ConnectToDevice(DeviceInfo deviceInfo)
        {
            var devices = await this._adapter!.GetDevicesAsync();
            // The list is fetched fresh, so the device must still be known to BlueZ at this
            // moment.
            var targetDevice = devices?.FirstOrDefault(device => device.ObjectPath.ToString() == deviceInfo.Id);

            if (targetDevice == null)
            {
                throw new ConnectionRefusedException("Невозможно подключиться к устройству");
            }

            try
            {
                var labBleDevice = await LinuxLabBleDevice.CreateInstance(targetDevice);
                // An Id already in the map makes Add throw, which takes the catch path below like
                // any other connection failure.
                this.ConnectedDevices.Add(deviceInfo.Id, labBleDevice);

                deviceInfo.IsConnected = true;
            }
            catch (Exception e)
            {
                // On failure the device is disconnected, disposed and removed from the adapter
                // before the error is rethrown with the original as inner exception.
                await targetDevice.DisconnectAsync();
                targetDevice.Dispose();
                await this._adapter.RemoveDeviceAsync(deviceInfo.Id);

                throw new ConnectionRefusedException("Не удалось подключиться к устройству." + 
                    "\n\nПопробуйте перезапустить программу или попробовать еще раз через некоторое время", e);
            }
        }

        public async Task DisconnectDevice(DeviceInfo deviceInfo, bool dispose = true)
        {
            // IsConnected is cleared even for an untracked Id, so the call also resets a stale
            // DeviceInfo.
            deviceInfo.IsConnected = false;

            if (!this.ConnectedDevices.ContainsKey(deviceInfo.Id))
            {
                return;
            }

            var targetDevice = this.ConnectedDevices[deviceInfo.Id];
            // Removed before the await, so SendWithResponse calls made from here on return null.
            this.ConnectedDevices.Remove(deviceInfo.Id);
            await this._adapter!.RemoveDeviceAsync(deviceInfo.Id);

            // With dispose false the LinuxLabBleDevice's D-Bus objects are left for the caller to
            // release.
            if(dispose)
            {
                targetDevice.Dispose();
            }
        }

        public async Task<byte[]?> SendWithResponse(DeviceInfo deviceInfo, byte[] requestData, int timeoutMs = 0, CancellationToken? cancellationToken = null)
        {
            // An unknown Id returns null, the same result as a failed or timed-out exchange.
            if (!this.ConnectedDevices.ContainsKey(deviceInfo.Id))
            {
                return null;
            }

            var targetDevice = this.ConnectedDevices[deviceInfo.Id];

            return await targetDevice.Exchange(requestData, timeoutMs, cancellationToken);
        }
    }
}
