using HardwareLib.Devices;
using HardwareLib.Dto;
using HardwareLib.Enums;
using HardwareLib.Interfaces;

namespace HardwareLib.Devices.Labs;

/// <summary>
/// No Eco sensor is known, so it builds none: no readings, an empty archive and no calibration.
/// </summary>
internal class EcoLab : ALabDevice
{
	public override LabType LabType => LabType.Eco;

	internal EcoLab(CommandTranslator commandTranslator, DeviceInfo deviceInfo)
		: base(commandTranslator, deviceInfo)
	{
	}

	protected override void SetupSensors(FactorySettings rawFactoryValues, UserSettings rawUserValues)
	{
		Sensors = new List<ISensorDevice>();
	}

	protected override void SetCalibrationData(SensorType sensorType, float multiplier = 1f, float delta = 0f)
	{
	}

	protected override UserCalibrationData GetUserSettings()
	{
		return new UserCalibrationData();
	}

	protected override void UpdateValues(byte[] rawValues)
	{
	}

	protected override IList<ArchiveData> ParseArchive(byte[] archive)
	{
		return new List<ArchiveData>();
	}
}
