/*
 * Byte-sized step through chest labels: none, next, or previous.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestLabelPadStep : byte
    {
        None,
        Next,
        Previous
    }
}
