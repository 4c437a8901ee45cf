namespace HardwareLib.Dto;

/// <summary>
/// User coefficients read from the unit's user memory; ResponseParser fills only the fields of
/// the lab type it parses.
/// </summary>
public class UserSettings
{
    public float k_TempSensor;
    public float delta_TempSensor;

    public float k_TeslametrSensor;
    public float delta_TeslametrSensor;
    public float k_VoltmeterSensor;
    public float delta_VoltmeterSensor;
    public float k_AmpermetrSensor;
    public float delta_AmpermetrSensor;
    public float delta_AbsolutePressureSensor;

    public float k_pHSensor;
    public float delta_pHSensor;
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
