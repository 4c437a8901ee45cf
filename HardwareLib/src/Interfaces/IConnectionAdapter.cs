/*
 * Transport contract: discover devices, connect or disconnect one by DeviceInfo, and exchange
 * request and reply byte arrays with an optional timeout and cancellation.
 */
using HardwareLib.Devices;

namespace HardwareLib.Interfaces
{
    public interface IConnectionAdapter
    {
       public event Action OnDeviceFound;
   
       Task<DeviceInfo[]> GetDevicesAsync();
       Task ConnectToDevice(DeviceInfo deviceInfo);
       Task DisconnectDevice(DeviceInfo deviceInfo, bool dispose = true);
       Task<byte[]> SendWithResponse(DeviceInfo deviceInfo, byte[] requestData, int timeoutMs = 0, CancellationToken? cancellationToken= null);
    }
}
