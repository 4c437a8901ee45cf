/*
 * Four conductometer modes, K0 to K100, stored as values 0 to 3.
 */
namespace HardwareLib.Enums;

public enum ConductometerMode
{
    K0 = 0,
    K1 = 1,
    K10 = 2,
    K100 = 3,
}
