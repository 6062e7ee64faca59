/*
 * Byte-sized phase of a charcoal job, from None at zero through Blocked last.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CharcoalPhase : byte
    {
        None,
        Planning,
        Gathering,
        Feeding,
        Burning,
        Collecting,
        Storing,
        Done,
        Cancelled,
        Blocked
    }
}
