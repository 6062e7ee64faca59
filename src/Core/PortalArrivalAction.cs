/*
 * Enumerates portal arrival actions; None is zero, then Wait, Abandon, Settle and Finalize.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalArrivalAction
    {
        None,
        Wait,
        Abandon,
        Settle,
        Finalize
    }
}
