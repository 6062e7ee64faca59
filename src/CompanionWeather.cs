/*
 * Decides whether wet, cold and freezing states apply, passing each actual state through
 * NoWetColdPolicy; freezing also asks NoWetColdRules whether the world generator's biome at the
 * position is frost.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Player-facing wet, cold and freezing decisions.</summary>
    internal static class CompanionWeather
    {
        internal static bool InFrostBiome(Vector3 at)
        {
            try
            {
                WorldGenerator worldGenerator = WorldGenerator.instance;
                // Without a world generator, no position counts as frost.
                if (worldGenerator == null)
                {
                    return false;
                }

                Heightmap.Biome biome = worldGenerator.GetBiomeSector(at, false).Biome;
                return NoWetColdRules.IsFrostBiome(biome == Heightmap.Biome.Mountain, biome == Heightmap.Biome.DeepNorth);
            }
            catch (System.Exception)
            {
                // A failed biome lookup also counts as not frost.
                return false;
            }
        }

        internal static bool Wet(bool actual) => NoWetColdPolicy.Wet(actual);

        internal static bool Cold(bool actual) => NoWetColdPolicy.Cold(actual);

        /// <summary>
        /// An actual false always yields false, and the biome lookup runs only when the policy is
        /// enabled.
        /// </summary>
        internal static bool Freezing(Vector3 at, bool actual) =>
            actual && NoWetColdPolicy.Freezing(NoWetColdPolicy.Enabled && InFrostBiome(at), actual);
    }
}
