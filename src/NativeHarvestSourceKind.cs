/*
 * Declares an internal int-backed enum of eight source kinds; Tree is zero and Sack is seven.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal enum NativeHarvestSourceKind
    {
        Tree,
        Log,
        TreeDestructible,
        MineRock,
        MineRock5,
        Deposit,
        DepositShell,
        Sack
    }
}
