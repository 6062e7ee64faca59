/*
 * Byte-backed camp conditions; Intact is zero, the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampCondition : byte
    {
        Intact,
        Damaged,
        Gone
    }
}
