/*
 * Presents serial ports as lab devices. GetDevicesAsync probes each port by opening it, sending a
 * get-info request, closing it again, and keeping only the ports whose reply gives a lab type
 * other than None. Open ports are kept in _connectedDevices under the port name, which is also
 * DeviceInfo.Id. SendWithResponse writes a request and reads one frame (start byte 170, then a
 * little-endian length counting the whole frame) into a shared buffer under _bufferLock, and
 * DisconnectDevice takes the same lock before closing a port.
 */
using HardwareLib.Constants;
using HardwareLib.Devices;
using HardwareLib.Enums;
using HardwareLib.Extensions;
using HardwareLib.Interfaces;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareLib.PlatformDepended.LinuxCom
{
    public class LinuxUsbAdapter : IConnectionAdapter
    {
        public event Action? OnDeviceFound;

        public Task<DeviceInfo[]> GetDevicesAsync()
        {
            // The whole probe runs before Task.FromResult, so the caller's thread is blocked while
            // each port is opened, queried and closed in turn.
            return Task.FromResult(
                SerialPort.GetPortNames()
                    .Select(name =>
                    {
                        var device = new DeviceInfo()
                        {
                            Name = name,
                            Id = name,
                            IsConnected = false,
                            ConnectionType = ConnectionType.Usb,
                        };

                        // A port that can't be opened or gives no valid reply yields None and is
                        // removed by the Where below.
                        var labType = this.GetLabType(device);

                        if(labType == LabType.None)
                        {
                            return null;
                        }

                        // Only the display name changes; Id stays the port name used to open it.
                        device.Name = LabConstants.LabTypeLiterals[labType];

                        return device;
                    })
                    .Where(di => di != null)
                    .ToArray()
            );
        }

        private LabType GetLabType(DeviceInfo deviceInfo)
        {
            try
            {
                var request = Commands.Proto_msgType_getInfo();
                // ConnectToDevice finishes synchronously, so an open failure throws right here
                // into the catch and the port gets None.
                this.ConnectToDevice(deviceInfo).Wait(100);
                // 400 ms is the read timeout for each Read call, and .Result blocks until the
                // exchange ends.
                var response = this.SendWithResponse(deviceInfo, request, 400).Result;
                // Closing and unregistering the port leaves it free for a later ConnectToDevice
                // under the same Id.
                this.DisconnectDevice(deviceInfo).Wait(100);

                if (response == null || response.Length < 11)
                {
                    return LabType.None;
                }

                // Byte 10 of the reply carries the lab type; a reply shorter than 11 bytes gives
                // None.
                return (LabType)response[10];
            }
            catch (Exception)
            {
                return LabType.None;
            }
        }


        private readonly Dictionary<string, SerialPort> _connectedDevices = new();
        /// <summary>
        /// Frames whose declared length exceeds these 612 bytes are rejected by SendWithResponse.
        /// </summary>
        private byte[] _buffer = new byte[612];
        // The shared buffer takes one exchange at a time, whatever the port.
        private readonly SemaphoreSlim _bufferLock = new(1, 1);

        public Task ConnectToDevice(DeviceInfo deviceInfo)
        {
            try
            {
                // The port opens with SerialPort defaults apart from the 100 ms write timeout set
                // below.
                SerialPort serialPort = new SerialPort(deviceInfo.Id);
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.WriteTimeout = 100;
                // An Id already connected makes Add throw, which surfaces as
                // ConnectionRefusedException.
                this._connectedDevices.Add(deviceInfo.Id, serialPort);
                deviceInfo.IsConnected = true;
            }
            catch (Exception)
            {
                throw new HardwareLib.Exceptions.ConnectionRefusedException("Невозможно подключиться к устройству");
            }

            return Task.CompletedTask;
        }

        public Task DisconnectDevice(DeviceInfo deviceInfo, bool dispose = true)
        {
            deviceInfo.IsConnected = false;

            if (!this._connectedDevices.ContainsKey(deviceInfo.Id))
            {
                return Task.CompletedTask;
            }

            var device = this._connectedDevices[deviceInfo.Id];
            // Removed before the lock is taken, so new SendWithResponse calls for this Id return
            // null at once while a running exchange finishes.
            this._connectedDevices.Remove(deviceInfo.Id);

            if (dispose)
            {
                // Not while an exchange reads or writes the port: closing it under them can hang.
                _bufferLock.Wait();
                try
                {
                    device.Dispose();
                }
                finally
                {
                    _bufferLock.Release();
                }
            }

            return Task.CompletedTask;
        }

        public async Task<byte[]?> SendWithResponse(DeviceInfo deviceInfo, byte[] requestData, int timeoutMs = 0, CancellationToken? cancellationToken = null)
        {
            if (!this._connectedDevices.ContainsKey(deviceInfo.Id))
            {
                return null;
            }

            // Not resumed on the caller's (UI) thread: DisconnectDevice may block that thread on
            // this lock, and a turn given to this exchange would then never be taken.
            await _bufferLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var device = this._connectedDevices[deviceInfo.Id];
                // Zero or negative means each Read waits without limit, and the token is checked
                // only between reads.
                device.ReadTimeout = timeoutMs > 0 ? timeoutMs : SerialPort.InfiniteTimeout;
                device.Write(requestData, 0, requestData.Length);

                int bytesRead = 0;
                // Until a valid header has been read, the loop keeps reading up to 512 bytes.
                int dataLength = 512;

                Array.Clear(this._buffer);

                do
                {
                    if (cancellationToken?.IsCancellationRequested ?? false)
                    {
                        return null;
                    }

                    if (bytesRead >= this._buffer.Length)
                    {
                        return null;
                    }

                    // Reads at most 20 bytes per call; a Read that times out throws, and the catch
                    // returns null.
                    bytesRead += device.Read(this._buffer, bytesRead, Math.Min(20, this._buffer.Length - bytesRead));

                    if (this._buffer[0] == 170 && bytesRead >= 3)
                    {
                        // Re-read after every Read once three bytes are in: bytes 170, 0x20, 0x00
                        // mean 32 bytes in total, header included.
                        dataLength = this._buffer[1] | this._buffer[2] << 8;

                        if (dataLength > this._buffer.Length)
                        {
                            return null;
                        }
                    }

                } while (bytesRead < dataLength);

                // Only the declared length is returned, as a copy; bytes read past it in the last
                // Read are dropped.
                byte[] result = this._buffer[..dataLength];

                return !Commands.CheckAnswer(result) ? null : result;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Released on every path, including the early returns and timeouts inside the
                // loop.
                _bufferLock.Release();
            }
        }
    }
}
