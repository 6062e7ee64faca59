/*
 * Enumerates portal follow outcomes; None is zero, followed by six named outcomes.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalFollowOutcome
    {
        None,
        Walk,
        Cancelled,
        Transit,
        Refused,
        Deferred,
        WaitExit
    }
}
