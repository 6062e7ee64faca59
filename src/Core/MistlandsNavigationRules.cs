using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Beating a cliff: walk, jump, drop, go round it, or refuse.</summary>
    public struct CliffDecision
    {
        public CliffMove Move;
        public CliffWhy Why;
        /// <summary>
        /// Prints, for example, Walk or Detour/TooHigh; Why is left out when it is None.
        /// </summary>
        public override string ToString() { return Move + (Why == CliffWhy.None ? "" : "/" + Why); }
    }
    public static class MistlandsNavigationRules
    {
        public const float PlayerFallDamageStart = 4f;
        public const float PlayerFallDamageSpan = 16f;
        public const float PlayerFallDamageMax = 100f;

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        public static float PlayerFallDamage(float height)
        {
            // NaN and infinite heights return 0 rather than a damage value, so callers reject them
            // first, as Climb and Descend do.
            if (!Finite(height) || height <= PlayerFallDamageStart)
            {
                return 0f;
            }
            // Worked example: 4 m and below take 0; 12 m gives (12 − 4) / 16 × 100 = 50; 20 m and
            // above is capped at 100.
            return Math.Min(1f, (height - PlayerFallDamageStart) / PlayerFallDamageSpan) * PlayerFallDamageMax;
        }

        /// <summary>Going into the mist: worn Demister, or one in the bag to equip.</summary>
        public static MistStep InMist(bool wispLightWorn, bool wispLightInBag)
        {
            // A worn light wins; a carried one means equip first; having neither is refused.
            if (wispLightWorn)
            {
                return MistStep.Go;
            }
            return wispLightInBag ? MistStep.EquipWispLight : MistStep.Refuse;
        }

        /// <summary>Going into the mist from read-only gear facts. Unknown gear is never allowed in.</summary>
        public static MistStep InMist(in BiomeGearFacts f)
        {
            if (f.Known)
            {
                return InMist(f.WispLightWorn, f.WispLightInBag);
            }
            return MistStep.Refuse;
        }

        public static bool IsWispLight(string item)
        {
            return string.Equals(item, "Demister", StringComparison.Ordinal);
        }

        public static bool IsMistlandsCliff(string prefab)
        {
            return ObstacleClassifier.IsMistlandsCliffName(prefab);
        }

        /// <summary>How to get UP an obstacle this tall: walk, jump, or round it.</summary>
        /// <remarks>Up to 0.35 m is walking; a usable jump link clears up to 1.3 m.</remarks>
        public static CliffDecision Climb(float rise, JumpLinkVerdict link, bool detourExists, float detourExtraMeters, float detourBudgetMeters)
        {
            // A negative or non-finite rise is treated as unknown, never walked.
            if (!Finite(rise) || rise < 0f)
            {
                return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.Unknown);
            }
            if (rise <= 0.35f)
            {
                return new CliffDecision { Move = CliffMove.Walk };
            }
            // The 1.3 m jump applies only to a Usable link; a 1 m rise without one goes round as
            // TooHigh.
            if (link == JumpLinkVerdict.Link && rise <= 1.3f)
            {
                return new CliffDecision { Move = CliffMove.JumpLink };
            }
            return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.TooHigh);
        }

        /// <summary>How to get DOWN an obstacle this tall: keep walking, drop, or round it.</summary>
        public static CliffDecision Descend(float drop, bool detourExists, float detourExtraMeters, float detourBudgetMeters)
        {
            if (!Finite(drop) || drop < 0f)
            {
                return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.Unknown);
            }
            if (MovementTerrainRules.DropWalkable(drop))
            {
                return new CliffDecision { Move = CliffMove.Walk };
            }
            // PlayerFallDamage is zero only up to 4 m. A drop is taken only when it is at most 4 m
            // and the terrain rules do not forbid it; deeper drops go round as TooDeep.
            if (!MovementTerrainRules.DropForbidden(drop) && PlayerFallDamage(drop) <= 0f)
            {
                return new CliffDecision { Move = CliffMove.Drop };
            }
            return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.TooDeep);
        }
        /// <summary>A drop on a path that needs it, taken only when the landing is safe or walkable.</summary>
        public static CliffDecision Descend(float drop, bool detourExists, float detourExtraMeters,
            float detourBudgetMeters, bool pathNeedsIt, bool landingSafe)
        {
            if (!Finite(drop) || drop < 0f)
            {
                return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.Unknown);
            }
            // With an unsafe landing only a walkable step goes ahead; anything taller goes round
            // or is refused as Unknown, even when the path needs it.
            if (!landingSafe && !MovementTerrainRules.DropWalkable(drop))
            {
                return Round(detourExists, detourExtraMeters, detourBudgetMeters, CliffWhy.Unknown);
            }
            var base_ = Descend(drop, detourExists, detourExtraMeters, detourBudgetMeters);
            // Past this check the base answer was detour or refuse. pathNeedsIt then overrides
            // only a terrain-forbidden drop, and deeper drops keep the base answer.
            if (base_.Move == CliffMove.Walk || base_.Move == CliffMove.Drop || !pathNeedsIt)
            {
                return base_;
            }
            // The way needs this height: drop up to 4 m, where no fall damage is taken.
            return drop <= PlayerFallDamageStart
                && PlayerFallDamage(drop) <= 0f
                ? new CliffDecision { Move = CliffMove.Drop }
                : base_;
        }

        /// <summary>What obstacle a cliff of this height is, for location lines.</summary>
        public static ObstacleKind CliffKind(float height)
        {
            return ObstacleClassifier.CliffKind(height);
        }

        private static CliffDecision Round(bool detourExists, float extra, float budget, CliffWhy why)
        {
            // A detour needs a known path whose extra length is finite, non-negative and within a
            // finite budget. For example, 30 m extra against a 25 m budget is refused. Why is kept
            // either way so the line can explain it.
            if (detourExists && Finite(extra) && extra >= 0f && Finite(budget) && extra <= budget)
            {
                return new CliffDecision { Move = CliffMove.Detour, Why = why };
            }
            return new CliffDecision { Move = CliffMove.Refuse, Why = why };
        }
    }
}
