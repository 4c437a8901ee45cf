/*
 * Library exception with a fixed default message and no inner exception.
 */
namespace HardwareLib.Exceptions;

public class DisconnectedException : HardwareLibException
{
	public DisconnectedException(string? message = "Устройство было отключено, подключите его повторно")
		: base(message)
	{
	}
}
