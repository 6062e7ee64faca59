/*
 * Byte-backed support kinds: None at zero, then Heal, Summon and Buff.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PlaybookSupport : byte
    {
        None,
        Heal,
        Summon,
        Buff
    }
}
