using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HuntGround
    {
        Unknown = 0,
        /// <summary>A creature's habitat.</summary>
        Habitat,
        /// <summary>Within the allowed tiers and standable.</summary>
        Land,
        /// <summary>A tier above what the servant was sent.</summary>
        Forbidden,
        /// <summary>Deeper water than may be waded.</summary>
        Water,
    }

    /// <summary>
    /// Terrain rules for the search, judged on facts the caller read.
    /// </summary>
    public static class HuntSearchRules
    {
        /// <summary>
        /// What this hunter is sent over: the phase's own wording first, else the
        /// creature's habitats as published.
        /// </summary>
        public static string Habitat(string phaseWhere, string knowledgeHabitat) {
            // Any non-blank phase wording overrides the published habitat. Whitespace alone counts
            // as blank.
            string phase = (phaseWhere ?? "").Trim();
            return phase.Length > 0 ? phase : (knowledgeHabitat ?? "").Trim();
        }

        public static HashSet<string> HabitatSet(string habitat) {
            // Matching ignores case. Words split on comma, semicolon, bar or space, and any words
            // past 16 are dropped.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // At most 16 entries.
            foreach (string word in (habitat ?? "").Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (word.Length > 0 && set.Count < 16) set.Add(word.Trim());
            return set;
        }

        /// <summary>The highest tier any habitat announces, -1 unknown.</summary>
        public static int HabitatTier(IEnumerable<string> habitat, Func<string, int> tierOf) {
            int highest = -1;
            // An empty habitat gives -1.
            foreach (string biome in habitat) { int tier = SafeTier(tierOf, biome); if (tier > highest) highest = tier; }
            return highest;
        }

        /// <summary>A throwing delegate reads as unknown (-1).</summary>
        static int SafeTier(Func<string, int> tierOf, string biome) {
            try { return tierOf(biome); } catch (Exception) { return -1; }
        }

        public static HuntGround Classify(in HuntGroundFacts facts, HashSet<string> habitat, int habitatTier, HuntSearchPolicy policy) {
            // Unreadable facts are Unknown. This check comes before the water test.
            if (!facts.Known || float.IsNaN(facts.Y) || float.IsInfinity(facts.Y) || float.IsNaN(facts.WaterDepth)) return HuntGround.Unknown;
            // Water wins over habitat, so deep water in a habitat biome is still Water.
            if (facts.WaterDepth > policy.MaxWadeDepth) return HuntGround.Water;
            string biome = facts.Biome ?? "";
            // No habitat information counts every ground as habitat; with information,
            // the habitat wins over the tier.
            if (habitat.Count == 0 || (biome.Length > 0 && habitat.Contains(biome))) return HuntGround.Habitat;
            // With habitat information given, an unknown tier on either side is Forbidden.
            if (facts.Tier < 0 || habitatTier < 0) return HuntGround.Forbidden;
            // For example, with a habitat tier of 2 and an allowance of 1, tier 3 is Land and tier
            // 4 is Forbidden.
            return facts.Tier <= habitatTier + policy.CrossTierAllowance ? HuntGround.Land : HuntGround.Forbidden;
        }

        /// <summary>
        /// How far from home a sweep may range: the home's reach minus the edge margin,
        /// never past MaxRadius nor below MinRadius. Unknown ⇒ MaxRadius alone.
        /// </summary>
        public static float Radius(float maxDistanceFromBase, bool baseKnown, HuntSearchPolicy policy) {
            float settled = policy.MaxRadius;
            // A reach of 500 with a margin of 60 gives 440. A reach of 100 gives 40, which is
            // raised to MinRadius. A non-positive reach or an unknown base leaves MaxRadius.
            if (maxDistanceFromBase > 0 && baseKnown) settled = Math.Min(settled, maxDistanceFromBase - policy.EdgeMargin);
            return Math.Max(policy.MinRadius, settled);
        }

        /// <summary>
        /// How long to stay away before sweeping a place again: the spawn interval
        /// times the revisit factor; unknown ⇒ the configured default.
        /// </summary>
        public static float RespawnSeconds(float spawnIntervalSeconds, HuntSearchPolicy policy) {
            if (float.IsNaN(spawnIntervalSeconds) || float.IsInfinity(spawnIntervalSeconds) || spawnIntervalSeconds <= 0) return policy.DefaultRespawnSeconds;
            return Math.Max(policy.MinRespawnSeconds, spawnIntervalSeconds * policy.RevisitFactor);
        }

        /// <summary>
        /// cx goes in the high 32 bits. cz is cast to uint so that a negative value cannot
        /// sign-extend over cx. For example, (1, -1) gives 0x1_FFFFFFFF.
        /// </summary>
        public static long Key(int cx, int cz) { unchecked { return ((long)cx << 32) ^ (uint)cz; } }
        /// <summary>
        /// Floor, not truncation: with 48-metre cells, -1 falls in cell -1, not cell 0.
        /// </summary>
        public static int CellOf(float v, float cell) { return (int)Math.Floor((double)(v / cell)); }

        /// <summary>The farthest point from <paramref name="from"/> toward <paramref name="toward"/>
        /// that is still inside, found by bisection.</summary>
        public static CampaignPoint EdgeToward(CampaignPoint from, CampaignPoint toward, System.Func<float, float, bool> inside, int steps = 14) {
            if (!from.Known || !toward.Known || inside == null) return from;
            float dx = toward.X - from.X;
            float dy = toward.Y - from.Y;
            float dz = toward.Z - from.Z;
            // Only X and Z are tested. A throwing predicate counts as outside.
            bool In(float t) { try { return inside(from.X + dx * t, from.Z + dz * t); } catch (Exception) { return false; } }
            if (!In(0f)) return from;
            if (In(1f)) return toward;
            float low = 0f, high = 1f;
            // Steps are clamped to 1 through 32. Fourteen steps narrow the edge to 1/16384 of the
            // segment.
            for (int i = 0; i < Math.Max(1, Math.Min(32, steps)); i++) {
                float mid = (low + high) * 0.5f;
                if (In(mid)) low = mid; else high = mid;
            }
            // low always holds the last fraction tested as inside, or 0.
            return new CampaignPoint(from.X + dx * low, from.Y + dy * low, from.Z + dz * low);
        }

        /// <summary>The compass octant from one seat to another: 0 = north, step
        /// 45°; -1 when either point is unknown or they coincide.</summary>
        public static int Compass(CampaignPoint from, CampaignPoint to) {
            if (!from.Known || !to.Known) return -1;
            double dx = to.X - from.X, dz = to.Z - from.Z;
            // Points less than 1 mm apart count as coinciding.
            if (dx * dx + dz * dz < 1e-6) return -1;
            // Atan2(dx, dz) measures from +Z, turning toward +X. For example, (1, 1) gives 45°,
            // which is 1, and -135° rounds to -3, which becomes 5. Math.Round sends exact halves
            // to even, so 22.5° gives 0.
            int step = (int)Math.Round(Math.Atan2(dx, dz) * 180.0 / Math.PI / 45.0) % 8;
            return step < 0 ? step + 8 : step;
        }
    }
}
