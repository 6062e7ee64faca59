/*
 * Picks a short step that takes the companion away from nearby live boss summons while keeping
 * within the commander's loaded area and a leash to the boss. Plan first sums away-directions from
 * each summon within reach plus 6, weighted by inverse square distance. It then tries 16 headings
 * in 22.5-degree steps either side of that direction, round to directly behind, at a full and a
 * 0.6 length, scoring each by how far it gets from the summons. The loaded-area test and segment
 * distance come from BossRetreatRules. With no acceptable heading, the result is Edge naming a
 * blocking summon.
 */
using System.Collections.Generic;
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BossSummonRetreat
    {
        /// <summary>
        /// Bounds on the first-pass step length.
        /// </summary>
        public const float MinWalk = 4f;
        public const float MaxWalk = 9f;
        public const float Margin = 2f;
        public const float MinGain = 1.5f;

        /// <summary>
        /// A candidate may not end nearer the boss than the smaller of 4 and the current boss
        /// distance.
        /// </summary>
        public const float BossLapDistance = 4f;
        public const float Consider = 6f;
        public const float InsideGive = 1f;
        public const float OutsideGive = 6f;
        private const int Headings = 16;

        public static BossRetreatPlan Plan(CampaignPoint self, CampaignPoint boss, CampaignPoint commander, List<BossSummonSighting> summons, float reach, float standoff)
        {
            var plan = new BossRetreatPlan { Kind = BossRetreatKind.None, Target = CampaignPoint.Unknown, Why = "no_summons" };
            if (!self.Known)
            {
                plan.Why = "unknown_position";
                return plan;
            }
            // A reach that is non-finite, zero or negative returns None, as do null or empty
            // summons.
            if (summons == null || summons.Count == 0 || float.IsNaN(reach) || float.IsInfinity(reach) || reach <= 0f)
            {
                return plan;
            }
            // Only summons within reach plus 6 push the direction; invalid or dead ones are
            // skipped everywhere.
            float minimum = reach + Consider;
            float nearest = float.PositiveInfinity;
            int blocker = 0;
            float ax = 0f;
            float az = 0f;
            int remembered = 0;
            for (int i = 0; i < summons.Count; i++)
            {
                var s = summons[i];
                if (!s.Valid || s.Dead)
                {
                    continue;
                }
                float ex = self.X - s.X;
                float ez = self.Z - s.Z;
                float distance = (float)Math.Sqrt(ex * ex + ez * ez);
                if (distance > minimum)
                {
                    continue;
                }
                remembered++;
                if (distance < nearest)
                {
                    nearest = distance;
                    blocker = s.Id;
                }
                // Weighted harder for being close: the nearer one is the one to get away from.
                float weight = 1f / Math.Max(distance * distance, 1f);
                // The floor of 0.1 avoids dividing by zero when a summon stands on self.
                float len = Math.Max(distance, 0.1f);
                ax += ex / len * weight;
                az += ez / len * weight;
            }
            if (remembered == 0)
            {
                return plan;
            }
            float dLen = (float)Math.Sqrt(ax * ax + az * az);
            // The pushes can cancel out, for example two summons at equal distance on opposite
            // sides. The plan then heads away from the boss instead, or along +Z when the boss is
            // unknown or coincident.
            if (dLen < 0.001f)
            {
                float bx0 = boss.Known ? self.X - boss.X : 0f;
                float bz0 = boss.Known ? self.Z - boss.Z : 1f;
                float bl0 = (float)Math.Sqrt(bx0 * bx0 + bz0 * bz0);
                if (bl0 < 0.01f)
                {
                    bx0 = 0f;
                    bz0 = 1f;
                    bl0 = 1f;
                }
                ax = bx0 / bl0;
                az = bz0 / bl0;
                dLen = 1f;
            }
            float nx = ax / dLen;
            float nz = az / dLen;

            float inside_reach = reach - (float.IsInfinity(nearest) ? 0f : nearest);
            // Step length is the depth inside reach plus 2, clamped to 4..9. Example: reach 5 and
            // nearest 2 give 5; nearest 6 gives 1, raised to 4; reach 10 and nearest 0.5 give
            // 11.5, capped at 9.
            float first = Math.Min(MaxWalk, Math.Max(MinWalk, inside_reach + Margin));
            float bossDistance = boss.Known ? self.DistanceTo(boss) : 0f;
            // With a standoff and a known boss, the target may lie at most standoff plus 1 from
            // the boss while the companion is inside the standoff, otherwise at most its current
            // distance plus 6. Example: standoff 12 gives a limit of 13 from 8 away, or 26 from 20
            // away.
            float limit = standoff > 0f && boss.Known
                ? (bossDistance <= standoff ? standoff + 1f : bossDistance + 6f)
                : float.PositiveInfinity;

            float bestScore = float.NegativeInfinity;
            float bestX = 0f;
            float bestZ = 0f;
            float bestLength = 0f;
            int bestDeg = 0;

            // Tracks the summon nearest the farthest-reaching heading among those passing the
            // loaded and leash tests, even when that heading is rejected, so a failure can name a
            // blocker.
            float bestDistance = float.NegativeInfinity;
            int bestId = 0;
            for (int pass = 0; pass < 2; pass++)
            {
            // The second pass uses 0.6 of the length; it is never skipped in practice, since the
            // shortest first length of 4 still gives 2.4.
            float want = pass == 0 ? first : first * 0.6f;
            if (want < MinGain)
            {
                continue;
            }
            for (int i = 0; i < Headings; i++)
            {
                // The heading order is 0, +1, -1, +2, -2 up to +8, in steps of 22.5 degrees, with
                // +8 pointing directly behind.
                int deg = ((i + 1) / 2) * (i % 2 == 1 ? 1 : -1);
                float rad = deg * 22.5f * (float)Math.PI / 180f;
                float cos = (float)Math.Cos(rad);
                float sin = (float)Math.Sin(rad);
                float tx = nx * cos - nz * sin;
                float tz = nx * sin + nz * cos;
                float dx = self.X + tx * want;
                float dz = self.Z + tz * want;

                if (commander.Known && !BossRetreatRules.TargetKeepsLoaded(commander, self, dx, dz))
                {
                    continue;
                }
                if (boss.Known)
                {
                    float bx = (float)Math.Sqrt((dx - boss.X) * (dx - boss.X) + (dz - boss.Z) * (dz - boss.Z));
                    if (bx > limit || bx < Math.Min(BossLapDistance, bossDistance))
                    {
                        continue;
                    }
                }

                float gain = float.PositiveInfinity;
                float closestPath = float.PositiveInfinity;
                int closestId = 0;
                // Gain is the candidate's distance to the nearest live summon, counting summons
                // beyond the consider radius too; closestPath is how near any summon lies to the
                // walk segment.
                for (int j = 0; j < summons.Count; j++)
                {
                    var s = summons[j];
                    if (!s.Valid || s.Dead)
                    {
                        continue;
                    }
                    float dx2 = dx - s.X;
                    float dz2 = dz - s.Z;
                    float distance = (float)Math.Sqrt(dx2 * dx2 + dz2 * dz2);
                    if (distance < gain)
                    {
                        gain = distance;
                        closestId = s.Id;
                    }
                    float segment = BossRetreatRules.SegmentDistance(self.X, self.Z, dx, dz, s.X, s.Z);
                    if (segment < closestPath)
                    {
                        closestPath = segment;
                    }
                }
                if (float.IsInfinity(gain))
                {
                    continue;
                }
                if (gain > bestDistance)
                {
                    bestDistance = gain;
                    bestId = closestId;
                }
                // A candidate must end at least 1.5 farther from the nearest summon than the
                // companion is now.
                if (gain < nearest + MinGain)
                {
                    continue;
                }
                // Example: gain 8 with reach 5 caps at 7, doubled to 14; path 3 adds 3; a step of
                // 2 costs 0.3; the first pass adds 0.5; the total is 17.2.
                float score = Math.Min(gain, reach + 2f) * 2f
                              + Math.Min(closestPath, 4f)
                              - Math.Abs(deg) * 0.15f
                              + (pass == 0 ? 0.5f : 0f);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestX = dx;
                    bestZ = dz;
                    bestLength = want;
                    bestDeg = deg;
                }
            }
            }
            if (float.IsNegativeInfinity(bestScore))
            {
                plan.Kind = BossRetreatKind.Edge;
                plan.Why = "no_way_out_of_the_summons";
                // Prefers the summon from the farthest-reaching heading, otherwise the nearest
                // summon from the first scan.
                plan.BlockerId = bestId != 0 ? bestId : blocker;
                return plan;
            }
            plan.Kind = bestDeg == 0 ? BossRetreatKind.Away : BossRetreatKind.Sideways;
            plan.Target = new CampaignPoint(bestX, self.Y, bestZ);
            // Dividing by bestLength is safe because every accepted candidate used a length of at
            // least 1.5.
            plan.DirX = (bestX - self.X) / bestLength;
            plan.DirZ = (bestZ - self.Z) / bestLength;
            // True exactly when the winning candidate came from the shorter second pass.
            plan.Shortened = bestLength < first - 0.01f;
            plan.Why = bestDeg == 0 ? "directly_away_from_summons" : "round_the_summons";
            return plan;
        }
    }
}
