/*
 * Enumerates map marker categories; None is zero, then Food, Resource, Danger and Death.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum MapMarkerCategory
    {
        None,
        Food,
        Resource,
        Danger,
        Death
    }
}
