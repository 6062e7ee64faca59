using System;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    [Flags]
    public enum KbBiome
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
        All = 895
    }
}
