/*
 * Holds the data types of a location search. The spec gives the target, search area, budgets and
 * health floor, and checks its own limits. The observation is refilled by the executor at every
 * step. The snapshot holds search progress and is saved and restored with the spec.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FindLocationSpec
    {
        public const int MaximumText = 96;
        public const int MaximumAliases = 8;

        public string Location = "";
        public string Display = "";
        public readonly List<string> Aliases = new List<string>();
        public ObservedPlaceKind PlaceKind = ObservedPlaceKind.DungeonEntrance;
        public uint BiomeMask;

        public int MinCenterDistance;
        public int MaxCenterDistance;

        public float BaseX;
        public float BaseZ;
        public float MaxRadius = 600f;
        public float SafeRadius = 300f;
        public bool FarTravelRight;

        public double MaxSeconds = 1800.0;
        public float MaxPathMeters = 3000f;
        public int MaxDwells = 120;
        public float CellMeters = 40f;

        public bool AllowNight;
        public bool ReturnAfterFound;
        public float MinimumHealth = 0.6f;

        /// <summary>
        /// Checks run in order, and the first failure returns a short reason. The comparisons are
        /// written negated so NaN fails too; for example, a NaN MaxRadius fails "radius".
        /// </summary>
        public bool Valid(out string reason)
        {
            reason = "";
            if (Location.Length == 0 || Location.Length > MaximumText)
            { reason = "location"; return false; }
            if (Aliases.Count > MaximumAliases) { reason = "aliases"; return false; }
            for (int i = 0; i < Aliases.Count; i++)
            {
                if (string.IsNullOrEmpty(Aliases[i]) || Aliases[i].Length > MaximumText)
                { reason = "alias"; return false; }
            }
            if (float.IsNaN(BaseX) || float.IsNaN(BaseZ) || float.IsInfinity(BaseX) || float.IsInfinity(BaseZ))
            { reason = "base"; return false; }
            // The spec's default radii already satisfy the 40-metre floors checked here.
            if (!(MaxRadius >= 40f) || !(MaxRadius <= 10000f)) { reason = "radius"; return false; }
            if (!(SafeRadius >= 40f) || !(SafeRadius <= MaxRadius)) { reason = "safe radius"; return false; }
            if (!(CellMeters >= 24f) || !(CellMeters <= 60f)) { reason = "cell"; return false; }
            if (double.IsNaN(MaxSeconds) || MaxSeconds < 60.0 || !(MaxPathMeters >= 100f) || MaxDwells < 1 || MaxDwells > 2000)
            { reason = "budget"; return false; }
            if (MinCenterDistance < 0 || MaxCenterDistance < 0)
            { reason = "distance band"; return false; }
            // A MaxCenterDistance of zero means no upper bound here. For example, min 500 with max
            // 0 passes.
            if (MaxCenterDistance != 0 && MaxCenterDistance < MinCenterDistance)
            { reason = "distance band"; return false; }
            // Health must lie in [0, 1). A value of 1 fails.
            if (!(MinimumHealth >= 0f) || !(MinimumHealth < 1f)) { reason = "health"; return false; }
            if (!ObservedPlaceRules.ValidKind(PlaceKind)) { reason = "kind"; return false; }
            return true;
        }

        /// <summary>
        /// Without far travel the search stays within the smaller radius. For example, MaxRadius
        /// 2000 with SafeRadius 300 gives 300.
        /// </summary>
        public float EffectiveRadius { get { return FarTravelRight ? MaxRadius : Math.Min(MaxRadius, SafeRadius); } }
    }

    /// <summary>
    /// The defaults describe a healthy body that holds the executor lease, with no warnings.
    /// </summary>
    public sealed class FindLocationObservation
    {
        public float Dt;
        public double Now;
        public float X, Y, Z;
        public bool Dead;
        public bool InInterior;
        public float Health = 1f, Stamina = 1f;
        public bool InCombat, Danger, Night, BadWeather, Freezing;
        public bool Executor = true;
        public bool NoRight, PathBlocked, LongTravel;
        public Func<float, float, bool> Loaded;
        public ObservedPlaceBook Book;
        public long NowTicks;
        public IFindKnownMap Map;
        public IKnownBiomeSource Biomes;
        public int ObserverPasses;
        public uint BiomeHere;
    }

    /// <summary>
    /// Saved between sessions. Searched lists visited cells, and Skipped and OwnBiomes attach a
    /// value to each cell.
    /// </summary>
    public sealed class FindLocationSnapshot
    {
        public FindStage Stage;
        public FindStop Stop;
        public FindAsk Ask;
        public double Elapsed, DwellElapsed;
        public float PathMeters;
        public int Dwells, Attempts, BlockedStreak, Passes, NightSeconds;

        public float StartX, StartY, StartZ;
        public float TargetX, TargetZ;
        public bool HaveTarget;
        public long TargetCell;
        public int FoundPlaceId;
        public float FoundX, FoundY, FoundZ;
        public bool FoundGivenByPlayer;
        public int TotalCells;
        public List<long> Searched = new List<long>();
        public List<KeyValuePair<long, byte>> Skipped = new List<KeyValuePair<long, byte>>();
        public List<KeyValuePair<long, uint>> OwnBiomes = new List<KeyValuePair<long, uint>>();
    }
}
