/*
 * Byte-sized reason feeding a kiln is refused; None is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CharcoalFeedRefusal : byte
    {
        None,
        Unsupported,
        NotConvertible,
        NothingWanted,
        ProtectedInput,
        NoInput,
        KilnFull
    }
}
