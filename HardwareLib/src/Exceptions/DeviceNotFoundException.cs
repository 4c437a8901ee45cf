/*
 * Library exception carrying a fixed default message and no inner exception.
 */
namespace HardwareLib.Exceptions;

public class DeviceNotFoundException : HardwareLibException
{
	public DeviceNotFoundException(string? message = "Устройство Bluetooth не найдено")
		: base(message)
	{
	}
}
