/*
 * A zero mask allows any biome; otherwise the biome must share a bit with it.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BuildingBiomeRule
    {
        public static bool PieceAllowedIn(int pieceOnlyInBiomeMask, int biome)
        {
            return pieceOnlyInBiomeMask == 0 || (biome & pieceOnlyInBiomeMask) != 0;
        }
    }
}
