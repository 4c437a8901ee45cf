/*
 * Library exception carrying only a fixed default message, no inner exception.
 */
namespace HardwareLib.Exceptions;

public class UnknownDeviceException : HardwareLibException
{
	public UnknownDeviceException(string message = "Устройство не распознано")
		: base(message)
	{
	}
}
