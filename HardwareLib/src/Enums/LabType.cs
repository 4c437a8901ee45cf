/*
 * Lab kinds; None is 0 and is missing from the LabConstants tables.
 */
namespace HardwareLib.Enums
{
    public enum LabType
    {
        None = 0,
        Phys = 1,
        Chem = 2,
        Eco = 3,
        Bio = 4,
    }
}
