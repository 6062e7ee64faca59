/*
 * Byte-sized result of merging chest rights: ok, widen, or too many.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestRightMergeVerdict : byte
    {
        Ok,
        Widen,
        TooMany
    }
}
