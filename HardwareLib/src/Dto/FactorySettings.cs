/*
 * A plain holder of public, mutable float fields with no validation; every coefficient reads zero
 * until something fills it.
 */
namespace HardwareLib.Dto;

/// <summary>
/// Factory coefficients: 19 floats from config memory offset 32, in the order ResponseParser
/// reads them.
/// </summary>
public class FactorySettings
{
    public float k_Channel0;
    public float delta_Channel0;
    public float k_Channel1;
    public float delta_Channel1;
    public float k1_Channel2;
    public float delta1_Channel2;
    public float k2_Channel2;
    public float delta2_Channel2;
    public float pointT_Channel2;
    public float k1_Channel3;
    public float delta1_Channel3;
    /// <summary>
    /// The four offset-only deltas sit between Channel3's first pair and its second and third
    /// pairs.
    /// </summary>
    public float delta_LightSensor;
    public float delta_HumiditySensor;
    public float delta_ToutSensor;
    public float delta_AbsolutePressureSensor;
    public float k2_Channel3;
    public float delta2_Channel3;
    public float k3_Channel3;
    /// <summary>
    /// Counted at four bytes per float from offset 32, this last value starts at byte 104.
    /// </summary>
    public float delta3_Channel3;
}
