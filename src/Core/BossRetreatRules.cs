/*
 * Plans where the companion retreats from a boss on the horizontal plane, avoiding the commander
 * and, when asked, staying inside the area loaded around the commander. That area is modelled as
 * 64-unit zones centred on multiples of 64; a zone counts as loaded when its centre lies within 64
 * of the commander on both axes. LoadedClearance measures how deep a point sits inside that area,
 * and RequiredClearance and TargetKeepsLoaded turn this into the pass test that BossSummonRetreat
 * also uses. Plan scores nine headings up to 90 degrees either side of directly away, then falls
 * back to shorter lengths, Hold or Edge.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BossRetreatRules
    {
        public const float CommanderClearance = 20f;

        public const float PathClearance = 10f;

        /// <summary>
        /// This is a cosine limit: a heading whose cosine toward the commander is 0.15 or more,
        /// that is within about 81 degrees of it, is not clean.
        /// </summary>
        public const float MaxCommanderAlignment = 0.15f;

        public const float BossPathClearance = 6f;

        public const float IgnoreCommanderBeyond = 120f;

        public const float LoadedMargin = 10f;

        public const float LoadedMinGain = 4f;

        public static bool InLoadedArea(CampaignPoint commander, float x, float z)
        {
            // An unknown commander counts as loaded. Example: with the commander at x=100, point
            // x=150 lies in zone 2, whose centre 128 is 28 away, so it is loaded; point x=230 lies
            // in zone 4, whose centre 256 is 156 away, so it is not.
            if (!commander.Known)
            {
                return true;
            }
            float cx = ZoneIndex(x) * 64f;
            float cz = ZoneIndex(z) * 64f;
            float dx = Math.Abs(cx - commander.X);
            float dz = Math.Abs(cz - commander.Z);
            return Math.Max(dx, dz) <= 64f;
        }

        /// <summary>
        /// This is the smaller of the two axis clearances, or positive infinity when the commander
        /// is unknown, so any target passes.
        /// </summary>
        public static float LoadedClearance(CampaignPoint commander, float x, float z)
            => commander.Known ? Math.Min(AxisClearance(commander.X, x), AxisClearance(commander.Z, z)) : float.PositiveInfinity;

        /// <summary>
        /// Returns the signed distance from v to the nearest edge of the run of loaded zones on one
        /// axis, with the run reaching at most 4 zones either side of v's zone. When v's own zone
        /// is unloaded the result is minus the excess minus 1, so it is at most -1. Example:
        /// commander 100 and v 150 give zone 2; zone 3 is out and zone 1 is in, so the result is
        /// min(160-150, 150-32) = 10.
        /// </summary>
        private static float AxisClearance(float commanderCoordinate, float v)
        {
            int index = ZoneIndex(v);
            float reach = Math.Abs(index * 64f - commanderCoordinate);
            if (reach > 64f)
            {
                return -(reach - 64f) - 1f;
            }
            int high = index;
            int low = index;
            while (Math.Abs((high + 1) * 64f - commanderCoordinate) <= 64f && high - index < 4)
            {
                high++;
            }
            while (Math.Abs((low - 1) * 64f - commanderCoordinate) <= 64f && index - low < 4)
            {
                low--;
            }
            return Math.Min(high * 64f + 32f - v, (v - (low * 64f - 32f)));
        }

        public static float RequiredClearance(CampaignPoint commander, CampaignPoint self)
        {
            // Negative infinity when either position is unknown, which every target clearance
            // passes.
            if (!commander.Known || !self.Known)
            {
                return float.NegativeInfinity;
            }
            float available = LoadedClearance(commander, self.X, self.Z);
            // The demand lies between 4 and 10 but tracks the companion's own clearance less 0.5,
            // so a companion already near the edge is not pushed deeper. Example: clearance 6
            // needs 5.5, 30 needs 10, and 2 needs 4.
            return Math.Min(10f, Math.Max(4f, available - 0.5f));
        }

        /// <summary>
        /// True whenever either point is unknown; otherwise the target must be at least as deep as
        /// RequiredClearance for the current position.
        /// </summary>
        public static bool TargetKeepsLoaded(CampaignPoint commander, CampaignPoint self, float x, float z)
            => !commander.Known || !self.Known || LoadedClearance(commander, x, z) >= RequiredClearance(commander, self);

        // Which zone a position belongs to, along one axis: zone i covers from 64*i - 32 up to,
        // but not including, 64*i + 32, so its centre is the grid position 64*i.
        private static int ZoneIndex(float coordinate) => (int)Math.Floor((coordinate + 32d) / 64d);

        /// <summary>
        /// Directly away comes first, then alternating sides at growing angles. The strict
        /// comparisons below let the earlier angle win ties, and the chosen values are indices into
        /// this array, not degrees.
        /// </summary>
        private static readonly float[] Angles = { 0f, 22.5f, -22.5f, 45f, -45f, 67.5f, -67.5f, 90f, -90f };

        /// <summary>
        /// Fractions of the requested distance tried in turn when the target must stay loaded.
        /// </summary>
        private static readonly float[] LoadedLengths = { 1.0f, 0.6f, 0.35f };

        public static BossRetreatPlan Plan(CampaignPoint self, CampaignPoint boss, CampaignPoint commander, float distance, bool keepLoaded = false)
        {
            var plan = new BossRetreatPlan { Kind = BossRetreatKind.None, Target = CampaignPoint.Unknown, Why = "unknown_position" };
            // A distance that is non-finite, zero or negative returns None with no target.
            if (!self.Known || !boss.Known || float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 0f)
            {
                return plan;
            }
            // The unit vector from the boss to self is the base "away" heading.
            float sx = self.X - boss.X;
            float sz = self.Z - boss.Z;
            float squareLength = (float)Math.Sqrt(sx * sx + sz * sz);
            // A coincident position has no line to keep: pick any and stop producing NaN.
            if (squareLength < 0.01f)
            {
                sx = 1f;
                sz = 0f;
                squareLength = 1f;
            }
            sx /= squareLength;
            sz /= squareLength;

            // A commander more than 120 away is ignored for path checks but still bounds the
            // loaded area.
            bool commanderMatters = commander.Known && self.DistanceTo(commander) <= IgnoreCommanderBeyond;
            bool mustStayLoaded = keepLoaded && commander.Known;
            float required = mustStayLoaded ? RequiredClearance(commander, self) : float.NegativeInfinity;
            // With the commander ignored, the plan goes straight away, or with keepLoaded the
            // longest of the three lengths that stays loaded. Example: distance 10 tries 10, then
            // 6, then 3.5. If none fits, the result is Edge with no target.
            if (!commanderMatters)
            {
                if (!mustStayLoaded)
                {
                    plan.Kind = BossRetreatKind.Away;
                    plan.DirX = sx;
                    plan.DirZ = sz;
                    plan.Target = new CampaignPoint(self.X + sx * distance, self.Y, self.Z + sz * distance);
                    plan.Why = "no_commander";
                    return plan;
                }
                for (int li = 0; li < LoadedLengths.Length; li++)
                {
                    float length = distance * LoadedLengths[li];
                    if (LoadedClearance(commander, self.X + sx * length, self.Z + sz * length) < required)
                    {
                        continue;
                    }
                    plan.Kind = BossRetreatKind.Away;
                    plan.DirX = sx;
                    plan.DirZ = sz;
                    plan.Target = new CampaignPoint(self.X + sx * length, self.Y, self.Z + sz * length);
                    plan.Why = li == 0 ? "no_commander" : "no_commander_shortened";
                    plan.Shortened = li > 0;
                    return plan;
                }
                plan.Kind = BossRetreatKind.Edge;
                plan.DirX = sx;
                plan.DirZ = sz;
                plan.Why = "loaded_area_edge";
                return plan;
            }

            float lx = commander.X - self.X;
            float lz = commander.Z - self.Z;
            float lLength = (float)Math.Sqrt(lx * lx + lz * lz);
            // The direction to the commander is zero when it stands on self, which makes every
            // alignment test pass.
            float toCommanderX = lLength > 0.01f ? lx / lLength : 0f;
            float toCommanderZ = lLength > 0.01f ? lz / lLength : 0f;
            // The walk segment starts at self, so its clearance can never exceed lLength. Capping
            // the demand at lLength keeps the test satisfiable when the commander is nearer than
            // 10.
            float minPath = Math.Min(10f, lLength);

            float best = float.NegativeInfinity;
            float second = float.NegativeInfinity;
            float secondX = 0f;
            float secondZ = 0f;
            float fallbackNx = sx;
            float fallbackNz = sz;
            int chosenDeg = -1;

            for (int a = 0; a < Angles.Length; a++)
            {
                float rad = Angles[a] * (float)Math.PI / 180f;
                float cos = (float)Math.Cos(rad);
                float sin = (float)Math.Sin(rad);
                // Standard 2D rotation of the away vector by the candidate angle.
                float nx = sx * cos - sz * sin;
                float nz = sx * sin + sz * cos;
                float cx = self.X + nx * distance;
                float cz = self.Z + nz * distance;
                var candidate = new CampaignPoint(cx, self.Y, cz);

                float towardCommander = nx * toCommanderX + nz * toCommanderZ;
                float pathClearance = SegmentDistance(self.X, self.Z, cx, cz, commander.X, commander.Z);
                // This is how close the commander lies to the straight line from the boss to the
                // candidate.
                float bossSegment = SegmentDistance(boss.X, boss.Z, cx, cz, commander.X, commander.Z);
                float commanderDistance = candidate.DistanceTo(commander);

                // Favours ending far from the boss with that line well clear of the commander; the
                // line term stops counting beyond 40.
                float zoneGain = candidate.DistanceTo(boss) + 1.5f * Math.Min(bossSegment, 40f);
                // Fallback score: always have something to walk, even a short one.
                float fb = Math.Min(pathClearance, CommanderClearance) * 4f
                           - Math.Max(0f, towardCommander) * 50f
                           + zoneGain * 0.01f;
                // The fallback heading is tracked for every angle regardless of the clean tests,
                // so Hold and Edge still carry a direction.
                if (fb > second)
                {
                    second = fb;
                    secondX = nx;
                    secondZ = nz;
                }
                // Prefer a full preferred-length clean route if one exists.
                if (towardCommander < MaxCommanderAlignment
                    && pathClearance >= minPath - 0.5f
                    && commanderDistance >= CommanderClearance
                    && bossSegment >= BossPathClearance
                    && zoneGain > best)
                {
                    best = zoneGain;
                    fallbackNx = nx;
                    fallbackNz = nz;
                    chosenDeg = a;
                }
            }

            // No clean heading exists at full length, so the result is Hold with the fallback
            // direction and no target.
            if (chosenDeg < 0)
            {
                plan.Kind = BossRetreatKind.Hold;
                plan.DirX = secondX;
                plan.DirZ = secondZ;
                plan.Why = "commander_in_the_only_way";
                return plan;
            }

            if (mustStayLoaded)
            {
                float loadedX = 0f;
                float loadedZ = 0f;
                float shortest = distance;
                int loadedDeg = -1;
                // Every angle is scored at one length before the next shorter length is tried, and
                // the loop stops at the first length with any clean loaded heading. A longer step
                // therefore beats a better-scoring shorter one.
                for (int li = 0; li < LoadedLengths.Length && loadedDeg < 0; li++)
                {
                    float length = distance * LoadedLengths[li];
                    float bestAtLength = float.NegativeInfinity;
                    for (int a = 0; a < Angles.Length; a++)
                    {
                        float rad = Angles[a] * (float)Math.PI / 180f;
                        float cos = (float)Math.Cos(rad);
                        float sin = (float)Math.Sin(rad);
                        float nx = sx * cos - sz * sin;
                        float nz = sx * sin + sz * cos;
                        var candidate = new CampaignPoint(self.X + nx * length, self.Y, self.Z + nz * length);
                        if (LoadedClearance(commander, candidate.X, candidate.Z) < required)
                        {
                            continue;
                        }
                        float towardCommander = nx * toCommanderX + nz * toCommanderZ;
                        float bossSegment = SegmentDistance(boss.X, boss.Z, candidate.X, candidate.Z, commander.X, commander.Z);
                        bool clean = towardCommander < MaxCommanderAlignment
                                     && SegmentDistance(self.X, self.Z, candidate.X, candidate.Z, commander.X, commander.Z) >= minPath - 0.5f
                                     && candidate.DistanceTo(commander) >= CommanderClearance
                                     && bossSegment >= BossPathClearance;
                        float zoneGain = candidate.DistanceTo(boss) + 1.5f * Math.Min(bossSegment, 40f);
                        if (clean && zoneGain > bestAtLength)
                        {
                            bestAtLength = zoneGain;
                            loadedX = nx;
                            loadedZ = nz;
                            loadedDeg = a;
                            shortest = length;
                        }
                    }
                }
                // No loaded clean heading at any length, so the result is Edge with the fallback
                // direction and no target.
                if (loadedDeg < 0)
                {
                    plan.Kind = BossRetreatKind.Edge;
                    plan.DirX = secondX;
                    plan.DirZ = secondZ;
                    plan.Why = "loaded_area_edge";
                    return plan;
                }
                plan.Kind = loadedDeg == 0 ? BossRetreatKind.Away : BossRetreatKind.Sideways;
                plan.DirX = loadedX;
                plan.DirZ = loadedZ;
                plan.Shortened = shortest < distance - 0.01f;
                plan.Target = new CampaignPoint(self.X + loadedX * shortest, self.Y, self.Z + loadedZ * shortest);
                // "_shortened" marks a reduced length. Otherwise "_in_loaded_area" marks a heading
                // that differs from the unconstrained choice.
                plan.Why = (loadedDeg == 0 ? "directly_away" : "around_the_commander")
                           + (plan.Shortened ? "_shortened" : (loadedDeg != chosenDeg ? "_in_loaded_area" : ""));
                return plan;
            }

            // Without keepLoaded, the clean heading with the best zoneGain is walked at the full
            // distance.
            plan.Kind = chosenDeg == 0 ? BossRetreatKind.Away : BossRetreatKind.Sideways;
            plan.DirX = fallbackNx;
            plan.DirZ = fallbackNz;
            plan.Target = new CampaignPoint(self.X + fallbackNx * distance, self.Y, self.Z + fallbackNz * distance);
            plan.Why = chosenDeg == 0 ? "directly_away" : "around_the_commander";
            return plan;
        }

        // Distance from segment A-B to point P in the horizontal plane.
        public static float SegmentDistance(float ax, float az, float bx, float bz, float px, float pz)
        {
            // Projects P onto the segment and clamps the parameter to 0..1, so beyond either end
            // it measures to the nearest endpoint; a zero-length segment measures to A. Example:
            // A(0,0), B(10,0) and P(5,3) give 3, while P(15,0) gives 5.
            float dx = bx - ax, dz = bz - az;
            float fx = px - ax, fz = pz - az;
            float denom = dx * dx + dz * dz;
            float t = denom < 1e-6f ? 0f : Math.Max(0f, Math.Min(1f, (fx * dx + fz * dz) / denom));
            float ex = ax + dx * t - px;
            float ez = az + dz * t - pz;
            return (float)Math.Sqrt(ex * ex + ez * ez);
        }
    }
}
