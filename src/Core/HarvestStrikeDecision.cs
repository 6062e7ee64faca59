/*
 * Int-backed strike decision, with zero meaning Strike.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HarvestStrikeDecision
    {
        Strike = 0,
        HoldPickupPending = 1,
        QuotaReached = 2,
    }
}
