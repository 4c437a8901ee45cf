/*
 * Turns high-level requests for one connected lab device into request frames, sends them through
 * the connection adapter, and returns the replies either parsed by ResponseParser or as raw bytes.
 * Every exchange goes through SendRequest. It serializes calls with a one-slot semaphore, retries
 * an unanswered request up to four times, and turns a silent USB device into a one-time
 * OnDisconnected event. Multi-part reads (user settings, factory settings, archive) loop over
 * offsets, strip each reply's header and two trailing bytes, and copy the payload into one buffer
 * before parsing. After a disconnect, requests return null at once, and callers report that as
 * null, false or None.
 */
using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Exceptions;
using HardwareLib.Interfaces;

namespace HardwareLib;

public class CommandTranslator {
    /// <summary>
    /// Number of times one request is sent before SendRequest gives up on it.
    /// </summary>
    private const int RequestAttempts = 4;
    /// <summary>
    /// Most archive records that one USB request asks for.
    /// </summary>
    private const byte MaxNumberOfRecordsRequested = 8;
    /// <summary>
    /// Bytes per archive record; archive buffers are sized as the record count times this.
    /// </summary>
    private const byte OneRecordSize = 64;
    /// <summary>
    /// Most payload bytes that one short-command archive read asks for.
    /// </summary>
    private const byte MaxArchiveReadDataLength = 11;
    
    private readonly IConnectionAdapter _connectionAdapter;
    private readonly DeviceInfo _device;
    /// <summary>
    /// Set by LabManager for Bluetooth connections; selects GetArchiveBt over GetArchiveUsb.
    /// </summary>
    private readonly bool _useShortCommands;
    // One exchange at a time: the poll, the status refresh and the user's calls share one unit.
    private readonly SemaphoreSlim _exchangeLock = new(1, 1);

    public event Action<Exception>? OnDisconnected;
    /// <summary>
    /// Set by SendRequest and never cleared here, so once it is set every request returns null
    /// without touching the adapter.
    /// </summary>
    public bool IsDisconnected { get; private set; }
    

    public CommandTranslator(IConnectionAdapter connectionAdapter, DeviceInfo device, bool useShortCommands = false) {
        _connectionAdapter = connectionAdapter;
        _device = device;
        _useShortCommands = useShortCommands;
    }

    public async Task<LabType> GetLabType() {
        var response = await SendRequest(Commands.Proto_msgType_getInfo(), 500);
        // The lab type sits in byte 10, so a reply of fewer than 11 bytes yields None, just as no
        // reply does.
        return response is null || response.Length < 11 ? LabType.None : (LabType)response[10];
    }

    public async Task<LabInfo?> GetLabInfo() {
        var response = await SendRequest(Commands.Proto_msgType_getInfo(), 1000);
        return response is null ? null : new LabInfo(response);
    }
    
    public async Task<UserSettings?> GetUserSettings(LabType labType) {
        var userSettings = new byte[108]; //ms_android 108; настроек = 36 по 3 байта (ms 96)
        const int maxDataSize = 10; //setting size is 3
        byte receivedBytes = 0;
        // 108 bytes at most 10 per request takes 11 requests: ten of 10 bytes at offsets 0 to 90,
        // then 8 bytes at offset 100. A byte counter is enough because 108 fits in it.
        while (receivedBytes < 108) {
            var size = (byte)Math.Clamp(108 - receivedBytes, 0, maxDataSize);
            // The requested length is the data size plus 4.
            var request = Commands.Proto_msgType_get_UserData(receivedBytes, (byte)(size + 4));
            var response = await SendRequest(request, 350);
            if (response is null) {
                return null;
            }
            // Drops a 6-byte header and 2 trailing bytes, leaving only the settings data.
            var part = response[6..^2];
            part.CopyTo(userSettings, receivedBytes);
            receivedBytes += (byte)part.Length;
        }

        return ResponseParser.ParseUserSettings(labType, userSettings);
    }

    public async Task<bool> SetUserSetting(LabType labType, SensorType sensorType, float k = 1, float delta = 0, byte step = 0, int index = 0) {
        // A step of 0 means choose automatically: 1 when k is exactly 1, otherwise 2.
        if (step == 0) {
            step = k.CompareTo(1) == 0 ? (byte)1 : (byte)2;
        }

        var requests = Commands.SetUserDataPartial(labType, sensorType, k, delta, step, index);
        // Partial requests go out in order. The first missing reply, or the first reply with 255
        // in byte 3, stops the rest and returns false. A reply shorter than 4 bytes counts as
        // success.
        foreach (var request in requests) {
            var response = await SendRequest(request, 500);
            if (response is null || response.Length >= 4 && response[3] == 255) {
                return false;
            }
        }

        return true;
    }

    public async Task SetSensorModes(byte accelerometerMode, byte conductometerMode) {
        var request = Commands.DataExchange_WriteScales(accelerometerMode, conductometerMode);
        var response = await SendRequest(request, 2000);
        if (response is null || response.Length >= 4 && response[3] == 255) {
            return;
        }
    }
    public async Task<FactorySettings?> GetFactorySettings() {
        //76 - настроек 19 * 4
        const int configSize = BleCommands.FactoryConfigSize;
        var factorySettings = new byte[configSize];
        const int maxDataSize = 10;
        var receivedBytes = 0;
        // Works like GetUserSettings but reads from device address 32 onward and strips an 8-byte
        // header. A payload longer than what is still missing is cut, so it never writes past
        // configSize.
        while (receivedBytes < configSize) {
            var size = Math.Clamp(configSize - receivedBytes, 0, maxDataSize);
            //32 - начало заводских коэффициентов
            var request = BleCommands.Get_HW_Config_Part(32 + receivedBytes, size + 4);
            var response = await SendRequest(request, 350);
            if (response is null) {
                return null;
            }
            var part = response[8..^2];
            if (part.Length + receivedBytes > configSize) {
                part = part[..(configSize - receivedBytes)];
            }
            part.CopyTo(factorySettings, receivedBytes);
            receivedBytes += part.Length;
        }
        // ParseFactorySettings reads 19 floats from offsets 0 to 72, so configSize must be at
        // least 76.
        return ResponseParser.ParseFactorySettings(factorySettings);
    }
    
