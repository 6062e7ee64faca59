/*
 * Names the ways a creature approaches a fight, each stored in one byte.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CreatureTacticsApproach : byte
    {
        Unknown,
        KeepDistance,
        Military,
        Melee,
        /// <summary>
        /// Ranged and Distance are aliases, sharing KeepDistance's value of 1.
        /// </summary>
        Ranged = KeepDistance,
        Distance = KeepDistance
    }
}
