/*
 * Talks to one lab device through a single BLE GATT characteristic. CreateInstance connects within
 * a time limit, finds the service and characteristic, turns on notifications and routes them to
 * OnValueChanged. Exchange writes a command and awaits a TaskCompletionSource, which
 * OnValueChanged completes once it has put notification chunks together into a frame: a start
 * byte, a little-endian 16-bit length counting the whole frame, then data. The buffer, byte
 * counters, completion source and token are shared between these two methods, and _isBusy lets
 * only one exchange run at a time. DisconnectAsync unhooks notifications and disconnects; Dispose
 * releases the D-Bus objects.
 */
using HardwareLib.Exceptions;
using HardwareLib.Extensions;
using Linux.Bluetooth;
using Linux.Bluetooth.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Tmds.DBus;
using DisconnectedException = HardwareLib.Exceptions.DisconnectedException;

namespace HardwareLib.PlatformDepended.LinuxBluetooth
{
    public class LinuxLabBleDevice : IDisposable
    {
        /// <summary>
        /// Bounds the whole connect step in CreateInstance and also each property wait inside
        /// Connect.
        /// </summary>
        private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// UUIDs the device must expose; when either is missing, CreateInstance throws
        /// UnknownDeviceException.
        /// </summary>
        private const string LabServiceGuid = "0000ffe0-0000-1000-8000-00805f9b34fb";
        private const string LabCharacteristicGuid = "0000ffe1-0000-1000-8000-00805f9b34fb";
        private const byte StartByte = 170;
        /// <summary>
        /// BlueZ write option: "command" asks for a write without response.
        /// </summary>
        private static readonly Dictionary<string, object> CommandParams = new()
        {
            { "type", "command" }
        };


        private readonly Device _device;
        public ObjectPath ObjectPath { get { return _device.ObjectPath; } }

        private readonly GattCharacteristic _characteristic;
        private TaskCompletionSource<byte[]>? _responseCompletionSource;
        /// <summary>
        /// 512 bytes is the largest frame accepted; a longer declared length resets the buffer.
        /// </summary>
        private readonly byte[] _buffer = new byte[512];
        private bool _isBusy = false;
        private int _bytesReceived;
        private int _messageLength;
        /// <summary>
        /// Token of the running exchange; once it is cancelled, OnValueChanged drops incoming
        /// chunks.
        /// </summary>
        private CancellationToken? _cancellationToken;

        private LinuxLabBleDevice(Device device, GattCharacteristic characteristic)
        {
            _device = device;
            _characteristic = characteristic;
        }

        public static async Task<LinuxLabBleDevice> CreateInstance(Device device)
        {
            var cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            // Started without awaiting so it can race the delay below.
            var connectionTask = Connect(device, token);
            await Task.WhenAny(connectionTask,
                Task.Delay(ConnectionTimeout, token));

            // Cancelling ends the delay and makes Connect stop at its next check, but it does not
            // interrupt a ConnectAsync or property wait already running.
            cancelTokenSource.Cancel();

            // Only a Connect still running after ConnectionTimeout counts as a failure here;
            // Connect catches its own errors, so it completes either way.
            if (!connectionTask.IsCompleted)
            {
                throw new ConnectionRefusedException("Невозможно подключиться к устройству");
            }

            var service = await device.GetServiceAsync(LabServiceGuid);

            if (service == null)
            {
                throw new UnknownDeviceException("Устройство не распознано");
            }

            var characteristic = await service.GetCharacteristicAsync(LabCharacteristicGuid);
            if (characteristic == null)
            {
                throw new UnknownDeviceException("Устройство не распознано");
            }

            // Notifications must be on before any Exchange, or replies never reach OnValueChanged.
            await characteristic.TryStartNotifyAsync();

            var labDevice = new LinuxLabBleDevice(device, characteristic);
            // Hooked up after construction because the handler is an instance method of the new
            // object.
            characteristic.Value += labDevice.OnValueChanged;

            return labDevice;
        }

        private static async Task Connect(Device device, CancellationToken token)
        {
            try
            {
                // These checks end the sequence early once CreateInstance has stopped waiting.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await device.ConnectAsync();

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Waits for Connected, then for ServicesResolved, each for up to
                // ConnectionTimeout, so the service lookup in CreateInstance can see the GATT
                // services.
                await device.WaitForPropertyValueAsync("Connected", true, ConnectionTimeout);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                await device.WaitForPropertyValueAsync("ServicesResolved", true, ConnectionTimeout);


            }
            catch(Exception)
            {
                // Any failure disposes the device and returns normally instead of throwing.
                device.Dispose();
            }
        }

