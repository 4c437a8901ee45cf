/*
 * Library exception with a fixed default message and an optional inner exception.
 */
namespace HardwareLib.Exceptions;

public class ConnectionRefusedException : HardwareLibException
{
	public ConnectionRefusedException(string? message = "Невозможно подключиться к устройству", Exception? e = null)
		: base(message, e)
	{
	}
}
