using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Weighted soft score in 0 to 100. A rejected candidate never appears here: rejection is the hard gate's decision and a low score never overrules it.</summary>
    public sealed class ArchScore
    {
        public double Total;
        public double Symmetry, Alignment, Weather, Proportion, Material, Function, Structure, Cost;
        public bool Valid;
        /// <summary>The Structure term fell back to the adjacency proxy because no structural result was available.</summary>
        public bool StructurePreliminary;
        /// <summary>The eight terms in table order, for the gate's per-term spread.</summary>
        public double[] Terms => new[] { Symmetry, Alignment, Weather, Proportion, Material, Function, Structure, Cost };
        public static readonly string[] TermNames = { "symmetry", "alignment", "weather", "proportion", "material", "function", "structure", "cost" };
        public string Rejection = "";
    }

    public static class ArchScoring
    {
        /// <summary>Weights for the phase one axes.</summary>
        public const double WSymmetry = 0.12, WAlignment = 0.05, WWeather = 0.12, WProportion = 0.10;
        public const double WMaterial = 0.08, WFunction = 0.18, WStructure = 0.25, WCost = 0.10;
        /// <summary>The same weights summed, named so a change to one table cannot silently leave scoring percents out of 100.</summary>
        public static double WeightSum => WSymmetry + WAlignment + WWeather + WProportion + WMaterial + WFunction + WStructure + WCost;

        /// <summary>The window share target for a structure type.</summary>
        public static (double Min, double Max) WindowTarget(ArchKind kind)
        {
            switch (kind)
            {
                case ArchKind.SmallHouse: return (0.15, 0.45);
                case ArchKind.Hall: return (0.12, 0.40);
                case ArchKind.Workshop: return (0.20, 0.50);
                case ArchKind.Storehouse: return (0.0, 0.10);
                case ArchKind.Tower: return (0.0, 0.40);
                default: return (0.0, 1.0);
            }
        }

        public static ArchScore Score(ArchBlueprint bp, ArchFacts facts, ArchStructuralResult structure)
        {
            // Validity is copied from the facts; the score below is still computed either way.
            ArchScore s = new ArchScore { Valid = facts.Valid };
            if (!facts.Geometric)
            {
                // Precedence: a slot clash is reported before an overlap, and an overlap before
                // floating.
                s.Rejection = facts.SlotClashes > 0 ? "slot" : facts.BoxOverlaps > 0 ? "overlap" : "floating";
            }
            else if (!facts.Enclosed)
            {
                // Enclosure is only checked once the candidate is geometric, so at most one reason
                // is recorded.
                s.Rejection = facts.EdgesOpen > 0 ? "open_wall" : facts.RoofCellsOpen > 0 ? "open_roof" : "open_gable";
            }

            s.Symmetry = Clamp(facts.Symmetry);
            s.Alignment = Clamp(facts.GridAlignment);
            s.Proportion = Clamp(facts.Proportion);
            s.Material = Clamp(facts.MaterialCoherence);
            s.Function = Clamp(facts.Function);

            // A roof with nothing expected counts as fully covered; 3 open of 12 expected gives
            // 0.75.
            double roof = facts.RoofCellsExpected == 0 ? 1 : 1.0 - facts.RoofCellsOpen / (double)facts.RoofCellsExpected;
            // A window share inside the kind's target band scores full; outside it the term falls off as a Gaussian of width 0.15.
            (double min, double max) = WindowTarget(bp.Spec.Kind);
            double windows = 1;
            // Only these five kinds are judged on windows, and never without wall edges; any other
            // kind keeps 1.
            if (facts.WallEdges > 0 && (bp.Spec.Kind == ArchKind.SmallHouse || bp.Spec.Kind == ArchKind.Hall || bp.Spec.Kind == ArchKind.Workshop || bp.Spec.Kind == ArchKind.Storehouse || bp.Spec.Kind == ArchKind.Tower))
            {
                double ratio = facts.WindowRatio;
                // Example: a small house with no windows is 0.15 below its band, giving exp(-1),
                // about 0.37.
                windows = ratio < min ? Math.Exp(-Math.Pow((min - ratio) / 0.15, 2))
                    : ratio > max ? Math.Exp(-Math.Pow((ratio - max) / 0.15, 2))
                    : 1;
            }

            s.Weather = Clamp(0.6 * roof + 0.4 * windows);
            if (structure != null && structure.Available && structure.FactsTotal > 0)
            {
                // The share of structural facts met; it only enters when there is at least one
                // fact.
                double facts3 = (double)structure.FactsSatisfied / structure.FactsTotal;
                // With a shelter fact the weights are 40 percent own function, 30 facts, 30
                // shelter; otherwise half and half.
                s.Function = structure.HasShelterFact
                    ? Clamp(0.4 * s.Function + 0.3 * facts3 + (structure.Shelter ? 0.3 : 0.0))
                    : Clamp(0.5 * s.Function + 0.5 * facts3);
            }

            if (structure != null && structure.Available)
            {
                s.Structure = structure.Margin01;
            }
            else
            {
                s.StructurePreliminary = true;
                // Capped at half of a full score: depth 8 or less gives 0.5, depth 16 gives 0.25,
                // depth 24 or more gives 0.
                s.Structure = Clamp(1.0 - (facts.MaxLoadPathDepth - 8) / 16.0) * 0.5; // preliminary adjacency only
            }

            // One unit per square metre or less scores full; 3.5 gives 0.5; 6 or more gives 0.
            s.Cost = Clamp(1.2 - facts.CostPerSquareMetre / 5.0);
            // The weights sum to 1.00, so a candidate perfect on every term scores exactly 100.
            s.Total = 100.0 * (WSymmetry * s.Symmetry + WAlignment * s.Alignment + WWeather * s.Weather
                + WProportion * s.Proportion + WMaterial * s.Material + WFunction * s.Function
                + WStructure * s.Structure + WCost * s.Cost);
            return s;
        }

        private static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
