/*
 * Maps each LabType except None to a short uppercase code (LabTypeLiterals) and a Russian display
 * name (LabTypeNames). LabType.None has no entry, so indexing either table with it throws
 * KeyNotFoundException.
 */
using System.Collections.ObjectModel;
using HardwareLib.Enums;

namespace HardwareLib.Constants
{
    public static class LabConstants
    {
        public static readonly ReadOnlyDictionary<LabType, string> LabTypeLiterals = new (new Dictionary<LabType, string>()
        {
            {LabType.Phys, "PHYS"},
            {LabType.Chem, "CHEM"},
            {LabType.Eco, "ECO"},
            {LabType.Bio, "BIO"}
        });
        
        public static readonly ReadOnlyDictionary<LabType, string> LabTypeNames = new (new Dictionary<LabType, string>()
        {
            {LabType.Phys, "Физика"},
            {LabType.Chem, "Химия"},
            {LabType.Eco, "Экология"},
            {LabType.Bio, "Биология"}
        });
    }
}
