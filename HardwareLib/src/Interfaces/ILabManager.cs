/*
 * Lab-level contract: list devices for a chosen ConnectionType, connect one into an ILabDevice,
 * disconnect it, and expose ConnectedLabs. Its events report discovery, connection, and
 * disconnection together with an exception.
 */
using HardwareLib.Devices;
using HardwareLib.Enums;

namespace HardwareLib.Interfaces
{
    public interface ILabManager
    {
        public event Action OnDeviceFound;
        public event Action<ILabDevice> OnDeviceConnected;
        public event Action<ILabDevice, Exception> OnDeviceDisconnected;
   
        Task<DeviceInfo[]> GetDevicesAsync(ConnectionType connectionType);
        Task<ILabDevice> ConnectToLab(DeviceInfo deviceInfo);
        Task DisconnectLab(DeviceInfo deviceInfo, bool dispose = true);

        ICollection<ILabDevice> ConnectedLabs { get; }
    }
}
