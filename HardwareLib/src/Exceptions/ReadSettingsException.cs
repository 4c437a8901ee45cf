/*
 * Library exception with a fixed default message, without an inner exception.
 */
namespace HardwareLib.Exceptions;

public class ReadSettingsException : HardwareLibException
{
	public ReadSettingsException(string? message = "Произошла ошибка чтения данных с устройства")
		: base(message)
	{
	}
}
