/*
 * Byte-sized kind of one camp build phase; Forge is zero, so it is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampPhaseKind : byte
    {
        Forge,
        ForgeRoof,
        FireRoof,
        Bench,
        Shelter,
        Fire,
        Chest,
        Bed,
        Torch,
        Smelter
    }
}
