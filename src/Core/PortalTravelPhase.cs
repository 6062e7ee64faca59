/*
 * Enumerates portal travel phases in order: None, WalkToEntry, Crossing, AfterExit.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalTravelPhase
    {
        None,
        WalkToEntry,
        Crossing,
        AfterExit
    }
}
