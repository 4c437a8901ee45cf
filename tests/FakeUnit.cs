/*
 * Answers each request the library sends by its type byte, serving bytes from the public arrays
 * and record list the test fills, and wraps every answer with Frame in the same header and CRC
 * layout that requests carry. Every request is logged before anything else, so a test can inspect
 * it even when Silent makes the exchange return null.
 */
using HardwareLib;
using HardwareLib.Devices;
using HardwareLib.Interfaces;

namespace Tests;

/// <summary>
/// Test double of a transport with a unit behind it whose memory and frames the test sets, so the
/// library's reads and conversions can be checked against exact numbers. It records every request.
/// </summary>
public class FakeUnit : IConnectionAdapter
{
    public event Action OnDeviceFound;

    public byte LabType = 4;
    public readonly byte[] Config = new byte[108];
    public readonly byte[] User = new byte[108];
    public byte[] Live = new byte[48];
    public byte[] ArchiveInfo = { 0xE8, 0x03, 0, 0, 2, 3, 0, 24, 5, 17, 10, 30, 0 };
    public readonly List<byte[]> Records = new();
    public readonly List<byte[]> Requests = new();
    public bool Silent;
    public byte? ReplyType;

    /// <summary>
    /// Float number index goes into Config at offset 32 + 4 * index; index 2, for example, fills
    /// bytes 40 to 43.
    /// </summary>
    public void Factory(int index, float value) => BitConverter.GetBytes(value).CopyTo(Config, 32 + 4 * index);

    public void UserFloat(int offset, float value) => BitConverter.GetBytes(value).CopyTo(User, offset);

    public static byte[] Frame(byte type, byte[] body)
    {
        // The frame is four header bytes, then the body, then two CRC bytes. A 10-byte body makes
        // a 16-byte frame with 16 and 0 in bytes 1 and 2, the length written low byte first.
        var frame = new byte[body.Length + 6];
        frame[0] = 0xAA;
        frame[1] = (byte)frame.Length;
        frame[2] = (byte)(frame.Length >> 8);
        frame[3] = type;
        body.CopyTo(frame, 4);
        // The CRC is taken while the last two bytes are still zero, then stored into them.
        var crc = Commands.CalculateCrc16Modbus(frame);
        frame[^2] = crc[0];
        frame[^1] = crc[1];
        return frame;
    }

    public Task<DeviceInfo[]> GetDevicesAsync() => Task.FromResult(Array.Empty<DeviceInfo>());

    public Task ConnectToDevice(DeviceInfo deviceInfo) => Task.CompletedTask;

    public Task DisconnectDevice(DeviceInfo deviceInfo, bool dispose = true) => Task.CompletedTask;

    public Task<byte[]> SendWithResponse(DeviceInfo deviceInfo, byte[] request, int timeoutMs = 0, CancellationToken? cancellationToken = null)
    {
        Requests.Add(request);
        if (Silent)
        {
            return Task.FromResult<byte[]>(null);
        }

        // Arguments are the bytes between the four-byte header and the two-byte tail. Types 0x11
        // and 0x20, and the default case, read args[0], so those requests need at least one
        // argument byte.
        var args = request[4..^2];
        // Types 0x32 and 0x41 echo the arguments ahead of the memory slice, whose length is the
        // requested length less 4. Offset 32 with length 12 returns 8 bytes of Config. Two
        // arguments pick a run of whole records; three pick a slice of one record.
        var body = request[3] switch
        {
            0x01 => new byte[] { 1, 2, 1, 0, 0, 0, LabType, 1, 0, 0 },
            0x32 => args.Concat(Config.Skip(BitConverter.ToUInt16(args, 0)).Take(BitConverter.ToUInt16(args, 2) - 4)).ToArray(),
            0x41 => args.Concat(User.Skip(args[0]).Take(args[1] - 4)).ToArray(),
            0x40 => Write(args),
            0x11 => args[0] == 0 ? Live : Array.Empty<byte>(),
            0x20 => args[0] == 0 ? ArchiveInfo : Array.Empty<byte>(),
            _ => args.Length == 2
                ? args.Concat(Records.Skip(args[0]).Take(args[1]).SelectMany(r => r)).ToArray()
                : args.Concat(Records[args[0]].Skip(args[1]).Take(args[2])).ToArray()
        };
        // ReplyType, when set, replaces the echoed type byte, so a test can make the unit answer
        // with a different type.
        return Task.FromResult(Frame(ReplyType ?? request[3], body));
    }

    private byte[] Write(byte[] args)
    {
        // The bytes after the first two are written into User at the offset held in the first
        // byte; the second byte is not read.
        args[2..].CopyTo(User, args[0]);
        return Array.Empty<byte>();
    }
}
