/*
 * Enumerates portal travel outcomes; Deferred is zero and therefore the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalTravelOutcome
    {
        Deferred,
        Walk,
        Refused,
        Cancelled,
        WaitExit,
        Transit
    }
}
