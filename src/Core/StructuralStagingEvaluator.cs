using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class ArchStructuralResult
    {
        public bool Available;
        public bool Preliminary = true;
        public StructureVerdict Verdict = StructureVerdict.Unknown;
        public double MeanRatio;
        /// <summary>
        /// Starts at positive infinity so the first ratio seen replaces it. With none it stays
        /// there, and a Stable result then reads Margin01 as 1.
        /// </summary>
        public double MinRatio = double.PositiveInfinity;
        public int Failing;
        public string FirstFailingId = "";
        public string FirstFailingPrefab = "";
        public int UnknownPieces;
        public StructureReason FirstReason;
        public int FactsSatisfied;
        public int FactsTotal;
        public StructureReport Report;
        public int Reinforcements;

        public readonly List<StructureSuggestion> Unresolved = new List<StructureSuggestion>();
        public readonly List<ArchStationRoof> StationRoofs = new List<ArchStationRoof>();

        /// <summary>
        /// Requires Available, so a Stable verdict on an unavailable result still reads as not
        /// stable.
        /// </summary>
        public bool Stable { get { return Available && Verdict == StructureVerdict.Stable; } }

        // Whether the report holds any enclosure fact at all.
        public bool HasShelterFact
        {
            get { return Report != null && Report.Facts.Any(f => f.Kind == StructureFactKind.Enclosure); }
        }

        // ALL enclosure facts satisfied, not ANY. Vacuous (no enclosure fact) → false.
        public bool Shelter
        {
            get
            {
                return HasShelterFact && Report.Facts.Where(f => f.Kind == StructureFactKind.Enclosure).All(f => f.Satisfied);
            }
        }

        // Vacuous (no station in the plan) → true.
        public bool AllStationsRoofed { get { return StationRoofs.All(s => s.Satisfied); } }

        // Headroom of the weakest piece, capped and scaled into 0..1.
        // Zero unless the verdict is definitely Stable.
        public double Margin01
        {
            get
            {
                // A ratio of 1.30 or less gives 0 and 4.00 or more gives 1. A minimum ratio of
                // 2.65 gives (2.65 - 1.30) / 2.70 = 0.5.
                return Stable
                    ? Math.Max(0, Math.Min(1, (Math.Min(MinRatio, 6) - 1.30f) / (4.00f - 1.30f)))
                    : 0;
            }
        }
    }

    // The roof-shelter claim of one roof-capable station.
    public sealed class ArchStationRoof
    {
        public int PieceIndex;
        public string Prefab = "";
        public ArchRole Role;
        public bool Satisfied;

        public double Cover;

        public string Reason = "";
    }
}
