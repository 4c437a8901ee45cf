/*
 * Contract for a connected lab: its settings, type, name, sensors, recording start and archive
 * reading, plus a static helper that tells the lab type from the device name.
 */
using HardwareLib.Constants;
using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using ReactiveUI;

namespace HardwareLib.Interfaces;

public interface ILabDevice : IReactiveObject, IDisposable
{
	ArchiveSettings ArchiveSettings { get; }

	LabType LabType { get; }

	string Name { get; }

	DeviceInfo DeviceInfo { get; }

	ICollection<ISensorDevice> AvailableSensors { get; }

	/// <summary>
	/// The first literal that prefixes the name wins, in the collection's order; no match gives
	/// LabType.None.
	/// </summary>
	static LabType GetLabType(DeviceInfo deviceInfo)
	{
		foreach (var (labType, literal) in LabConstants.LabTypeLiterals)
		{
			if (deviceInfo.Name.StartsWith(literal))
			{
				return labType;
			}
		}
		return LabType.None;
	}

	Task StartRecording();

	Task<IList<ArchiveData>> ReadArchiveData(CancellationToken? token = null);
}
