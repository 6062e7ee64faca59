using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BossCampGate
    {
        public static bool Enabled = true;
    }

    /// <summary>Where a camp may stand and how long each of its steps may take.</summary>
    public sealed class BossCampPolicy
    {
        /// <summary>
        /// ActiveFoods may not exceed this.
        /// </summary>
        public const int StockFoodBuffs = 3;

        public bool Valid
        {
            get
            {
                // Every number must be finite and inside its range. MaxDistance must be at least 5
                // beyond MinDistance, and MaxSites may not exceed the number of bearings, which is
                // 7. The defaults pass.
                return FiniteIn(MinDistance, 10f, 80f)
                    && FiniteIn(MaxDistance, MinDistance + 5f, 120f)
                    && FiniteIn(AnchorShare, 0f, 1f)
                    && FiniteIn(ArenaMargin, 0f, 40f)
                    && FiniteIn(SiteReach, 3f, 40f)
                    && FiniteIn(ReuseSlack, 0f, 40f)
                    && MaxSites >= 1 && MaxSites <= BossCampSite.AngleCount
                    && FiniteIn(WalkSeconds, 30d, 3600d)
                    && FiniteIn(RetryWalkSeconds, 10d, 900d)
                    && FiniteIn(BuildSeconds, 30d, 3600d)
                    && FiniteIn(EatSeconds, 3d, 300d)
                    && FiniteIn(RestSeconds, 30d, 3600d)
                    && FiniteIn(RestedWaitSeconds, 0d, 600d)
                    && ActiveFoods >= 0 && ActiveFoods <= StockFoodBuffs
                    && MaxEatTries >= 0 && MaxEatTries <= 20
                    && FiniteIn(EatGapSeconds, 0.5, 60d)
                    && FiniteIn(FallbackHealth, 0.3f, 1f)
                    && FiniteIn(FallbackStamina, 0.2f, 1f);
            }
        }

        private static bool FiniteIn(float v, float lo, float hi)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v) && v >= lo && v <= hi;
        }

        private static bool FiniteIn(double v, double lo, double hi)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi;
        }

        /// <summary>The longest the whole camp may take, every retry walk included.</summary>
        public double TotalSeconds
        {
            get
            {
                // With the defaults this is 600 + 120 × 4 + 600 + 40 + 420 + 45 = 2185 s. A
                // MaxSites below 1 adds no retry walks.
                return WalkSeconds + RetryWalkSeconds * Math.Max(0, MaxSites - 1) + BuildSeconds + EatSeconds + RestSeconds + RestedWaitSeconds;
            }
        }

        public float MinDistance = 25f;
        public float MaxDistance = 40f;
        public float AnchorShare = 0.45f;
        public float ArenaMargin = 6f;
        public float SiteReach = 12f;
        public float ReuseSlack = 10f;
        public int MaxSites = 5;
        public double WalkSeconds = 600d;
        public double RetryWalkSeconds = 120d;
        public double BuildSeconds = 600d;
        public double EatSeconds = 40d;
        public double RestSeconds = 420d;
        public double RestedWaitSeconds = 45d;
        public int ActiveFoods = 3;
        public int MaxEatTries = 6;
        public double EatGapSeconds = 3d;
        public float FallbackHealth = 0.95f;
        public float FallbackStamina = 0.9f;
    }

    // ------------------- the kit

    public static class BossCampKit
    {
        public const string Hammer = "Hammer";
        public const string Wood = "Wood";
        public const string Stone = "Stone";

        public const int WoodUnits = 55;
        public const int StoneUnits = 6;

        /// <summary>The first missing kit piece and how many of it are missing, in the camp's own build order.</summary>
        public static string FirstMissing(Func<string, int> count, out int lack)
        {
            lack = 0;
            if (count == null)
            {
                // Without a counter the hammer is reported as missing, with a lack of 0.
                return Hammer;
            }
            // The order of Bill decides which shortage is reported: Hammer first, then Wood, then
            // Stone.
            foreach (KeyValuePair<string, int> need in Bill)
            {
                // Negative counts are treated as 0. With 40 wood in hand, the result is "Wood"
                // with a lack of 15. An empty string means nothing is missing.
                int have = Math.Max(0, count(need.Key));
                if (have < need.Value)
                {
                    lack = need.Value - have;
                    return need.Key;
                }
            }
            return "";
        }

        /// <summary>What a camp costs, and which item gets short first.</summary>
        public static readonly KeyValuePair<string, int>[] Bill = new[]
        {
            new KeyValuePair<string, int>(Hammer, 1),
            new KeyValuePair<string, int>(Wood, WoodUnits),
            new KeyValuePair<string, int>(Stone, StoneUnits),
        };
    }

    // ------------------- the site

    /// <summary>
    /// The window where a servable camp may stand.
    /// </summary>
    public static class BossCampSite
    {
        /// <summary>How many bearings the sites may take.</summary>
        public static int AngleCount
        {
            get { return Angles.Length; }
        }

        /// <summary>The distances the sites sit inside: how far out a camp may stand, and how far is too far for the fight.</summary>
        public static void Window(BossCampPolicy policy, float spawnRadius, out float min, out float max)
        {
            // A bad or negative spawn radius counts as 0. With the defaults and radius 30, min is
            // max(25, 36) = 36 and max is max(40, 48) = 48.
            float radius = float.IsNaN(spawnRadius) || float.IsInfinity(spawnRadius) || spawnRadius < 0f ? 0f : spawnRadius;
            min = Math.Max(policy.MinDistance, radius + policy.ArenaMargin);
            max = Math.Max(policy.MaxDistance, min + 12f);
        }

        /// <summary>Whether a distance lies inside the band, with a tolerance.</summary>
        public static bool InWindow(BossCampPolicy policy, float spawnRadius, float distanceToAltar, float slack = 0f)
        {
            float min, max;
            Window(policy, spawnRadius, out min, out max);
            // Slack widens the window at both ends.
            return distanceToAltar >= min - slack && distanceToAltar <= max + slack;
        }

        public static int Anchors(BossCampPolicy policy, CampaignPoint altar, CampaignPoint from, CampaignPoint home, float spawnRadius, List<CampaignPoint> output)
        {
            // Output is cleared first, and an unknown altar yields no sites.
            output.Clear();
            if (!altar.Known)
            {
                return 0;
            }

            float min, max;
            Window(policy, spawnRadius, out min, out max);
            // With the defaults and radius 0, the window is 25..40, so every site sits 25 + 15 ×
            // 0.45 = 31.75 out.
            float share = min + (max - min) * policy.AnchorShare;

            float hx, hz;
            Heading(altar, from, home, out hx, out hz);

            // Bearings alternate outward from the heading, so the first sites stay closest to it.
            int count = Math.Min(policy.MaxSites, Angles.Length);
            for (int i = 0; i < count; i++)
            {
                // rotate the heading about the altar, one site per bearing
                double radians = Angles[i] * Math.PI / 180.0;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                // Rotates the unit heading in the x-z plane. The result stays unit length, and the
                // site keeps the altar's height.
                float dx = (float)(hx * cos - hz * sin);
                float dz = (float)(hx * sin + hz * cos);
                output.Add(new CampaignPoint(altar.X + dx * share, altar.Y, altar.Z + dz * share));
            }
            return output.Count;
        }

        /// <summary>Which way away from the altar counts as away: from where he is coming, else from home, else straight out.</summary>
        public static void Heading(CampaignPoint altar, CampaignPoint from, CampaignPoint home, out float dx, out float dz)
        {
            dx = 0f;
            dz = 1f;
            if (!altar.Known)
            {
                return;
            }
            // The approach point wins over home, and only horizontal offsets count. References
            // nearer than 8 are skipped rather than turned into a short, unreliable direction. If
            // none qualifies, the heading stays +z.
            foreach (CampaignPoint reference in new[] { from, home })
            {
                if (!reference.Known)
                {
                    continue;
                }
                float x = reference.X - altar.X;
                float z = reference.Z - altar.Z;
                float length = (float)Math.Sqrt(x * x + z * z);
                if (!(length < 8f))
                {
                    dx = x / length;
                    dz = z / length;
                    return;
                }
            }
        }

        private static readonly float[] Angles = new[] { 0f, 40f, -40f, 80f, -80f, 120f, -120f };
    }

    // ------------------- resting

    public static class BossCampRest
    {
        /// <summary>Both bars are at the floor. False until his own body has been read at least once.</summary>
        public static bool BarsReached(float health, float stamina, float healthFloor, float staminaFloor)
        {
            // The small tolerance lets a bar that sits just under the floor from rounding still
            // count.
            return !float.IsNaN(health) && !float.IsNaN(stamina) && health + 0.0001f >= healthFloor && stamina + 0.0001f >= staminaFloor;
        }

        /// <summary>What the rest stops at: the world's floor, else the fallback, never lower than the boss's own start.</summary>
        public static void Floors(BossCampPolicy policy, BossPolicy boss, float worldHealth, float worldStamina, out float health, out float stamina)
        {
            // A NaN or non-positive world floor falls back to the policy. The result is raised to
            // the boss's start ratio and capped at 1. For example, world 0, fallback 0.95 and boss
            // start 0.8 give 0.95.
            float hFallback = float.IsNaN(worldHealth) || worldHealth <= 0f ? policy.FallbackHealth : worldHealth;
            float sFallback = float.IsNaN(worldStamina) || worldStamina <= 0f ? policy.FallbackStamina : worldStamina;
            health = Math.Min(1f, Math.Max(hFallback, boss.StartHealthRatio));
            stamina = Math.Min(1f, Math.Max(sFallback, boss.StartStaminaRatio));
        }
    }

    // ------------------- the way back

    /// <summary>
    /// Where a retreat may walk to first.
    /// </summary>
    public readonly struct BossCampRetreatPick
    {
        public bool Use
        {
            get;
        }
        public CampaignPoint Target
        {
            get;
        }
        public string Why
        {
            get;
        }
        public BossCampRetreatPick(bool use, CampaignPoint target, string why)
        {
            Use = use;
            Target = target;
            // A null reason becomes an empty string.
            Why = why ?? "";
        }
        public static BossCampRetreatPick No(string why)
        {
            return new BossCampRetreatPick(false, CampaignPoint.Unknown, why);
        }
    }

    public static class BossCampRetreat
    {
        /// <summary>The camp is walkable only this close.</summary>
        public const float MaxWalk = 70f;

        /// <summary>Closer than this he is already at the camp.</summary>
        public const float MinWalk = 6f;

        /// <summary>The camp must lie at least this much farther from the boss than he stands now.</summary>
        public const float MinGain = 4f;

        /// <summary>The walk to the camp must lead away from the boss by at least this cosine.</summary>
        public const float MinAwayCos = 0.2f;

        /// <summary>He has arrived when within this of the point.</summary>
        public const float StopDistance = 4f;

        public const float RestSitDistance = 8f;

        /// <summary>The extra distance from the commander a camp needs when it may lie toward him.</summary>
        public const float TowardCommanderExtra = 5f;

        /// <summary>
        /// The camp or <see cref="CampaignPoint.Unknown"/>.
        /// </summary>
        public static BossCampRetreatPick Pick(CampaignPoint self, CampaignPoint boss, CampaignPoint commander, CampaignPoint camp,
                                               bool keepLoaded = true, bool towardCommanderOk = false)
        {
            if (!camp.Known)
            {
                return BossCampRetreatPick.No("no_camp");
            }
            if (!self.Known || !boss.Known)
            {
                return BossCampRetreatPick.No("unknown_position");
            }

            // Checks run in a fixed order, and the first failure names the reason.
            float mine = self.DistanceTo(camp);
            if (mine < MinWalk)
            {
                return BossCampRetreatPick.No("already_at_camp");
            }
            if (mine > MaxWalk)
            {
                return BossCampRetreatPick.No("camp_too_far");
            }
            // The camp must be at least 4 farther from the boss than he stands now.
            if (camp.DistanceTo(boss) < self.DistanceTo(boss) + MinGain)
            {
                return BossCampRetreatPick.No("camp_not_away_from_boss");
            }

            float awayX = self.X - boss.X;
            float awayZ = self.Z - boss.Z;
            float awayLength = (float)Math.Sqrt(awayX * awayX + awayZ * awayZ);
            // This is the cosine between the walk and the away-from-boss direction, and below 0.2
            // the camp is refused. The walk length is at least 6 here, so there is no division by
            // zero. Standing on top of the boss skips this test.
            if (awayLength > 0.01f && ((camp.X - self.X) * awayX + (camp.Z - self.Z) * awayZ) / (mine * awayLength) < MinAwayCos)
            {
                return BossCampRetreatPick.No("way_leads_to_the_boss");
            }

            // Commander rules apply only when the commander is known and within 120.
            if (commander.Known && self.DistanceTo(commander) <= 120f)
            {
                float ux = (camp.X - self.X) / mine;
                float uz = (camp.Z - self.Z) / mine;

                float cx = commander.X - self.X;
                float cz = commander.Z - self.Z;
                float cLength = (float)Math.Sqrt(cx * cx + cz * cz);
                float cux = cLength > 0.01f ? cx / cLength : 0f;
                float cuz = cLength > 0.01f ? cz / cLength : 0f;
                // The path keeps clear by up to 10, less when the commander is closer than that.
                float chaseStop = Math.Min(10f, cLength);

                if (!towardCommanderOk && ux * cux + uz * cuz >= 0.15f)
                {
                    return BossCampRetreatPick.No("camp_towards_commander");
                }
                if (BossRetreatRules.SegmentDistance(self.X, self.Z, camp.X, camp.Z, commander.X, commander.Z) < chaseStop - 0.5f)
                {
                    return BossCampRetreatPick.No("way_passes_the_commander");
                }
                // The required distance is 20, or 25 when the camp may lie toward the commander.
                if (camp.DistanceTo(commander) < 20f + (towardCommanderOk ? TowardCommanderExtra : 0f))
                {
                    return BossCampRetreatPick.No("camp_near_commander");
                }

                // and the boss may not pass the commander on its way there.
                if (BossRetreatRules.SegmentDistance(boss.X, boss.Z, camp.X, camp.Z, commander.X, commander.Z) < 6f)
                {
                    return BossCampRetreatPick.No("boss_way_passes_the_commander");
                }
            }

            // Applies only when a known commander can define the loaded area.
            if (keepLoaded && commander.Known && !BossRetreatRules.TargetKeepsLoaded(commander, self, camp.X, camp.Z))
            {
                return BossCampRetreatPick.No("camp_outside_loaded_area");
            }

            return new BossCampRetreatPick(true, camp, "to_camp");
        }
    }

    /// <summary>The chosen resting place, or why there is none.</summary>
    public readonly struct BossRestSitePick
    {
        public bool Found
        {
            get;
        }
        public CampaignPoint Point
        {
            get;
        }
        public string Why
        {
            get;
        }
        public BossRestSitePick(bool found, CampaignPoint point, string why)
        {
            Found = found;
            Point = point;
            Why = why ?? "";
        }
        public static BossRestSitePick None(string why)
        {
            return new BossRestSitePick(false, CampaignPoint.Unknown, why);
        }
    }
}
