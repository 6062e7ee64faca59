/*
 * Two reading structs whose Known flag is false by default, with their counts left at zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct WorkFarmReading
    {
        public bool Known;
        public int Plants;
        public int Stalled;
        public FarmStall MainStall;
    }

    public struct WorkHusbandryReading
    {
        public bool Known;
        public int Tamed;
        public int Hungry;
    }
}
