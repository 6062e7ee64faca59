/*
 * Declares an internal outcome enum whose zero member, NotRedirected, is what an unset outcome
 * reads as.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal enum LongTravelOutcome : byte
    {
        NotRedirected,
        Redirect,
        Hold,
        Blocked,
        Arrived
    }
}
