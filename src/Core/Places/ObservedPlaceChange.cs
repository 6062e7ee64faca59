/*
 * Enumerates observed place changes: None at zero, then Rejected, Added, Unchanged, Upgraded,
 * Refreshed.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceChange
    {
        None,
        Rejected,
        Added,
        Unchanged,
        Upgraded,
        Refreshed
    }
}
