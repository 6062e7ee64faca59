/*
 * Supplies the biome at a world x, z from the game's world generator as an unsigned number, or 0
 * when no generator exists.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using Altarex.Valheim.LivingCompanion.Core;

    internal sealed class GameBiomeSource : IKnownBiomeSource
    {
        internal static readonly GameBiomeSource Instance = new GameBiomeSource();

        public uint BiomeAt(float x, float z)
        {
            return WorldGenerator.instance != null
                ? (uint)WorldGenerator.instance.GetBiome(x, z, 0.02f, false)
                : 0U;
        }
    }
}
