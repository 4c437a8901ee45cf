/*
 * Bit flags for calibration points; OnlyBoth adds bit 0 to Both.
 */
namespace HardwareLib.Enums;

[Flags]
public enum CalibrationSteps
{
    None = 0b0000,
    First = 0b100000000,
    Second = 0b00010000,
    Both = First | Second,
    OnlyBoth = 0b100010001
}
