/*
 * Enumerates portal route reasons; None is the zero default, and ten named reasons follow, from
 * NoUsefulPortal to NoPortalKnown.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalRouteReason
    {
        None,
        NoUsefulPortal,
        NoFresh,
        NoReachableEntry,
        ExitNotLoaded,
        NotShorter,
        WorldBlocked,
        BossBlocked,
        Cargo,
        Interval,
        NoPortalKnown
    }
}
