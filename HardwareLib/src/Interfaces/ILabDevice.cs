using System.ComponentModel;
using HardwareLib.Constants;
using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using ReactiveUI;
using Splat;

namespace HardwareLib.Interfaces;

public interface ILabDevice : IReactiveObject, INotifyPropertyChanged, INotifyPropertyChanging, IEnableLogger, IDisposable
{
	ArchiveSettings ArchiveSettings { get; }

	LabType LabType { get; }

	string Name { get; }

	DeviceInfo DeviceInfo { get; }

	ICollection<ISensorDevice> AvailableSensors { get; }

	/// <summary>
	/// Returns the type of the first literal that prefixes the device name, or None when none
	/// match. StartsWith(string) uses a culture-sensitive comparison.
	/// </summary>
	static LabType GetLabType(DeviceInfo deviceInfo)
	{
		foreach (KeyValuePair<LabType, string> item in HardwareLib.Constants.LabConstants.LabTypeLiterals)
		{
			LabType key;
			string value;
			item.Deconstruct(out key, out value);
			LabType result = key;
			string value2 = value;
			if (deviceInfo.Name.StartsWith(value2))
			{
				return result;
			}
		}
		return LabType.None;
	}

	Task StartRecording();

	Task<IList<ArchiveData>> ReadArchiveData(CancellationToken? token = null);
}