        private async Task OnValueChanged(GattCharacteristic sender, GattCharacteristicValueEventArgs eventArgs)
        {
            // Chunks that arrive with no exchange waiting, or after its token is cancelled, are
            // dropped without touching the buffer.
            if (this._responseCompletionSource == null || this._cancellationToken?.IsCancellationRequested == true)
            {
                return;
            }

            var chunkValue = eventArgs.Value;

            // A chunk that would overflow the buffer discards the partial frame and the chunk
            // itself.
            if (chunkValue.Length > this._buffer.Length - this._bytesReceived)
            {
                Array.Clear(this._buffer, 0, this._bytesReceived);
                this._bytesReceived = 0;
                this._messageLength = 0;
                return;
            }

            chunkValue.CopyTo(this._buffer, this._bytesReceived);
            this._bytesReceived += chunkValue.Length;

            // Data is zeroed and the count restarts when its first byte is not the start marker.
            if (this._buffer[0] != StartByte)
            {
                Array.Clear(this._buffer, 0, this._bytesReceived);
                this._bytesReceived = 0;
                return;
            }

            // The first three bytes (start byte and length) are needed before the length can be
            // read.
            if (this._bytesReceived < 3)
            {
                return;
            }

            // Little-endian length of the whole frame: bytes 170, 0x10, 0x00 give 16, so the frame
            // ends once 16 bytes including the header are in.
            this._messageLength = this._buffer[1] | this._buffer[2] << 8;

            if (this._messageLength > this._buffer.Length)
            {
                Array.Clear(this._buffer, 0, this._bytesReceived);
                this._bytesReceived = 0;
                this._messageLength = 0;
                return;
            }

            // If the last chunk went past the length, the extra bytes are returned with the frame,
            // since the slice uses _bytesReceived.
            if (this._bytesReceived >= this._messageLength)
            {
                if (this._responseCompletionSource?.Task.IsCanceled == false)
                {
                    if (this._responseCompletionSource?.Task.IsCompleted == false)
                    {
                        // The range slice copies into a new array, so the reset below and later
                        // chunks leave the result unchanged.
                        this._responseCompletionSource.TrySetResult(this._buffer[..this._bytesReceived]);
                    }
                }

                // Only the counters are reset; the next chunk overwrites the buffer from index 0.
                this._bytesReceived = 0;
                this._messageLength = 0;
            }
        }

        /// <summary>
        /// Sends one command and waits for one frame. Returns null while another exchange runs, on
        /// timeout or cancellation, or when CheckAnswer rejects the answer. Only a lost connection is
        /// rethrown, as DisconnectedException.
        /// </summary>
        public async Task<byte[]?> Exchange(byte[] command, int timeout, CancellationToken? cancellationToken = null)
        {
            if (this._isBusy)
            {
                return null;
            }

            System.Timers.Timer? timer = null;
            this._isBusy = true;
            try
            {
                // A new source for each exchange; OnValueChanged ignores chunks whenever this is
                // null.
                this._responseCompletionSource = new();
                this._cancellationToken = cancellationToken;
                // Cancelling the token ends the wait as the timeout does, so the await throws.
                using var cancellation = cancellationToken?.Register(() => this._responseCompletionSource?.TrySetCanceled());

                try
                {
                    await this._characteristic.WriteValueAsync(command, CommandParams);
                }
                catch (DBusException dbException)
                {
                    // Any other D-Bus error from the write is ignored, and the method still waits
                    // for an answer.
                    if(dbException.ErrorMessage == "Not connected")
                    {
                        throw new DisconnectedException("Устройство было отключено, подключите его повторно");
                    }
                }

                // With a timeout of zero or less no timer runs, so only an answer or the token
                // ends the wait.
                if (timeout > 0)
                {
                    timer = new System.Timers.Timer(timeout);
                    timer.Elapsed += (_, _) =>
                    {
                        // Cancelling the source makes the await throw, and the catch below turns
                        // that into null.
                        this._responseCompletionSource?.TrySetCanceled();
                    };
                    timer.AutoReset = false;
                    timer.Start();
                }

                var answer = await this._responseCompletionSource.Task;

                this._isBusy = false;
                this._responseCompletionSource = null;

                return (answer != null && Commands.CheckAnswer(answer)) ? answer : null;
            }
            catch (Exception e)
            {
                if(e is DisconnectedException)
                {
                    throw;
                }

                return null;
            }
            finally
            {
                // Resets the counters and flag on every path, so the next exchange starts clean;
                // stopping the timer keeps a late Elapsed from cancelling the next exchange's
                // source.
                this._bytesReceived = 0;
                this._messageLength = 0;

                this._isBusy = false;
                timer?.Stop();
                this._responseCompletionSource = null;
            }
        }

        public async Task DisconnectAsync()
        {
            // Notifications are unhooked first so no chunk reaches this object after the device is
            // gone.
            this._characteristic.Value -= OnValueChanged;
            await this._device.DisconnectAsync();
        }

        public void Dispose()
        {
            // Does not unhook the notification handler or disconnect; only DisconnectAsync does
            // that.
            this._device.Dispose();
            this._characteristic.Dispose();
        }
    }
}
