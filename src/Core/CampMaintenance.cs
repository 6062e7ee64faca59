using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Checks a remembered camp against what stands in the world: intact, damaged or gone.
    //   A piece counts as standing when a piece of the same prefab stands at its own spot
    //   within a small tolerance, so a piece that has slipped is missing.
    public static class CampMaintenance
    {
        public const float HorizontalTolerance = 0.3f;
        public const float VerticalTolerance = 0.6f;

        /// <summary>
        /// Each expected piece must find its own standing piece, so two expected pieces of one
        /// prefab at one spot need two standing pieces. Duplicates in the expected list are each
        /// checked.
        /// </summary>
        public static List<ArchWorldPiece> Missing(IEnumerable<ArchWorldPiece> expected,
            IEnumerable<CampStandingPiece> standing)
        {
            // A working copy, so that a standing piece matched once is taken out and cannot count
            // for a second expected piece.
            List<CampStandingPiece> left = standing.ToList();
            List<ArchWorldPiece> missing = new List<ArchWorldPiece>();
            foreach (ArchWorldPiece piece in expected)
            {
                // The first standing piece within tolerance is taken, not the nearest. Height gets
                // the looser tolerance, so a piece 0.5 above its spot still counts but one 0.4 off
                // sideways does not.
                int found = left.FindIndex(s => s.Prefab == piece.Prefab
                    && Math.Abs(s.X - piece.X) <= HorizontalTolerance
                    && Math.Abs(s.Z - piece.Z) <= HorizontalTolerance
                    && Math.Abs(s.Y - piece.Y) <= VerticalTolerance);
                if (found >= 0)
                    left.RemoveAt(found);
                else
                    missing.Add(piece);
            }
            return missing;
        }

        public static int CountStanding(IEnumerable<ArchWorldPiece> expected,
            IEnumerable<CampStandingPiece> standing)
        {
            // Duplicates count on both sides. For example, 10 expected with 3 missing gives 7.
            return expected.Count() - Missing(expected, standing).Count;
        }

        // The verdict on a camp.
        //   Without its bench the camp is gone.
        public static CampCondition Assess(IReadOnlyCollection<ArchWorldPiece> expected,
            IEnumerable<CampStandingPiece> standing, bool benchStands)
        {
            // The bench is checked first, so a camp whose bench has fallen is gone even when every
            // other piece stands.
            if (!benchStands)
                return CampCondition.Gone;
            return Missing(expected, standing).Count == 0
                ? CampCondition.Intact
                : CampCondition.Damaged;
        }

        // The camp parts whose stages stand whole.
        public static CampParts PartsStanding(IEnumerable<CampPhase> phases)
        {
            CampParts standing = CampParts.None;
            // The forge roof and fire roof start as whole, so a plan without those stages loses
            // nothing. The forge starts as not up and counts only when its stage is listed and
            // whole.
            bool forgeUp = false, roofUp = true, fireRoofUp = true;
            foreach (CampPhase phase in phases)
            {
                // A stage with no pieces wanted is never whole. If a kind appears twice, the last
                // stage of that kind decides its flag.
                bool whole = phase.Pieces > 0 && phase.Standing >= phase.Pieces;
                if (phase.Kind == CampPhaseKind.Forge)
                    forgeUp = whole;
                else if (phase.Kind == CampPhaseKind.ForgeRoof)
                    roofUp = whole;
                else if (phase.Kind == CampPhaseKind.FireRoof)
                    fireRoofUp = whole;
                if (!whole)
                    continue;
                // Forge, forge roof and fire roof stages have no case here. The forge is settled
                // after the loop.
                switch (phase.Kind)
                {
                    case CampPhaseKind.Bench:
                        standing |= CampParts.Bench;
                        break;
                    case CampPhaseKind.Shelter:
                        standing |= CampParts.Roof;
                        break;
                    case CampPhaseKind.Fire:
                        standing |= CampParts.Fire;
                        break;
                    case CampPhaseKind.Chest:
                        standing |= CampParts.Chest;
                        break;
                    case CampPhaseKind.Bed:
                        standing |= CampParts.Bed;
                        break;
                    case CampPhaseKind.Torch:
                        standing |= CampParts.Torch;
                        break;
                    case CampPhaseKind.Smelter:
                        standing |= CampParts.Smelter;
                        break;
                }
            }
            // The forge counts only together with its roof; a fire whose roof is not whole does not count.
            if (forgeUp && roofUp)
                standing |= CampParts.Forge;
            if (!fireRoofUp)
                standing &= ~CampParts.Fire;
            return standing;
        }

        // Whether a piece of this prefab belongs to the camp's layout at this spot.
        public static bool IsCampPose(IEnumerable<ArchWorldPiece> expected,
            string prefab, float x, float z)
        {
            // Unlike Missing, height is not compared, so a piece of the right prefab at any height
            // over the spot counts.
            return expected.Any(p => p.Prefab == prefab
                && Math.Abs(p.X - x) <= HorizontalTolerance
                && Math.Abs(p.Z - z) <= HorizontalTolerance);
        }

        // A human text for the number of missing pieces.
        public static string DamageText(int missing, bool english = false)
            => missing > 0 ? (english ? "parts missing: " : "не хватает частей: ") + missing : "";
    }
}
