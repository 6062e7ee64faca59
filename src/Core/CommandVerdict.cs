/*
 * Byte-sized verdict on a command; Accepted is zero, so a default verdict reads Accepted.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CommandVerdict : byte
    {
        Accepted,
        InvalidInput,
        Forbidden,
        Stale,
        Duplicate,
        NeedsOwnerConfirmation,
        OwnerPriority,
        FlipFlop,
        Private
    }
}
