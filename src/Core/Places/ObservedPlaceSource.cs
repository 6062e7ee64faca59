/*
 * Enumerates observed place sources: observed by the NPC, or given by the player.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceSource
    {
        ObservedByNpc,
        GivenByPlayer
    }
}
