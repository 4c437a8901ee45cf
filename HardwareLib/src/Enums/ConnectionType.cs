/*
 * Device transport; the default value 0 is Bluetooth, not Unknown.
 */
namespace HardwareLib.Enums;

public enum ConnectionType
{
    Bluetooth = 0,
    Usb = 1,
    Unknown = 2
}
