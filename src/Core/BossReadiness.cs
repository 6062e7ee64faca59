using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether the companion's body is fit for a boss: a readable body, alive, a weapon she can
    /// use (melee, or a bow with enough arrows), not overloaded; with needCalm no other enemies
    /// over the allowance and no hazard at her feet; for the fight itself the starting health and
    /// stamina; and no boss whose hit kills her in fewer than two blows.
    /// </summary>
    public static class BossReadiness
    {
        /// <summary>Fewer blows than this to die is outmatched.</summary>
        public const float MinHitsToDie = 2f;

        public static BossReadinessVerdict Check(in BossSelf self, BossProfile profile, CampaignContext context,
            BossPolicy policy, bool needCalm = false, bool fightStart = false)
        {
            policy = policy ?? new BossPolicy();
            if (!self.Valid) return Refuse(CampaignBlock.Inconsistent, "the body cannot be read");
            if (self.Dead) return Refuse(CampaignBlock.Dead, "dead");
            bool bow = self.HasBow && self.ShotBudget >= policy.MinAmmoForBow;
            if (!self.HasMelee && !bow)
            {
                BossReadinessVerdict v = Refuse(self.HasBow ? CampaignBlock.NoAmmo : CampaignBlock.NoGear,
                    self.HasBow ? "arrows " + self.ShotBudget + " < " + policy.MinAmmoForBow : "no weapon");
                v.Missing.Add(self.HasBow ? new CampaignNeed(CampaignNeedKind.Ammo, "", policy.MinAmmoForBow)
                    : new CampaignNeed(CampaignNeedKind.Weapon, "", 1));
                return v;
            }
            if (self.Encumbered) return Refuse(CampaignBlock.NotReady, "overloaded");
            if (needCalm && self.OtherThreats > Math.Max(0, policy.MaxOtherThreats))
                return Refuse(CampaignBlock.Unsafe, "other enemies " + self.OtherThreats);
            if (needCalm && self.HazardNear) return Refuse(CampaignBlock.Unsafe, "a hazard is near");
            if (fightStart && (self.HealthRatio < policy.StartHealthRatio || self.StaminaRatio < policy.StartStaminaRatio))
            {
                BossReadinessVerdict v = Refuse(CampaignBlock.NotReady,
                    "health " + Pct(self.HealthRatio) + "% (needs " + Pct(policy.StartHealthRatio) + "%), stamina "
                    + Pct(self.StaminaRatio) + "% (needs " + Pct(policy.StartStaminaRatio) + "%)");
                if (self.HealthRatio < policy.StartHealthRatio)
                    v.Missing.Add(new CampaignNeed(CampaignNeedKind.PctHealth, "", Pct(policy.StartHealthRatio)));
                if (self.StaminaRatio < policy.StartStaminaRatio)
                    v.Missing.Add(new CampaignNeed(CampaignNeedKind.PctStamina, "", Pct(policy.StartStaminaRatio)));
                return v;
            }
            if (profile != null && profile.Known && profile.HasReadableAttack
                && ReadinessThreats.HitsToDie(profile.HitAtLevel, self.MaxHealth, self.Armor) < MinHitsToDie)
            {
                BossReadinessVerdict v = Refuse(CampaignBlock.NotReady, "one hit of " + profile.Id + " nearly kills");
                v.Missing.Add(new CampaignNeed(CampaignNeedKind.Armor, "", 1));
                return v;
            }
            return BossReadinessVerdict.Pass();
        }

        private static int Pct(float share) => (int)Math.Round(Math.Max(0f, share) * 100f);

        private static BossReadinessVerdict Refuse(CampaignBlock block, string why)
            => new BossReadinessVerdict { Ready = false, Block = block, Summary = why };
    }
}
