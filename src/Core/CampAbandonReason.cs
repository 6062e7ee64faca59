/*
 * Byte-backed camp abandon reasons; Blocks is zero, the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampAbandonReason : byte
    {
        Blocks,
        Resites,
        Danger,
        TimeBudget,
        Stall
    }
}
