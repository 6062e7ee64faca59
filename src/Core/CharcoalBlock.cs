/*
 * Byte-sized reason a charcoal job is blocked; None is zero and the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CharcoalBlock : byte
    {
        None,
        Inconsistent,
        Budget,
        Overweight,
        KilnForbidden,
        KilnUnsupported,
        NoKiln,
        NoSource,
        NoProgress,
        NoInput
    }
}
