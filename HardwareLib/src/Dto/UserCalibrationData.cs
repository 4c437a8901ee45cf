namespace HardwareLib.Dto;

/// <summary>
/// The user calibration a lab currently holds, with the step count (1 when k is 1, otherwise 2)
/// of the sensors calibrated in two steps.
/// </summary>
public class UserCalibrationData
{
    public byte step_TempSensor;
    public float k_TempSensor;
    public float delta_TempSensor;

    public byte step_TeslametrSensor;
    public float k_TeslametrSensor;
    public float delta_TeslametrSensor;
    public byte step_VoltmeterSensor;
    public float k_VoltmeterSensor;
    public float delta_VoltmeterSensor;
    public byte step_AmpermetrSensor;
    public float k_AmpermetrSensor;
    public float delta_AmpermetrSensor;
    public float delta_AbsolutePressureSensor;

    public float k_pHSensor_inPH;
    public float delta_pHSensor_inPH;
    public float k1_ConductivitySensor;
    public float delta1_ConductivitySensor;
    public float k2_ConductivitySensor;
    public float delta2_ConductivitySensor;
    public float k3_ConductivitySensor;
    public float delta3_ConductivitySensor;

    public float delta_TempOutsideSensor;
    public float delta_HumiditySensor;
    public float delta_LightSensor;
}
