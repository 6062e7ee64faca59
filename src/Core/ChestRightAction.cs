/*
 * Byte-sized chest right action; Take is an alias sharing Grant's value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestRightAction : byte
    {
        None,
        Forbid,
        Deposit,
        Grant,
        Take = Grant
    }
}
