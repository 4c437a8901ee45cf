using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;

namespace HardwareLib.Devices.Labs;

/// <summary>
/// Adds no overrides, so all behavior comes from ALabDevice.
/// </summary>
internal class EcoLab : ALabDevice
{
	public override LabType LabType => LabType.Eco;

	internal EcoLab(CommandTranslator commandTranslator, DeviceInfo deviceInfo)
		: base(commandTranslator, deviceInfo)
	{
	}
}
