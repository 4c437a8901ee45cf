using HardwareLib.Constants;
using HardwareLib.Enums;

namespace HardwareLib.Dto;

/// <summary>
/// One sensor's series read from the archive, one value per record.
/// </summary>
public class ArchiveData
{
    public SensorType SensorType { get; }
    public double[] Values { get; }
    public string Unit => SensorConstants.SensorsUnit[SensorType];

    public ArchiveData(SensorType sensorType, double[] values)
    {
        SensorType = sensorType;
        Values = values;
    }
}
