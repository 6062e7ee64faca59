/*
 * Byte-sized next action of a charcoal job; None is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CharcoalActionKind : byte
    {
        None,
        Finished,
        Blocked,
        Wait,
        Collect,
        AskChest,
        Store,
        AskKiln,
        Gather,
        Feed
    }
}
