/*
 * Holds the campaign's fixed numbers and pure functions with no state. Creature, biome and dungeon
 * risk functions turn knowledge-base stats into a CampaignRisk. That risk feeds RiskMultiplier,
 * DistanceFor and the readiness thresholds. Phase-kind switches decide readiness gating, required
 * rights and whether the commander must stay near. BudgetSeconds gives the base time per phase,
 * which HuntKillBudgetSeconds and FightBossBudgetSeconds widen for large hunts and heavy bosses.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Tous les seuils d'une campagne au même endroit.
    public static class CampaignPolicy
    {
        public const double Infinity = double.PositiveInfinity;

        public const double HeldCost = 1.0;

        public const double CommittedRouteFactor = 0.6;

        // Barèmes conservateurs, en secondes.
        public const double CraftBase = 30.0;
        public const double PickPerUnit = 16.0;
        public const double HarvestPerUnit = 14.0;
        public const double HuntBase = 180.0;
        public const double BossBase = 900.0;
        public const double LootBase = 600.0;
        public const double StationBuildBase = 240.0;
        public const double PlaceFindBase = 300.0;
        public const double DepositFindBase = 240.0;
        public const double ConvertFuelSeconds = 20.0;

        public const int SummonBossBaseSeconds = 420;
        public const int SummonBossStagingSeconds = 2400;
        public const int HuntKillBaseSeconds = 600;
        public const int HuntKillSecondsPerKill = 300;
        public const int HeavyBossHealth = 2000;
        public const int HeavyFightBossSeconds = 1620;
        public const float HuntDistance = 1400f;
        public const int MaximumAttempts = 3;
        public const int MaximumReplans = 24;
        public const int MaximumDeaths = 3;
        public const int MaximumRepeatedDeathsOnPhase = 2;
        public const int MaximumPrepareLoops = 4;
        public const double StallSeconds = 600.0;
        public const double CampaignWindowSeconds = 6.0 * 3600.0;
        public const double ReconcileSeconds = 8.0;
        public const double ReportSeconds = 90.0;
        public const double CommanderAwaySeconds = 30.0;
        public const double MaximumStep = 5.0;
        public const double WaitRecheckSeconds = 5.0;

        /// <summary>
        /// Doubles for each step above Low: 1, 2, 4, 8. Low and any value not listed give 1.
        /// </summary>
        public static double RiskMultiplier(CampaignRisk risk)
        {
            switch (risk)
            {
                case CampaignRisk.Medium: return 2.0;
                case CampaignRisk.High: return 4.0;
                case CampaignRisk.Extreme: return 8.0;
                default: return 1.0;
            }
        }

        // Danger tiré des chiffres de la créature. Un boss est élevé avant le
        // palier 3 et extrême ensuite.
        public static CampaignRisk CreatureRisk(CkCreature creature, int biomeTier)
        {
            // An unknown creature is treated as Medium instead of failing.
            if (creature == null) return CampaignRisk.Medium;
            if (creature.IsBoss) return biomeTier < 3 ? CampaignRisk.High : CampaignRisk.Extreme;
            // A weighted threat score. Damage is floored at 1, health adds one unit per 300, and
            // each level past 1 adds 20%. For example, damage 20, health 300 and level 2 give 20 ×
            // 2 × 1.2 = 48, which is Medium. The same creature marked passive scores 14.4, which
            // is Low.
            double menace = System.Math.Max(1, creature.MaxAttackDamage)
                * (1.0 + System.Math.Max(0, creature.Health) / 300.0)
                * (1.0 + 0.2 * System.Math.Max(0, creature.Level - 1));
            if (creature.Passive) menace *= 0.3;
            if (menace < 25.0) return CampaignRisk.Low;
            if (menace < 70.0) return CampaignRisk.Medium;
            if (menace < 200.0) return CampaignRisk.High;
            return CampaignRisk.Extreme;
        }

        public static CampaignRisk BiomeRisk(int tier)
        {
            // Tier 0 or below is Low, 1 is Medium, 2 is High, and 3 or above is Extreme.
            if (tier <= 0) return CampaignRisk.Low;
            if (tier == 1) return CampaignRisk.Medium;
            if (tier == 2) return CampaignRisk.High;
            return CampaignRisk.Extreme;
        }

        // Un donjon est un cran plus dur que le biome où il niche.
        public static CampaignRisk DungeonRisk(int tier)
        {
            // Adds one to the biome risk's underlying integer and clamps it to 1..3. Tier 0
            // therefore maps to the value 1, and every tier from 2 up maps to 3.
            return (CampaignRisk)System.Math.Min(3, System.Math.Max(1, (int)BiomeRisk(tier) + 1));
        }

        public static CampaignRisk Max(CampaignRisk a, CampaignRisk b) { return a >= b ? a : b; }

        /// <summary>
        /// Combat phases always need a readiness check. ChainItem, FindLocation and Explore need
        /// one only from Medium risk up. Every other kind needs none.
        /// </summary>
        public static bool NeedsReadiness(CampaignPhaseKind kind, CampaignRisk risk)
        {
            switch (kind)
            {
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.FightBoss:
                case CampaignPhaseKind.DungeonExpedition:
                case CampaignPhaseKind.DefeatCreature:
                    return true;
                case CampaignPhaseKind.HuntCreature:
                    return true;
                case CampaignPhaseKind.ChainItem:
                case CampaignPhaseKind.FindLocation:
                case CampaignPhaseKind.Explore:
                    return risk >= CampaignRisk.Medium;
            }
            return false;
        }

        /// <summary>
        /// Boss-like fights need the Boss right, dungeons need Dungeon, and either build kind needs
        /// Build. Anything else needs None.
        /// </summary>
        public static CampaignRights RightFor(CampaignPhaseKind kind)
        {
            switch (kind)
            {
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.FightBoss:
                case CampaignPhaseKind.DefeatCreature:
                    return CampaignRights.Boss;
                case CampaignPhaseKind.DungeonExpedition:
                    return CampaignRights.Dungeon;
                case CampaignPhaseKind.BuildStation:
                case CampaignPhaseKind.BuildStructure:
                    return CampaignRights.Build;
            }
            return CampaignRights.None;
        }

        // Phases où le commandant doit rester à portée (tables, coffre).
        public static bool NeedsCommanderInRange(CampaignPhase phase)
        {
            if (phase == null) return false;
            switch (phase.Kind)
            {
                case CampaignPhaseKind.Prepare:
                case CampaignPhaseKind.StarterKit:
                case CampaignPhaseKind.ChainItem:
                case CampaignPhaseKind.BuildStation:
                case CampaignPhaseKind.Smelt:
                case CampaignPhaseKind.Craft:
                case CampaignPhaseKind.BuildStructure:
                case CampaignPhaseKind.Brew: return true;
                case CampaignPhaseKind.Deliver: return phase.Where == "chest";
                default: return false;
            }
        }

        // Budget de temps d'une phase, en secondes.
        public static int BudgetSeconds(CampaignPhaseKind kind, int amount)
        {
            // The amount is clamped to 1..200 first, so zero or a negative amount counts as one;
            // each kind then caps it again. For example, ChainItem with 50 gives 600 + 20 × 50 =
            // 1600 seconds, and with 500 gives n = 200, capped to 120, so 3000 seconds. Kinds not
            // listed get 300.
            int n = Math.Max(1, Math.Min(amount, 200));
            switch (kind)
            {
                case CampaignPhaseKind.Prepare: return 600;
                case CampaignPhaseKind.StarterKit: return 900;
                case CampaignPhaseKind.HuntCreature: return 900 + 120 * Math.Min(n, 30);
                case CampaignPhaseKind.SummonBoss: return 2820;
                case CampaignPhaseKind.FightBoss: return 900;
                case CampaignPhaseKind.ChainItem: return 600 + 20 * Math.Min(n, 120);
                case CampaignPhaseKind.FindLocation: return 1200;
                // A dungeon gets the boss staging allowance of 2400 seconds.
                case CampaignPhaseKind.DungeonExpedition: return SummonBossStagingSeconds;
                case CampaignPhaseKind.BuildStation: return 900;
                case CampaignPhaseKind.Smelt: return 600 + 30 * Math.Min(n, 120);
                case CampaignPhaseKind.Craft: return 300 + 20 * Math.Min(n, 60);
                case CampaignPhaseKind.Brew: return 300 + 20 * Math.Min(n, 60);
                case CampaignPhaseKind.Deliver: return 900;
                case CampaignPhaseKind.Recover: return 1800;
                case CampaignPhaseKind.Wait: return 600;
                case CampaignPhaseKind.BuildStructure: return 3600;
                case CampaignPhaseKind.Explore: return 1800;
                case CampaignPhaseKind.DefeatCreature: return 900;
            }
            return 300;
        }

        // Budget d'une chasse : base plus un forfait par prise, plafonné à six heures.
        public static int HuntKillBudgetSeconds(int kills)
        {
            // Kills are clamped to 1..100000, and the per-kill estimate is computed in long. For
            // example, one kill gives an adaptive 900 but a hunt budget of 1020, so 1020 wins.
            // Five kills give 2100 against 1500, so 2100. From 71 kills the adaptive value passes
            // 21600 and is cut to six hours.
            int n = Math.Max(1, Math.Min(kills, 100000));
            long adaptive = 600L + 300L * n;
            if (adaptive > 21600L) return 21600;
            return (int)Math.Min(21600L, Math.Max((long)BudgetSeconds(CampaignPhaseKind.HuntCreature, n), adaptive));
        }

        public static int FightBossBudgetSeconds(int bossHealth)
        {
            // Un boss lourd reçoit un budget plancher plus long.
            int observed = BudgetSeconds(CampaignPhaseKind.FightBoss, 1);
            // Bosses below 2000 health keep the 900-second FightBoss budget. Heavier ones get at
            // least 1620.
            if (bossHealth < HeavyBossHealth) return observed;
            return Math.Max(observed, HeavyFightBossSeconds);
        }

        /// <summary>
        /// Search radius grows with risk: 450, 700, 1400, then 2400. Low and unknown values use
        /// 450.
        /// </summary>
        public static float DistanceFor(CampaignRisk risk)
        {
            switch (risk)
            {
                case CampaignRisk.Medium: return 700f;
                case CampaignRisk.High: return HuntDistance;
                case CampaignRisk.Extreme: return 2400f;
                default: return 450f;
            }
        }

        // Une chasse porte au moins jusqu'à HuntDistance.
        public static float DistanceFor(CampaignPhaseKind kind, CampaignRisk risk)
        {
            // Hunts never search less than 1400, so Low and Medium hunts widen to 1400 while
            // Extreme keeps 2400.
            float distance = DistanceFor(risk);
            if (kind != CampaignPhaseKind.HuntCreature) return distance;
            return Math.Max(distance, HuntDistance);
        }
    }
}
