/*
 * Decides whether a companion is fit to start a risky phase. CampaignDefaultReadiness first
 * derives a risk from the knowledge base: creature stats, else a dungeon or biome tier from the
 * location, else the subject's or phase's biome. It then raises that risk by phase kind and
 * context.PhaseRisk. Next it compares health, stamina, food, weapons, armor, wear, pack space and
 * time of day with thresholds that rise with risk and SafetyLevel. Each shortfall becomes a
 * CampaignNeed plus a summary fragment. CampaignReadinessGate wraps any rules: it writes
 * bootstrap, risk and biome into the shared context only for the call, restores them afterwards,
 * then drops the needs it tolerates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Règles par défaut de préparation avant une phase risquée : santé,
    // endurance, vivres, armes, armure, usure, place et jour. Les seuils
    // montent avec le risque.
    public sealed class CampaignDefaultReadiness : ICampaignReadinessRules
    {
        private readonly ICampaignKnowledge kb;
        public CampaignDefaultReadiness(ICampaignKnowledge knowledge)
        {
            // A null knowledge base is rejected at construction, so Evaluate can call kb without
            // checks.
            kb = knowledge ?? throw new ArgumentNullException("knowledge");
        }

        public static float HealthFor(CampaignRisk risk, int safety)
        {
            // Extreme and any unlisted risk fall to 0.95. Each safety level adds 3 points, capped
            // at 0.98, so High with safety 3 gives 0.98 rather than 0.99.
            float baseHealth = risk == CampaignRisk.High ? 0.9f : risk == CampaignRisk.Medium ? 0.8f : risk == CampaignRisk.Low ? 0.6f : 0.95f;
            return Math.Min(0.98f, baseHealth + 0.03f * Math.Max(0, safety));
        }

        public static float StaminaFor(CampaignRisk risk)
        {
            // Unlike health and food, the stamina threshold does not rise with safety.
            return risk == CampaignRisk.High ? 0.8f : risk == CampaignRisk.Medium ? 0.7f : risk == CampaignRisk.Low ? 0.5f : 0.9f;
        }

        public static int FoodFor(CampaignRisk risk, int safety)
        {
            int baseFood = risk == CampaignRisk.High ? 2 : risk == CampaignRisk.Medium ? 1 : risk == CampaignRisk.Low ? 0 : 3;
            // Safety adds at most two rations, so Extreme with safety 3 asks for 3 + 2 = 5.
            return baseFood + Math.Min(2, Math.Max(0, safety));
        }

        public CampaignReadiness Evaluate(CampaignPhaseKind kind, string subject, CampaignContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            var result = new CampaignReadiness();
            subject = subject ?? "";
            // Kinds that are not gated pass at once, and the knowledge base is never consulted for
            // them.
            if (!IsGated(kind)) { result.Ready = true; return result; }
            // Safety is clamped to 0..3 so the threshold formulas stay bounded.
            int safety = Math.Max(0, Math.Min(3, context.SafetyLevel));
            // The same subject is looked up as both a creature and a location. A creature, when
            // found, decides the biomes and the risk.
            CkCreature creature = kb.Creature(subject);
            CkLocation from = kb.Location(subject);
            IReadOnlyList<string> biomes = creature != null ? creature.Biomes : (from != null ? from.Biomes : new string[0]);
            int tier = TierOf(biomes);
            CampaignRisk risk = creature != null ? CampaignPolicy.CreatureRisk(creature, tier)
                : (from != null && from.IsDungeon ? CampaignPolicy.DungeonRisk(tier) : CampaignPolicy.BiomeRisk(tier));
            // The subject itself may name a biome; otherwise the context's phase biome is used.
            // That biome can only raise risk for subjects that are neither creatures nor dungeons.
            CkBiome zone = kb.Biome(subject) ?? (context.PhaseBiome.Length > 0 ? kb.Biome(context.PhaseBiome) : null);
            if (creature == null && (from == null || !from.IsDungeon) && zone != null) risk = CampaignPolicy.Max(risk, CampaignPolicy.BiomeRisk(zone.Tier));
            // Une expédition en donjon est au moins de risque moyen.
            if (kind == CampaignPhaseKind.DungeonExpedition) risk = CampaignPolicy.Max(risk, CampaignRisk.Medium);
            // The caller's phase risk acts as a floor under everything derived above.
            risk = CampaignPolicy.Max(risk, context.PhaseRisk);

            var text = new StringBuilder();
            // Collects reason fragments joined by ", " for the summary.
            System.Action<string> say = part =>
            {
                if (text.Length > 0) text.Append(", ");
                text.Append(part);
            };

            float hp = HealthFor(risk, safety);
            if (context.HealthRatio < hp)
            {
                // The need carries the health threshold as a whole percent, rounded up.
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.HealingFood, "", (int)Math.Ceiling(hp * 100f)));
                say("HP " + Percent(context.HealthRatio) + " < " + Percent(hp));
            }
            float sta = StaminaFor(risk);
            if (context.StaminaRatio < sta)
            {
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.StaminaFood, "", (int)Math.Ceiling(sta * 100f)));
                say("stamina " + Percent(context.StaminaRatio) + " < " + Percent(sta));
            }
            // Déjà rassasié, une ration de moins suffit.
            int food = FoodFor(risk, safety);
            // Food is short only below the target, and a fed companion gets one ration of slack.
            // For example, High risk with safety 1 asks for 3: a fed companion with 2 passes, an
            // unfed one with 2 does not.
            if (food > 0 && context.HealingFoodUnits < food && (!context.Fed || context.HealingFoodUnits < food - 1))
            {
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.Food, "", food));
                say("food " + context.HealingFoodUnits.ToString(CultureInfo.InvariantCulture) + " < " + food.ToString(CultureInfo.InvariantCulture));
            }
            // Weapon checks are skipped during bootstrap and at Low risk, except for hunts, which
            // are checked even at Low.
            if (!context.Bootstrap && (risk != CampaignRisk.Low || kind == CampaignPhaseKind.HuntCreature))
            {
                // A passive hunt target needs a bow and at least 20 ammo; a melee weapon does not
                // count here.
                if (creature != null && creature.Passive && kind == CampaignPhaseKind.HuntCreature)
                {
                    if (context.BowTier < 1)
                    {
                        result.Missing.Add(new CampaignNeed(CampaignNeedKind.Weapon, "ranged", 1));
                        say("no bow");
                    }
                    if (context.AmmoUnits < 20)
                    {
                        result.Missing.Add(new CampaignNeed(CampaignNeedKind.Ammo, "", 20));
                        say("ammo " + context.AmmoUnits.ToString(CultureInfo.InvariantCulture) + " < 20");
                    }
                }
                else if (context.WeaponTier < 1 && context.BowTier < 1)
                {
                    result.Missing.Add(new CampaignNeed(CampaignNeedKind.Weapon, "melee", 1));
                    say("no weapon");
                }
            }
            // Armor is not checked at Low risk or during bootstrap.
            int armor = RequiredArmor(creature, tier, risk, safety);
            if (!context.Bootstrap && armor > 0 && context.ArmorValue < armor)
            {
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.Armor, "", armor));
                say("armor " + context.ArmorValue.ToString("0", CultureInfo.InvariantCulture) + " < " + armor.ToString(CultureInfo.InvariantCulture));
            }
            // Gear below half durability must be repaired before any non-Low phase.
            if (risk != CampaignRisk.Low && context.WorstDurability < 0.5f)
            {
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.Repair, "repair", 1));
                say("gear worn " + Percent(context.WorstDurability));
            }
            // Donjon et chasse rapportent du butin : il faut de la place.
            if (kind == CampaignPhaseKind.DungeonExpedition || kind == CampaignPhaseKind.HuntCreature)
            {
                // Needs two free slots and no more than 85% of carry weight.
                if (context.FreeSlots < 2 || context.WeightRatio > 0.85f)
                {
                    result.Missing.Add(new CampaignNeed(CampaignNeedKind.CarrySpace, "", 2));
                    say("pack nearly full");
                }
            }
            // Night blocks non-dungeon phases above Low. The gate later removes this need but
            // keeps its fragment in the summary.
            if (kind != CampaignPhaseKind.DungeonExpedition && risk != CampaignRisk.Low && context.IsNight)
            {
                result.Missing.Add(new CampaignNeed(CampaignNeedKind.Daylight, "", 1));
                say("night");
            }
            result.Ready = result.Missing.Count == 0;
            result.Summary = result.Ready ? "ready" : text.ToString();
            return result;
        }

        /// <summary>
        /// This gate ignores risk: ChainItem, FindLocation and Explore are evaluated even at Low.
        /// CampaignPolicy.NeedsReadiness waits for Medium.
        /// </summary>
        internal static bool IsGated(CampaignPhaseKind kind)
        {
            return kind == CampaignPhaseKind.SummonBoss || kind == CampaignPhaseKind.FightBoss
                || kind == CampaignPhaseKind.DungeonExpedition || kind == CampaignPhaseKind.HuntCreature
                || kind == CampaignPhaseKind.DefeatCreature || kind == CampaignPhaseKind.FindLocation
                || kind == CampaignPhaseKind.Explore || kind == CampaignPhaseKind.ChainItem;
        }

        private int TierOf(IReadOnlyList<string> biomes)
        {
            // No biomes gives tier 0. Biomes unknown to the knowledge base give tier 1. Otherwise
            // the lowest known tier wins.
            if (biomes == null || biomes.Count == 0) return 0;
            int best = int.MaxValue;
            foreach (string id in biomes) { var biome = kb.Biome(id); if (biome != null && biome.Tier < best) best = biome.Tier; }
            return best != int.MaxValue ? best : 1;
        }

        private static int RequiredArmor(CkCreature creature, int tier, CampaignRisk risk, int safety)
        {
            if (risk == CampaignRisk.Low) return 0;
            // A known creature expects 30% of its maximum hit; otherwise 6 plus 6 per tier. For
            // example, a 40-damage creature with safety 2 needs ceil(12 × 1.5) = 18 armor.
            double baseHit = creature != null && creature.MaxAttackDamage > 0 ? creature.MaxAttackDamage * 0.3 : 6 + 6 * Math.Max(0, tier);
            // Capped at 100 whatever the damage and safety.
            return (int)Math.Min(100.0, Math.Ceiling(baseHit * (1.0 + 0.25 * Math.Max(0, safety))));
        }

        private static string Percent(float ratio)
        {
            // Clamps to 0..1 and rounds, so 0.456 shows as "46%" and 1.3 as "100%".
            return ((int)Math.Round(Math.Max(0f, Math.Min(1f, ratio)) * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
        }
    }

    // Point d'entrée unique du contrôle de préparation : pose le contexte de
    // phase le temps de l'évaluation, puis filtre les manques tolérés.
    public static class CampaignReadinessGate
    {
        public static CampaignReadiness Evaluate(
            ICampaignReadinessRules rules, CampaignPhaseKind kind, string subject,
            CampaignContext ctx, bool bootstrap,
            CampaignRisk risk = CampaignRisk.Low, string biome = "")
        {
            // The previous values are saved so the context comes back unchanged even if the rules
            // throw.
            bool wasBootstrap = ctx.Bootstrap;
            CampaignRisk previousRisk = ctx.PhaseRisk;
            string previousBiome = ctx.PhaseBiome;
            ctx.Bootstrap = bootstrap;
            ctx.PhaseRisk = risk;
            ctx.PhaseBiome = biome ?? "";
            CampaignReadiness verdict;
            try
            {
                // A null verdict from the rules counts as a pass.
                verdict = rules.Evaluate(kind, subject ?? "", ctx) ?? CampaignReadiness.Pass();
            }
            finally
            {
                ctx.Bootstrap = wasBootstrap;
                ctx.PhaseRisk = previousRisk;
                ctx.PhaseBiome = previousBiome;
            }
            if (verdict.Ready) return verdict;
            // Le jour n'est jamais bloquant ; en amorçage, armes, munitions et
            // armure sont tolérées.
            var filtered = new CampaignReadiness { Summary = verdict.Summary };
            foreach (CampaignNeed need in verdict.Missing)
            {
                if (need.Kind == CampaignNeedKind.Daylight) continue;
                if (bootstrap && (need.Kind == CampaignNeedKind.Weapon || need.Kind == CampaignNeedKind.Ammo || need.Kind == CampaignNeedKind.Armor)) continue;
                filtered.Missing.Add(need);
            }
            // If nothing was dropped, the original verdict object is returned untouched.
            if (filtered.Missing.Count == verdict.Missing.Count) return verdict;
            filtered.Ready = filtered.Missing.Count == 0;
            // If needs remain, the summary still lists every original fragment, tolerated ones
            // included.
            if (filtered.Ready) filtered.Summary = bootstrap ? "ready (bootstrap)" : "ready";
            return filtered;
        }
    }
}
