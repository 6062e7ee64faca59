/*
 * Byte-sized state of a charcoal return; None is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CharcoalReturn : byte
    {
        None,
        Ready,
        Verified,
        IdlePartial,
        NotYet
    }
}
