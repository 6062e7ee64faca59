/*
 * Byte-sized commander role, from None at zero up to Owner.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CommanderRole : byte
    {
        None,
        Guest,
        Trusted,
        Owner
    }
}
