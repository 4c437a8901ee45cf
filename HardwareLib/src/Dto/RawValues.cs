using HardwareLib.Enums;

namespace HardwareLib.Dto;

/// <summary>
/// One reading as ResponseParser slices it from a live frame or an archive record, before any
/// calibration.
/// </summary>
public class RawValues
{
    public bool PressureOk { get; set; }
    public bool HumidityOk { get; set; }
    public bool LightOk { get; set; }
    public bool AccelerometerOk { get; set; }

    public ConductometerMode ConductometerMode { get; set; }
    public float TempADC { get; set; }
    public float Channel0 { get; set; }
    public float Channel1 { get; set; }
    public float Channel2 { get; set; }
    public float Channel3 { get; set; }

    public short AccelerometerX { get; set; }
    public short AccelerometerY { get; set; }
    public short AccelerometerZ { get; set; }
    public AccelerometerMode AccelerometerMode { get; set; }

    public float Light { get; set; }
    public float Humidity { get; set; }
    public float Pressure { get; set; }
}