    public async Task<byte[]?> GetSensorsValues() {
        return await SendRequest(Commands.DataExchange_Read(), 240);
    }

    public async Task<ArchiveSettings?> GetArchiveInfo() {
        var response = await SendRequest(Commands.ArchiveControl_Info(), 1000);
        return response is null ? null : ResponseParser.ParseArchiveSettings(response);
    }

    public async Task<byte[]?> GetArchive(byte totalRecordsCount, CancellationToken? token) {
        if (_useShortCommands) {
            return await GetArchiveBt(totalRecordsCount, token);
        }

        return await GetArchiveUsb(totalRecordsCount, token);
    }

    private async Task<byte[]?> GetArchiveUsb(byte totalRecordsCount, CancellationToken? cancellationToken) {
        byte recordsReceived = 0;
        var archive = new byte[totalRecordsCount * OneRecordSize];
        // Example with 20 records: the requests are (0, 8), (8, 8) and (16, 4), and each payload
        // is copied at recordsReceived times 64. With 0 records the loop is skipped and an empty
        // array is returned.
        while (recordsReceived != totalRecordsCount) {
            // The token is checked before and after each request but is not passed to SendRequest,
            // so a request already sent runs to its end.
            if (cancellationToken?.IsCancellationRequested == true) {
                return null;
            }
            var recordsRequested = (byte)Math.Clamp(totalRecordsCount - recordsReceived, 0, MaxNumberOfRecordsRequested);
            var response = await SendRequest(Commands.Archive_Get(recordsReceived, recordsRequested), 1000);
            if (response is null || cancellationToken?.IsCancellationRequested == true) {
                return null;
            }
            response[6..^2].CopyTo(archive, recordsReceived * OneRecordSize);
            recordsReceived += recordsRequested;
        }
        return archive;
    }
    
    private async Task<byte[]?> GetArchiveBt(byte totalRecordsCount, CancellationToken? cancellationToken) {
        //так как bt устройства не поддерживают большие размеры данных, то приходится запрашивать частями
        var archive = new byte[totalRecordsCount * OneRecordSize];
        // Each 64-byte record takes six reads here: five of 11 bytes and one of 9.
        for (byte recordIdx = 0; recordIdx < totalRecordsCount; recordIdx++) {
            byte receivedBytes = 0;
            while (receivedBytes < OneRecordSize) {
                if (cancellationToken?.IsCancellationRequested == true) {
                    return null;
                }
                var size = (byte)Math.Clamp(OneRecordSize - receivedBytes, 0, MaxArchiveReadDataLength);
                var request = Commands.GetArchivePartial(recordIdx, receivedBytes, size);
                var response = await SendRequest(request, 350, cancellationToken);
                // A reply under 10 bytes leaves no payload after the 7-byte header and 2 trailing
                // bytes, so it counts as a failure. This ensures each accepted reply moves
                // receivedBytes forward.
                if (response is null || response.Length < 10) {
                    return null;
                }

                var part = response[7..^2];
                if (part.Length > OneRecordSize - receivedBytes) {
                    part = part[..(OneRecordSize - receivedBytes)];
                }
                part.CopyTo(archive, recordIdx * OneRecordSize + receivedBytes);
                receivedBytes += (byte)part.Length;
            }
        }
        return archive;
    }
    
    public async Task<bool> StartRecording(ArchiveSettings archiveSettings) {
        var response = await SendRequest(Commands.ArchiveControl_Start(archiveSettings), 300);
        // 255 in byte 3 marks a refused command.
        if (response is null || response[3] == 255) {
            return false;
        }
        return true;
    }
    
    private async Task<byte[]?> SendRequest(byte[] request, int timeout = 0, CancellationToken? cancellationToken = null) {
        if (IsDisconnected) {
            return null;
        }
        // The wait is not tied to the cancellation token, so a caller waits for any exchange
        // already in progress.
        await _exchangeLock.WaitAsync();
        try {
            // The first non-null reply wins; an empty reply array counts as an answer.
            for (var attempt = RequestAttempts; attempt > 0; attempt--) {
                var response = await _connectionAdapter.SendWithResponse(_device, request, timeout, cancellationToken);
                if (response != null) {
                    return response;
                }
            }

            // For USB, four unanswered sends mean the device is gone; a Bluetooth device in the
            // same case just yields null. The throw is caught just below.
            if (_device.ConnectionType == ConnectionType.Usb) {
                throw new DisconnectedException("Устройство было отключено, подключите его повторно");
            }
        }
        catch (DisconnectedException e) {
            // Only the first DisconnectedException, whether thrown above or by the adapter, sets
            // the flag and raises OnDisconnected; later ones return null quietly.
            if (IsDisconnected) {
                return null;
            }
            IsDisconnected = true;
            // Handlers run before the lock is released in finally.
            OnDisconnected?.Invoke(e);
        }
        catch (Exception) {
        }
        finally {
            _exchangeLock.Release();
        }

        return null;
    }
}
