/*
 * Base of the exceptions shown here; defaults to an empty message and no inner exception.
 */
namespace HardwareLib.Exceptions;

public class HardwareLibException : Exception
{
	public HardwareLibException(string message = "", Exception innerException = null)
		: base(message, innerException)
	{
	}
}
