/*
 * Enumerates portal trip reasons; None is the zero default, then ten reasons from BadFacts to
 * Interval.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalTripReason
    {
        None,
        BadFacts,
        NotShorter,
        Interior,
        NoPair,
        EntryFar,
        ExitFar,
        WorldBlocked,
        BossBlocked,
        Cargo,
        Interval
    }
}
