/*
 * Byte-sized sort step; Done is an alias of Finished, and both are zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestSortStepKind : byte
    {
        Finished,
        Walk,
        Tidy,
        Take,
        Put,
        Done = Finished
    }
}
