/*
 * Library exception carrying a fixed default message, without an inner exception.
 */
namespace HardwareLib.Exceptions;

public class IncorrectLabTypeException : HardwareLibException
{
	public IncorrectLabTypeException(string? message = "Подключаемое устройство не поддерживается")
		: base(message)
	{
	}
}
