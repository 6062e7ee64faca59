using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where the companion stands while the player walks into a boss arena. The spot is
    /// outside the boss's reach and within reach of the altar. The walk to it must not
    /// cross the arena.
    /// </summary>
    public static class BossRestSite
    {
        /// <summary>
        /// Outward headings in degrees, measured from the line that runs from the altar
        /// away from the player. The primary ring is rotated by the try index. The extra
        /// headings are tried after it.
        /// </summary>
        public static int AngleCount
        {
            get { return Angles.Length; }
        }
        public static int ExtraAngleCount
        {
            get { return ExtraAngles.Length; }
        }
        static readonly float[] Angles =
        {
            0f, 35f, -35f, 70f, -70f, 105f, -105f,
        };
        static readonly float[] ExtraAngles =
        {
            17.5f, -17.5f, 52.5f, -52.5f, 87.5f, -87.5f, 122.5f, -122.5f, 140f, -140f,
            160f, -160f, 180f,
        };

        /// <summary>Outward step per candidate along a heading, metres.</summary>
        public const float OutwardStep = 2f;

        /// <summary>
        /// How much farther than the minimum the companion must already stand from the altar
        /// to keep his place. Also the distance below which a site counts as "where I am".
        /// </summary>
        public const float HereMargin = 6f;

        /// <summary>Tier: every site is held to the strict floors.</summary>
        public const int TierStrict = 0;
        /// <summary>Tier: the near floors.</summary>
        public const int TierNear = 1;
        /// <summary>Tier: sites are ranked by their distance from the commander.</summary>
        public const int TierTowardCommander = 2;
        /// <summary>The default nearest distance for a relaxed fit.</summary>
        public const float RelaxedMinFrom = 35f;

        /// <summary>What a relaxed fit adds to the spawn radius.</summary>
        public const float RelaxedMargin = 5f;

        /// <summary>How far a candidate must be from a site that already failed, metres.</summary>
        public const float FailedSiteClearance = 12f;

        /// <summary>
        /// The share of the minimum distance that the walk to a site must keep from the altar,
        /// when the companion starts outside that share.
        /// </summary>
        public const float ArenaCrossShare = 0.5f;

        /// <summary>
        /// <paramref name="policyMinimum"/>, raised past <paramref name="spawnRadius"/> by
        /// <paramref name="margin"/> metres.
        /// </summary>
        public static float MinFrom(float policyMinimum, float spawnRadius, float margin = 10f)
        {
            // A NaN, infinite or negative spawn radius counts as 0. Example: policyMinimum 40,
            // spawnRadius 35 and the default margin 10 give 45. A NaN radius gives max(40, 10) =
            // 40.
            float span = (float.IsNaN(spawnRadius) || float.IsInfinity(spawnRadius) || spawnRadius < 0f)
                ? 0f : spawnRadius;
            return Math.Max(policyMinimum, span + margin);
        }

        /// <summary>
        /// The floor for a relaxed fit: the spawn radius plus <see cref="RelaxedMargin"/>. It is
        /// never under <paramref name="nearMinimum"/> and never over <paramref name="strictMinimum"/>.
        /// </summary>
        public static float RelaxedMin(float strictMinimum, float spawnRadius,
            float nearMinimum = 35f)
        {
            float span = (float.IsNaN(spawnRadius) || float.IsInfinity(spawnRadius) || spawnRadius < 0f)
                ? 0f : spawnRadius;
            // Example with strictMinimum 50 and nearMinimum 35: spawn radius 20 gives max(35, 25)
            // = 35, 40 gives 45, and 60 gives 65, capped to 50.
            return Math.Min(strictMinimum, Math.Max(nearMinimum, span + RelaxedMargin));
        }

        /// <summary>
        /// The place to stand: at least <paramref name="minFrom"/> from the boss and at most
        /// <paramref name="maxDistance"/> from the altar, at the companion's height. It must be
        /// walkable from where he is.
        ///
        /// <paramref name="tryIndex"/> is how many sites this task has already asked for. It
        /// rotates the primary ring of headings.
        /// </summary>
        /// <param name="tally">Where the refusal of each candidate site is counted.</param>
        /// <param name="tier">Which floors every site is held to.</param>
        public static BossRestSitePick Pick(
            CampaignPoint self, CampaignPoint boss, CampaignPoint altar,
            CampaignPoint commander, float minFrom, float distance, float maxDistance,
            int tryIndex, int tier = TierStrict,
            Dictionary<string, int> tally = null,
            CampaignPoint avoid = default(CampaignPoint),
            float preferFromThreat = 0f)
        {
            // Every later step relies on 0 < minFrom <= distance <= maxDistance. NaN fails every
            // comparison, so it is refused by name.
            if (float.IsNaN(minFrom) || float.IsNaN(distance) || float.IsNaN(maxDistance) ||
                minFrom <= 0f || distance < minFrom || maxDistance < distance)
            {
                return BossRestSitePick.None("bad_numbers");
            }

            // Without an altar the boss serves as the hub. Without a boss the hub serves as the
            // arena, so both checks then measure from one point.
            CampaignPoint hub = altar.Known ? altar : boss;
            if (!self.Known || !hub.Known)
            {
                return BossRestSitePick.None("unknown_position");
            }
            CampaignPoint arena = boss.Known ? boss : hub;
            // A negative try index counts as the first try.
            int n = Math.Max(0, tryIndex);
            // Only this tier test matters in this method. TierNear searches exactly as TierStrict
            // does.
            bool commanderSide = tier >= TierTowardCommander;

            // Already standing somewhere sensible: keep the spot and do not walk at all.
            if (n == 0 && self.DistanceTo(hub) >= minFrom + HereMargin && self.DistanceTo(arena) >= minFrom)
            {
                // On the first try only, since later tries always go through the search. A kept
                // spot must also be 20 m from the commander in every tier, and clear of the failed
                // site and the threat reach.
                bool clearOfCommander = !commander.Known || self.DistanceTo(commander) >= 20f;
                bool clearOfFailed = !avoid.Known || self.DistanceTo(avoid) >= FailedSiteClearance;
                bool clearOfThreat = preferFromThreat <= 0f || self.DistanceTo(arena) >= preferFromThreat;
                if (clearOfCommander && clearOfFailed && clearOfThreat)
                {
                    return new BossRestSitePick(true, self, "here_far_enough");
                }
            }

            // Taken before any walk, so the arena-cross check can tell whether he starts inside
            // the arena share.
            float selfToHub = self.DistanceTo(hub);
            float ax = self.X - hub.X;
            float az = self.Z - hub.Z;
            float awayLen = (float)Math.Sqrt((double)(ax * ax + az * az));
            // Heading 0 points from the hub toward the companion. Within 8 m of the hub that
            // bearing swings with small moves, so the bearing from the boss is used instead. If he
            // stands on the boss too, it falls back to +Z.
            if (awayLen < 8f)
            {
                // Standing on the altar itself: the outward bearing points away from the boss,
                // when there is one.
                ax = self.X - arena.X;
                az = self.Z - arena.Z;
                awayLen = (float)Math.Sqrt((double)(ax * ax + az * az));
                if (awayLen < 0.5f)
                {
                    ax = 0f;
                    az = 1f;
                    awayLen = 1f;
                }
            }
            ax /= awayLen;
            az /= awayLen;

            int primaryCount = Angles.Length;
            int totalSteps = primaryCount + ExtraAngles.Length;
            // Toward the commander: for each heading, the nearest fitting site counts.
            // The site farthest from the commander is kept.
            bool commanderRanked = commanderSide && commander.Known;
            // With the commander unknown, the top tier falls back to first fit but still asks for
            // the commander-side walk and the suffix.
            float bestCommander = float.NegativeInfinity;
            CampaignPoint bestCommanderSite = CampaignPoint.Unknown;
            string bestCommanderWhy = "";

            for (int scan = 0; scan < totalSteps; scan++)
            {
                int auxIndex = scan - primaryCount;
                // The primary ring starts at index n modulo 7, so tryIndex 2 tries 70, -70, 105,
                // -105, 0, 35, -35. The extra headings always come in their fixed order.
                float heading = scan < primaryCount ? Angles[(scan + n) % primaryCount] : ExtraAngles[auxIndex];
                double radians = heading * Math.PI / 180d;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                // Rotates the unit bearing by the heading, and its length stays 1, so dist below
                // is in metres.
                float bearingX = (float)(ax * cos - az * sin);
                float bearingZ = (float)(ax * sin + az * cos);

                // The 0.01 slack lets maxDistance itself be tried despite float drift. Distance 40
                // and maxDistance 50 try 40, 42, ... 50, six sites per heading.
                for (float dist = distance; dist <= maxDistance + 0.01f; dist += OutwardStep)
                {
                    // The site takes the companion's height, not the hub's.
                    CampaignPoint site = new CampaignPoint(
                        hub.X + bearingX * dist, self.Y, hub.Z + bearingZ * dist);

                    // Each candidate is tallied only under the first rule it breaks. The distance
                    // rules come before the costly walk check.
                    if (site.DistanceTo(arena) < minFrom) { Tally(tally, "near_the_boss"); continue; }
                    if (avoid.Known && site.DistanceTo(avoid) < FailedSiteClearance)
                    {
                        Tally(tally, "failed_site");
                        continue;
                    }
                    if (preferFromThreat > 0f && site.DistanceTo(arena) < preferFromThreat)
                    {
                        Tally(tally, "in_ranged_reach");
                        continue;
                    }
                    // Skipped when he already stands within half of minFrom of the hub, since any
                    // walk out would start inside that ring. Example: minFrom 40 means the
                    // straight line to the site must stay at least 20 m from the hub.
                    if (selfToHub >= minFrom * ArenaCrossShare
                        && BossRetreatRules.SegmentDistance(self.X, self.Z, site.X, site.Z,
                            hub.X, hub.Z) < minFrom * ArenaCrossShare)
                    {
                        Tally(tally, "walk_crosses_arena");
                        continue;
                    }

                    // Sites within HereMargin of him are taken without a walk check.
                    if (self.DistanceTo(site) >= HereMargin)
                    {
                        BossCampRetreatPick retreat = BossCampRetreat.Pick(self, arena, commander, site, true, commanderSide);
                        if (!retreat.Use)
                        {
                            Tally(tally, retreat.Why);
                            continue;
                        }
                    }

                    // Invariant culture keeps the reason the same in every locale, e.g.
                    // site_42m_35deg.
                    string why = "site_" + Math.Round((double)dist).ToString(CultureInfo.InvariantCulture)
                        + "m_" + Math.Round((double)heading).ToString(CultureInfo.InvariantCulture) + "deg"
                        + (commanderSide ? "_commander_side" : "");
                    // Without commander ranking the first fit wins, so the heading order decides
                    // first and nearness second.
                    if (!commanderRanked)
                    {
                        return new BossRestSitePick(true, site, why);
                    }

                    // Only the nearest fitting site on each heading is compared, and the break
                    // ends that heading either way. On a tie the earlier heading is kept.
                    float dCommander = site.DistanceTo(commander);
                    if (dCommander <= bestCommander)
                    {
                        break;
                    }
                    bestCommander = dCommander;
                    bestCommanderSite = site;
                    bestCommanderWhy = why;
                    break;
                }
            }

            if (commanderRanked && bestCommanderSite.Known)
            {
                return new BossRestSitePick(true, bestCommanderSite, bestCommanderWhy);
            }
            return BossRestSitePick.None("no_heading");
        }

        static void Tally(Dictionary<string, int> tally, string reason)
        {
            // A null tally turns counting off.
            if (tally == null)
            {
                return;
            }
            int count;
            // A reason not yet seen leaves count at 0, so its first refusal stores 1.
            tally.TryGetValue(reason, out count);
            tally[reason] = count + 1;
        }

        /// <summary>
        /// The three most frequent reasons why candidate sites were refused, with their counts.
        /// </summary>
        public static string WhyNone(CampaignPoint self, CampaignPoint boss, CampaignPoint altar,
            CampaignPoint commander, float minFrom, float distance, float maxDistance,
            int tryIndex, int tier = TierStrict, CampaignPoint avoid = default(CampaignPoint))
        {
            var tally = new Dictionary<string, int>(8);
            // Whether this search found a site is not checked. Any refusals it met are reported.
            BossRestSite.Pick(self, boss, altar, commander, minFrom, distance, maxDistance,
                tryIndex, tier, tally, avoid);
            // Empty when nothing was refused, including when Pick stops on bad numbers or unknown
            // positions.
            if (tally.Count == 0)
            {
                return "";
            }
            string first = "", second = "", third = "";
            int firstCount = 0, secondCount = 0, thirdCount = 0;
            // One pass keeps the top three, and on a tie the key seen first stays ahead. Example:
            // a 5, b 9, c 2, d 7 gives "b x9, d x7, a x5".
            foreach (var kv in tally)
            {
                if (kv.Value > firstCount)
                {
                    third = second; thirdCount = secondCount; second = first; secondCount = firstCount; first = kv.Key; firstCount = kv.Value;
                }
                else if (kv.Value > secondCount)
                {
                    third = second; thirdCount = secondCount; second = kv.Key; secondCount = kv.Value;
                }
                else if (kv.Value > thirdCount)
                {
                    third = kv.Key; thirdCount = kv.Value;
                }
            }
            string why = first + " x" + firstCount;
            if (secondCount > 0) { why += ", " + second + " x" + secondCount; }
            if (thirdCount > 0) { why += ", " + third + " x" + thirdCount; }
            return why;
        }

        /// <summary>
        /// Whether a kept site is still worth standing on. It must still clear the minimum from
        /// the altar and the boss. If the companion is more than 8 m from it, the walk there must
        /// still be allowed.
        /// </summary>
        public static bool StillGood(CampaignPoint site, CampaignPoint self, CampaignPoint boss,
            CampaignPoint altar, CampaignPoint commander, float minFrom,
            int tier = TierStrict)
        {
            if (!site.Known || !self.Known)
            {
                return false;
            }
            // Half a metre of slack, so a site picked right at minFrom is not dropped by float
            // rounding.
            float off = minFrom - 0.5f;
            if (altar.Known && site.DistanceTo(altar) < off)
            {
                return false;
            }
            if (boss.Known && site.DistanceTo(boss) < off)
            {
                return false;
            }
            // Within 8 m he counts as there, so no walk check runs. Pick uses HereMargin (6 m) for
            // the same cut.
            if (self.DistanceTo(site) <= 8f)
            {
                return true;
            }
            // With neither boss nor altar known, a site more than 8 m away is never still good.
            CampaignPoint sceneA = boss.Known ? boss : altar;
            return sceneA.Known &&
                BossCampRetreat.Pick(self, sceneA, commander, site, true, tier >= TierTowardCommander).Use;
        }
    }
}
