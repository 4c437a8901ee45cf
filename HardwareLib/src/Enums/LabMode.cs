/*
 * Internal two-state mode; Recovery is 0 and so the default.
 */
namespace HardwareLib.Enums;

internal enum LabMode
{
    Recovery = 0,
    Main = 1
}
