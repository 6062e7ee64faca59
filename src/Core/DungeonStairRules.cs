/*
 * Height rules for stair and ramp headings inside a dungeon. They say whether the goal needs up,
 * down or neither, whether the body is in the pit by the door, which height to aim for, and
 * whether a run of sampled heights along a heading is a usable climb or descent. The +1/-1/0 sign
 * from Wanted feeds Evaluate and ClimbOutWanted. HeadingAllowed and HeadingScore then filter
 * candidate headings and combine change with direction.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DungeonStairRules
    {
        public const float SampleMeters = 0.5f;
        public const float MaxRisePerSample = 0.6f;
        public const float MinNetChange = 0.45f;
        public const float MaxReversal = 0.3f;
        public const float MaxPlanChange = 3f;
        public const float MinTargetDelta = 0.8f;
        public const int MaxSamples = 10;
        public const int MinSamples = 3;
        public const float PitHeightMeters = 3.5f;
        public const float FarMinTargetDelta = 0.4f;
        public const float EngageMeters = 8f;
        public const float PitMeters = 15f;
        public const float FarGoalAheadMeters = 8f;
        public const float MinCosToGoal = 0.3f;
        public const float PitClimbMeters = 3f;

        /// <summary>
        /// Returns the sign of the needed height change, or 0 inside the dead band. Here 5 with
        /// target 5.5 gives 0 at the default 0.8 band but 1 with FarMinTargetDelta 0.4.
        /// </summary>
        public static int Wanted(float hereY, float targetY, float minDelta = MinTargetDelta)
        {
            float dy = targetY - hereY;
            if (float.IsNaN(dy) || float.IsInfinity(dy))
                return 0;
            if (dy >= minDelta)
                return 1;
            if (dy <= -minDelta)
                return -1;
            return 0;
        }

        /// <summary>
        /// Being in the pit requires a known floor, a position within 15 m flat of the door, and a
        /// height at most 3.5 m above that floor.
        /// </summary>
        public static bool InPit(float flatToDoor, float hereY, bool floorKnown, float floorY)
        {
            return floorKnown && !float.IsNaN(floorY) && !float.IsInfinity(floorY)
                && !float.IsNaN(hereY) && !float.IsInfinity(hereY)
                && !float.IsNaN(flatToDoor) && flatToDoor <= PitMeters
                && hereY <= floorY + PitHeightMeters;
        }

        /// <summary>
        /// A non-finite pivot passes through unchanged, and a known floor wins. Otherwise the
        /// current height is kept when it lies 0.8 m above to 2.5 m below the pivot. With pivot 10,
        /// here 10.5 gives 10.5 and here 12 gives 10.
        /// </summary>
        public static float DoorGoalHeight(float hereY, float pivotY, bool floorKnown, float floorY)
        {
            if (float.IsNaN(pivotY) || float.IsInfinity(pivotY))
                return pivotY;
            if (floorKnown && !float.IsNaN(floorY) && !float.IsInfinity(floorY))
                return floorY;
            float above = hereY - pivotY;
            if (!float.IsNaN(above) && !float.IsInfinity(above)
                && above <= MinTargetDelta && above >= -DungeonApproachRules.StandBelowMeters)
                return hereY;
            return pivotY;
        }

        /// <summary>
        /// Needs more than 3 heights and scans at most 10 steps from the first. It stops at a
        /// non-finite value, a jump over 0.6 m between neighbours, a net change past 3 m, or a slip
        /// over 0.3 m back from the best. Net is multiplied by wanted, so a descent counts as
        /// positive when wanted is -1. Heights 0, 0.2, 0.4, 0.6, 0.5 with wanted 1 give best 0.6 at
        /// sample 3, passing both minimums.
        /// </summary>
        public static bool Evaluate(IReadOnlyList<float> heights, int wanted,
            out int samples, out float change)
        {
            samples = 0;
            change = 0;
            if (heights == null || wanted == 0 || heights.Count <= MinSamples)
                return false;
            float start = heights[0];
            if (float.IsNaN(start) || float.IsInfinity(start))
                return false;
            float best = 0;
            int at = 0;
            int last = Math.Min(heights.Count - 1, MaxSamples);
            for (int i = 1; i <= last; i++)
            {
                float up = heights[i];
                if (float.IsNaN(up) || float.IsInfinity(up)
                    || Math.Abs(up - heights[i - 1]) > MaxRisePerSample)
                    break;
                float net = (up - start) * wanted;
                if (net > MaxPlanChange || net < best - MaxReversal)
                    break;
                // Using >= lets an equal later value move at forward, so ties report the farthest
                // sample.
                if (net >= best)
                {
                    best = net;
                    at = i;
                }
            }
            if (best < MinNetChange || at < MinSamples)
                return false;
            samples = at;
            change = best;
            return true;
        }

        /// <summary>
        /// A far goal skips the direction test; otherwise the heading must be within about 72.5
        /// degrees of the target.
        /// </summary>
        public static bool HeadingAllowed(float cosToTarget, bool farGoal)
        {
            return farGoal || cosToTarget >= MinCosToGoal;
        }

        public static bool FarGoalWanted(int wanted)
        {
            return wanted > 0;
        }

        public static int ClimbOutWanted(int wanted, bool walkingHome,
            float hereY, bool floorKnown, float floorY)
        {
            // While walking home and less than 3 m above a known floor, any non-upward wish
            // becomes 1. At 2 m over the floor, wanted -1 gives 1.
            if (wanted > 0 || !walkingHome || !floorKnown)
                return wanted;
            if (float.IsNaN(hereY) || float.IsInfinity(hereY)
                || float.IsNaN(floorY) || float.IsInfinity(floorY))
                return wanted;
            return hereY - floorY < PitClimbMeters ? 1 : wanted;
        }

        /// <summary>
        /// Change 0.6 with a heading straight at the target scores 0.6 + 1.5 = 2.1.
        /// </summary>
        public static float HeadingScore(float change, float cosToTarget)
        {
            return change + 1.5f * cosToTarget;
        }
    }
}
