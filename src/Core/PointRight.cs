/*
 * Enumerates point rights; None is zero, then ShipPassenger, BedFeature and ChestDeposit.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PointRight
    {
        None,
        ShipPassenger,
        BedFeature,
        ChestDeposit
    }
}
