using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the companion is about to do.</summary>
    public sealed class ReadinessRequest
    {
        public ReadinessActivity Activity;
        /// <summary>
        /// Subject is never null here. For and ForPhase replace null with "", and other code tests
        /// only its length.
        /// </summary>
        public string Subject = "";
        public float PlannedSeconds;
        public int ToolTier;
        public string ToolSkill = "";
        public string ToolItem = "";
        public string Biome = "";
        public CampaignRisk Risk;
        public bool Bootstrap;

        // Raised by a campaign need's magnitude.
        public float MinHealth;
        public float MinStamina;
        public float MinArmor;
        public int MinFoodUnits;
        public int MinFreeSlots;
        public int MinWeaponTier;
        public int MinArrows;

        public static ReadinessRequest For(ReadinessActivity activity, string subject = "")
            => new ReadinessRequest { Activity = activity, Subject = subject ?? "" };

        /// <summary>
        /// What kind of readiness a phase's journey should be checked under.
        ///
        /// HuntCreature hunts; DefeatCreature hunts unless the subject is a
        /// boss. SummonBoss and FightBoss carry the same floors as each other:
        /// the campaign separates them only to say "stock the trophy" before
        /// "put it down", which a gate keyed on the creature already gets right.
        ///
        /// An honest mismatch is possible and accepted: a Bronze mining trip
        /// legitimately stocks a copper tool first. Mining stays separate from
        /// harvest because harvest floors differ.
        /// </summary>
        public static ReadinessActivity ActivityOf(CampaignPhaseKind kind, string subject,
                                                   IReadinessKnowledge knowledge)
        {
            switch (kind)
            {
                case CampaignPhaseKind.HuntCreature:
                    return ReadinessActivity.Hunt;

                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.FightBoss:
                    return ReadinessActivity.BossFight;

                case CampaignPhaseKind.DefeatCreature:
                    ReadinessCreatureFact creature;
                    // Without knowledge, with an empty subject, or for an unknown creature,
                    // DefeatCreature falls back to Hunt.
                    if (knowledge != null && subject.Length > 0 && knowledge.TryGetCreature(subject, out creature)
                        && creature != null && creature.Boss)
                        return ReadinessActivity.BossFight;
                    return ReadinessActivity.Hunt;

                case CampaignPhaseKind.DungeonExpedition:
                    return ReadinessActivity.Dungeon;

                case CampaignPhaseKind.FindLocation:
                case CampaignPhaseKind.Explore:
                    return ReadinessActivity.LongTravel;

                case CampaignPhaseKind.ChainItem:
                    string skill;
                    int tier;
                    // Only a harvest tool whose skill is exactly "Pickaxes" makes a MiningTrip.
                    // Any other tool, or none, gives LocalWork.
                    return knowledge != null && subject.Length > 0
                           && knowledge.TryGetHarvestTool(subject, out skill, out tier)
                           && string.Equals(skill, "Pickaxes", StringComparison.Ordinal)
                        ? ReadinessActivity.MiningTrip
                        : ReadinessActivity.LocalWork;

                default:
                    return ReadinessActivity.LocalWork;
            }
        }

        /// <summary>
        /// Builds a readiness request for one campaign phase, so driving and
        /// pausing read the journey the campaign has in hand instead of guessing.
        /// </summary>
        public static ReadinessRequest ForPhase(CampaignPhaseKind kind, string subject,
                                                IReadinessKnowledge knowledge)
        {
            var request = new ReadinessRequest { Activity = ActivityOf(kind, subject ?? "", knowledge),
                                                  Subject = subject ?? "" };
            // On a mining trip the subject doubles as the tool item the trip is checked against.
            if (request.Activity == ReadinessActivity.MiningTrip)
                request.ToolItem = subject ?? "";
            return request;
        }

        /// <summary>
        /// Raises the floors by what the campaign says it needs, never lowers
        /// them: a larger morale drain raises a vitals floor, armour fitting a
        /// hazard raises an armour floor.
        /// </summary>
        public void ApplyNeeds(IEnumerable<CampaignNeed> needs)
        {
            if (needs == null) return;
            foreach (var need in needs)
            {
                // Null needs and needs not marked Valid are skipped, not treated as zero.
                if (need == null || !need.Valid) continue;
                switch (need.Kind)
                {
                    // The percentage becomes a part of 1, capped at full. For example, 80 gives
                    // 0.80 and 150 gives 1.0. Max keeps a lower need from reducing an earlier
                    // floor.
                    case CampaignNeedKind.Health: MinHealth = Math.Max(MinHealth, Math.Min(1f, need.Amount / 100f)); break;
                    case CampaignNeedKind.Rest: MinStamina = Math.Max(MinStamina, Math.Min(1f, need.Amount / 100f)); break;
                    case CampaignNeedKind.Food: MinFoodUnits = Math.Max(MinFoodUnits, need.Amount); break;
                    case CampaignNeedKind.Armor: MinArmor = Math.Max(MinArmor, need.Amount); break;
                    case CampaignNeedKind.Weapon: MinWeaponTier = Math.Max(MinWeaponTier, need.Amount); break;
                    case CampaignNeedKind.Ammo: MinArrows = Math.Max(MinArrows, need.Amount); break;
                    case CampaignNeedKind.Capacity: MinFreeSlots = Math.Max(MinFreeSlots, need.Amount); break;
                    case CampaignNeedKind.Tool:
                        // The tier keeps the highest value across tool needs, but the skill is
                        // overwritten by the last need that names one.
                        if (need.Id.Length > 0) { ToolSkill = need.Id; ToolTier = Math.Max(ToolTier, need.Amount); }
                        break;
                }
            }
        }
    }
}
