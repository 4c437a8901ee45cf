/*
 * Maps ArchiveStatus values to the Name and Description of their Display attribute, falling back
 * to the enum's ToString when the attribute or that property is missing or the reflection lookup
 * throws.
 */
using System.ComponentModel.DataAnnotations;

namespace HardwareLib.Enums;

public static class ArchiveStatusExtensions
{
	/// <summary>
	/// An undefined value such as (ArchiveStatus)99 has no matching member, so First throws and
	/// null is returned.
	/// </summary>
	private static DisplayAttribute? GetDisplayAttribute(ArchiveStatus status)
	{
		try
		{
			object[] customAttributes = status.GetType().GetMember(status.ToString()).First()
				.GetCustomAttributes(typeof(DisplayAttribute), inherit: false);
			return (customAttributes.Length != 0) ? ((DisplayAttribute)customAttributes[0]) : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static string GetName(this ArchiveStatus status)
	{
		return GetDisplayAttribute(status)?.Name ?? status.ToString();
	}

	public static string GetDescription(this ArchiveStatus status)
	{
		return GetDisplayAttribute(status)?.Description ?? status.ToString();
	}
}
