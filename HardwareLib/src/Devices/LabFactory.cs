/*
 * Builds the lab subclass that matches a LabType and awaits its Init, so the returned device
 * already has its sensors, archive settings and first reading.
 */
using System;
using System.Threading.Tasks;
using HardwareLib.Devices.Labs;
using HardwareLib.Enums;
using HardwareLib.Interfaces;

namespace HardwareLib.Devices;

internal class LabFactory
{
    public static async Task<ILabDevice> Create(LabType labType, CommandTranslator commandTranslator, DeviceInfo deviceInfo)
    {
        return labType switch
        {
            LabType.Phys => await new PhysicsLab(commandTranslator, deviceInfo).Init(),
            LabType.Chem => await new ChemLab(commandTranslator, deviceInfo).Init(),
            LabType.Eco => await new EcoLab(commandTranslator, deviceInfo).Init(),
            LabType.Bio => await new BioLab(commandTranslator, deviceInfo).Init(),
            _ => throw new ArgumentOutOfRangeException(nameof(labType), labType, null)
        };
    }
}
