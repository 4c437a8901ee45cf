using HardwareLib.Enums;

namespace HardwareLib.Dto;

/// <summary>
/// Built from the info reply: firmware version at bytes 4-5, serial number (uint32, low byte
/// first) at 6-9, lab type at 10.
/// </summary>
public class LabInfo
{
    public LabType LabType { get; }
    public string FirmwareVersion { get; }
    public uint SerialNumber { get; }

    public LabInfo(byte[] buffer)
    {
        FirmwareVersion = $"{buffer[4]}.{buffer[5]}";
        SerialNumber = BitConverter.ToUInt32(buffer, 6);
        LabType = (LabType)buffer[10];
    }
}
