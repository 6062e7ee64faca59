/*
 * Byte-backed choice of base: None (0), SavedHome or Here.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HomeBase : byte
    {
        None = 0,
        SavedHome = 1,
        Here = 2,
    }
}
