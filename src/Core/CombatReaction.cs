/*
 * Byte-sized combat reaction; Block is zero and so the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CombatReaction : byte
    {
        Block,
        Parry,
        Dodge,
        Step,
        Swing,
        Accept
    }
}
