/*
 * Four accelerometer modes, M2G to M16G, with values 0 to 3.
 */
namespace HardwareLib.Enums;

public enum AccelerometerMode
{
    M2G = 0,
    M4G = 1,
    M8G = 2,
    M16G = 3,
}
