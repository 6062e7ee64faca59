/*
 * Declares survival biome flags, the needs a companion can act on, and a three-level risk scale
 * running from Acceptable to Lethal.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    [Flags]
    public enum SurvivalBiome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    /// <summary>
    /// None is the zero default; InvalidState sits beside it as a need of its own.
    /// </summary>
    public enum SurvivalNeed
    {
        None,
        InvalidState,
        EscapeWater,
        EscapeHazard,
        SeekWarmth,
        Recover,
        SeekShelter,
        PrepareFood,
        VerifyEnvironment,
        UnloadInventory,
    }

    public enum SurvivalRisk
    {
        Acceptable,
        Costly,
        Lethal,
    }
}
