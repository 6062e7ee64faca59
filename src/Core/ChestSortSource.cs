/*
 * Byte-sized source of a chest's category; None is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestSortSource : byte
    {
        None,
        Claimed,
        Label,
        Contents,
        Sign
    }
}
