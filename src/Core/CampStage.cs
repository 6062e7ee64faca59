/*
 * Byte-sized stage of a camp job, from Idle at zero to Abandoned.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampStage : byte
    {
        Idle,
        Planning,
        Gathering,
        WalkToCamp,
        Building,
        Paused,
        Done,
        Abandoned
    }
}
