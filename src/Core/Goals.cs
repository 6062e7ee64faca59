/*
 * Plain data rows describe how goals can be met: a source row records one route's kind, origin,
 * yield, cost and requirements, and a coverage row sums up a goal's state, route count and best
 * route kind. A static fishing table pairs each fish name with its bait and the biomes where it is
 * found, and is searched linearly by exact name.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One way to obtain what a goal needs, with its cost and yield.</summary>
    public sealed class GoalSourceRow
    {
        public RouteKind Kind;
        /// <summary>
        /// String fields start as empty strings so that code such as ToString can read their Length
        /// without a null check; setting one to null would make ToString throw.
        /// </summary>
        public string    Source = "";
        public string    Via = "";
        public double    Yield;
        public double    Cost;
        public string    Tool = "";
        public string    Station = "";
        public string    Key = "";
        public string    DoorKey = "";
        public System.Collections.Generic.List<string> Inputs = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Locations = new System.Collections.Generic.List<string>();
        public bool   Complete;
        public bool   NoKnownPlace;
        public bool   Dungeon;
        public int    Biomes;
        public int    Tier;
        public int    ToolTier;
        public int    StationLevel;

        /// <summary>
        /// Via is appended only when it is not empty, and Yield is written with at most two
        /// decimals in invariant culture, so a yield of 2.5 always prints as "y=2.5" whatever the
        /// machine's locale.
        /// </summary>
        public override string ToString()
            => Kind + ":" + Source + (Via.Length > 0 ? "@" + Via : "") + " y=" + Yield.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>How well one goal is covered, and why not when it is not.</summary>
    public sealed class GoalCoverageRow
    {
        public string        Id = "";
        public GoalCoverage  State;
        public string        Reason = "";
        public int           Routes;
        /// <summary>
        /// Nullable, so a row can hold no best route kind.
        /// </summary>
        public RouteKind?    Best;
    }

    /// <summary>
    /// Each fish with the bait it takes to bite and the biomes where it is found.
    /// </summary>
    public static class FishingSources
    {
        public const string Rod = "FishingRod";

        public readonly struct Row
        {
            public string Fish  { get; }
            public string Bait  { get; }
            /// <summary>
            /// A flag set, so one fish can live in several biomes, combined with bitwise OR.
            /// </summary>
            public KbBiome Biomes { get; }
            public Row(string fish, string bait, KbBiome biomes) { Fish = fish; Bait = bait; Biomes = biomes; }
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, and the first matching row wins. On a miss, row
        /// is default, so its Fish and Bait are null.
        /// </summary>
        public static bool TryGet(string fish, out Row row)
        {
            foreach (Row c in Rows) if (string.Equals(c.Fish, fish, StringComparison.Ordinal)) { row = c; return true; }
            row = default;
            return false;
        }

        /// <summary>
        /// Baits are not unique across fish: FishingBaitOcean serves Fish3, Fish8 and Fish12, so a
        /// bait cannot be used to look up a single fish.
        /// </summary>
        public static readonly Row[] Rows =
        {
            new Row("Fish1", "FishingBait",       KbBiome.Meadows | KbBiome.BlackForest | KbBiome.Plains),
            new Row("Fish2", "FishingBaitForest", KbBiome.Meadows | KbBiome.BlackForest | KbBiome.Plains),
            new Row("Fish3", "FishingBaitOcean",  KbBiome.Ocean),
            new Row("Fish4_cave", "FishingBaitCave", KbBiome.Mountain),
            new Row("Fish5", "FishingBaitForest", KbBiome.BlackForest),
            new Row("Fish6", "FishingBaitSwamp",  KbBiome.Swamp),
            new Row("Fish7", "FishingBaitPlains", KbBiome.Plains),
            new Row("Fish8", "FishingBaitOcean",  KbBiome.Ocean),
            new Row("Fish9", "FishingBaitMistlands", KbBiome.Mistlands),
            new Row("Fish10","FishingBaitDeepNorth", KbBiome.DeepNorth),
            new Row("Fish11","FishingBaitAshlands",  KbBiome.AshLands),
            new Row("Fish12","FishingBaitOcean",  KbBiome.Ocean | KbBiome.Mistlands),
        };
    }
}
