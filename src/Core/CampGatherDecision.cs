/*
 * Byte-sized choice of whether to do nothing, ask first, or gather.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampGatherDecision : byte
    {
        Nothing,
        Ask,
        Gather
    }
}
