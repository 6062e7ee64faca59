/*
 * Byte-sized kind of the next chain action; None is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChainActionKind : byte
    {
        None,
        Wait,
        Pause,
        Finish,
        Take,
        Smelt,
        Harvest,
        Gather,
        Craft
    }
}
