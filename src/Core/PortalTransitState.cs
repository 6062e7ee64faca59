/*
 * Enumerates portal transit states; None at zero, then Committed, Arrived, Refused and Abandoned.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalTransitState
    {
        None,
        Committed,
        Arrived,
        Refused,
        Abandoned
    }
}
