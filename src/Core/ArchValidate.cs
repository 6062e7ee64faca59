/*
 * Collects the measured results of checking a building blueprint: geometry counts, open enclosure
 * counts, appearance scores, cost, and a list of keyed checks. ArchCheck records one keyed check
 * with whether it passed and its weight. ArchFacts holds those checks beside the counters and
 * derives pass flags from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core {
    public sealed class ArchCheck {
        public string Key = "";
        public bool Satisfied;
        public double Weight;

        public ArchCheck(string key, bool satisfied, double weight) {
            Key = key;
            Satisfied = satisfied;
            Weight = weight;
        }
    }

    public sealed class ArchFacts {
        // Geometry.
        public int PieceCount;
        public int SlotClashes;
        public int BoxOverlaps;
        public readonly List<string> OverlapSamples = new List<string>();
        public int Floating;
        public int MaxLoadPathDepth;

        // Enclosure: open wall edges, roof cells and gable columns.
        public int EdgesExpected;
        public int EdgesOpen;
        public int RoofCellsExpected;
        public int RoofCellsOpen;
        public int GableColumnsExpected;
        public int GableColumnsOpen;

        public int Doors;
        public int Windows;
        public int WallEdges;
        public double WindowRatio;
        /// <summary>
        /// Symmetry, Proportion and the three scores further down start at 1 rather than 0, and
        /// EntranceReachable starts true, so they keep those values unless something sets them.
        /// </summary>
        public double Symmetry = 1;
        public double Proportion = 1;
        public double CostUnits;
        public double CostPerSquareMetre;
        public double UsableAreaM2;
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
        public double AspectRatio;
        public bool EntranceCentred;
        public bool EntranceReachable = true;
        public ArchFamily DominantFamily;
        public int FamiliesUsed;

        public readonly List<ArchCheck> Checks = new List<ArchCheck>();
        public readonly HashSet<string> Stations = new HashSet<string>(StringComparer.Ordinal);

        public double MaterialCoherence = 1;
        public double GridAlignment = 1;
        public double Function = 1;

        /// <summary>
        /// Geometric needs all three geometry counters at zero, Enclosed needs all three open
        /// counts at zero, and Valid needs both, so one floating piece or one open roof cell makes
        /// Valid false.
        /// </summary>
        public bool Geometric { get { return SlotClashes == 0 && BoxOverlaps == 0 && Floating == 0; } }
        public bool Enclosed { get { return EdgesOpen == 0 && RoofCellsOpen == 0 && GableColumnsOpen == 0; } }
        public bool Valid { get { return Geometric && Enclosed; } }

        /// <summary>
        /// Keys may repeat in Checks. Has is true when any entry with the key passed and Missing
        /// when any failed, so a duplicated key can make both true, and an absent key makes both
        /// false.
        /// </summary>
        public bool Has(string key) { return Checks.Any(c => c.Key == key && c.Satisfied); }
        public bool Missing(string key) { return Checks.Any(c => c.Key == key && !c.Satisfied); }
    }
}
