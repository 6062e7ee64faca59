/*
 * Enumerates how an observed place persists; Renewable is zero and therefore the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlacePersistence
    {
        Renewable,
        Deposit,
        Transient,
        Permanent,
        Stable
    }
}
