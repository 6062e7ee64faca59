/*
 * Byte-sized reason a chest is skipped during sorting; None is zero, and each other value names
 * one cause, such as range or rights.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestSortSkip : byte
    {
        None,
        Invalid,
        Vehicle,
        WorldLoot,
        NotPlayerBuilt,
        NotLoaded,
        NotOwner,
        InUse,
        ForeignWard,
        NoAccess,
        KeepSign,
        Unreadable,
        TooFar,
        Hidden,
        NoRight,
        Rule
    }
}
