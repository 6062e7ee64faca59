/*
 * Declares the reasons a structure check can fail, biome bit flags, piece roles, and fixed
 * contract constants for the structure model.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum StructureReason
    {
        None,
        Floating,
        BelowMinimumSupport,
        BelowSafetyMargin,
        UnknownPrefab,
        InvalidPose,
        GroundOnlyViolated,
        SupportersCollapse,
        NeedsRoof,
        NeedsOpenSky,
    }

    /// <summary>
    /// Values are powers of two with 128 unused. They match SurvivalBiome and TripWeatherBiome bit
    /// for bit, so a cast between these enums keeps each biome.
    /// </summary>
    [Flags]
    public enum StructureBiome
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

    public enum StructureRole
    {
        Unknown,
        /// <summary>
        /// Other is an alias of Unknown; both are 0, so the two names compare equal.
        /// </summary>
        Other = Unknown,
        Foundation,
        Pillar,
        Beam,
        Wall,
        Floor,
        Roof,
        Stairs,
        Door,
        Fence,
        Station,
        Fireplace,
        Bed,
        Container,
        Decor,
        Bridge,
    }

    /// <summary>
    /// DefaultSafetyMargin 1.3 and DefaultMaximumSuggestions 8 are compile-time constants. They are
    /// copied into any other assembly that uses them when that assembly is built.
    /// </summary>
    public static class StructureContract
    {
        public const int Version = 1;
        /// <summary>The exact game build the bundled support/thickness laws were measured against.</summary>
        public const string GameBuild = "1.0.17";
        public const float DefaultSafetyMargin = 1.3f;
        public const int DefaultMaximumSuggestions = 8;
    }
}
