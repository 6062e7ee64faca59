/*
 * Byte-sized defence choice; Dodge is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum DefenseChoice : byte
    {
        Dodge,
        Block,
        Retreat,
        Attack,
        Step,
        Accept,
        BlockThenDodge
    }
}
