/*
 * Result flag; Error is 0, so default(Status) means Error.
 */
namespace HardwareLib.Enums
{
    public enum Status
    {
        Error = 0,
        Ok = 1,
    }
}
