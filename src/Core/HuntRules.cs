using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Shared rules for filtering sightings, scoring candidates, and confirming shots.</summary>
    public static class HuntRules
    {
        /// <summary>
        /// Wanted test for any creature: it matches the subject prefab, or it carries wanted
        /// drops.
        /// </summary>
        public static bool WantedBy(in HuntSighting s, string subject)
            => string.Equals(s.Prefab, subject, StringComparison.OrdinalIgnoreCase)
               || s.WantedPerKill > 0f;

        /// <summary>Hard exclusions plus danger and world leash classification.</summary>
        public static HuntVerdict Admit(in HuntSighting s, in HuntSelf self, string subject, HuntPolicy policy, in HuntLimits limits, ISet<int> blacklist, int trackedId = 0, bool sensed = false)
        {
            // The check order decides which reason is reported. A dead player reports Dead, not
            // Player.
            if (!s.Valid || string.IsNullOrEmpty(subject))
                return HuntVerdict.Reject(HuntReject.InvalidData);

            if (s.Dead) return HuntVerdict.Reject(HuntReject.Dead);
            if (s.IsPlayer) return HuntVerdict.Reject(HuntReject.Player);
            if (s.Tamed) return HuntVerdict.Reject(HuntReject.Tamed);
            if (s.IsBoss) return HuntVerdict.Reject(HuntReject.Boss);

            // This passes on a case-insensitive prefab match or on any wanted drops. Levels above
            // MaxLevel (default 2) are refused.
            if (!WantedBy(in s, subject)) return HuntVerdict.Reject(HuntReject.NotWanted);
            if (s.Level > policy.MaxLevel) return HuntVerdict.Reject(HuntReject.LevelTooHigh);

            // Sensed sightings skip only the radius and visibility checks. Water, blacklist, reach
            // and leash still apply.
            if (!sensed)
            {
                // A trackedId of 0 means none, so only a nonzero tracked id earns the larger
                // radius.
                float radius = trackedId != 0 && s.Id == trackedId
                    ? Math.Max(policy.SenseRadius, policy.TrackRadius)
                    : policy.SenseRadius;
                if (s.Distance > radius) return HuntVerdict.Reject(HuntReject.OutsideSense);
                if (!s.Visible) return HuntVerdict.Reject(HuntReject.NotVisible);
            }

            if (s.InWater) return HuntVerdict.Reject(HuntReject.InWater);
            if (blacklist != null && blacklist.Contains(s.Id)) return HuntVerdict.Reject(HuntReject.Blacklisted);
            if (limits.KeepInReach && s.Unsimulated) return HuntVerdict.Reject(HuntReject.OutsideReach);
            // The leash applies only with a positive limit and a known base.
            if (limits.MaxDistanceFromBase > 0f && limits.Base.Known && limits.Base.DistanceTo(s.Point) > limits.MaxDistanceFromBase)
                return HuntVerdict.Reject(HuntReject.OutsideLeash);

            HuntRiskClass risk = HuntRisk.Classify(in s, in self, 0.30f);
            // Menaces are refused whatever the ceiling is, so the ceiling only filters Cautious
            // against Harmless, which map to Medium and Low.
            if (HuntRisk.IsMenace(risk)) return HuntVerdict.Reject(HuntReject.Dangerous, risk);
            if (HuntRisk.ToCampaignRisk(risk) > limits.RiskCeiling)
                return HuntVerdict.Reject(HuntReject.Hostile, risk);

            return HuntVerdict.Accept(risk);
        }

        /// <summary>
        /// Ranking for sensed prey. Expected drops dominate the score, then distance.
        /// </summary>
        public static float Score(in HuntSighting s, HuntRiskClass risk, bool isCurrent, bool hasBow)
        {
            // Drop worth is capped at 3 and adds at most 12. For example, 0.5 per kill at 8 m,
            // calm, unhurt and not current scores 1 + 2 + 3 = 6.
            float worth = System.Math.Min(3f, s.WantedPerKill);
            float score = 1f + 4f * worth;
            // This gives 6 at 0 m, 3 at 8 m and 1.5 at 24 m.
            score += 6f / (1f + s.Distance / 8f);
            // Startled prey costs only 0.5 with a loaded bow but 3 without one.
            if (s.Alerted) score -= hasBow ? 0.5f : 3f;
            if (risk == HuntRiskClass.Cautious) score -= 3f;
            if (s.HealthRatio < 0.99f) score += 1f;
            // The current target wins unless another candidate beats it by more than 2.5.
            if (isCurrent) score += 2.5f;
            return score;
        }

        /// <summary>Deterministic best candidate. Equal scores keep the earlier sighting.</summary>
        public static bool TryChoose(IReadOnlyList<HuntSighting> sightings, in HuntSelf self, string subject, HuntPolicy policy, in HuntLimits limits, ISet<int> blacklist, int currentId, out HuntSighting best, out HuntRiskClass risk)
            => TryChoose(sightings, in self, subject, policy, in limits, blacklist, currentId, 0, out best, out risk);

        public static bool TryChoose(IReadOnlyList<HuntSighting> sightings, in HuntSelf self,
            string subject, HuntPolicy policy, in HuntLimits limits, ISet<int> blacklist, int currentId,
            int trackedId, out HuntSighting best, out HuntRiskClass risk)
        {
            best = default;
            risk = HuntRiskClass.Harmless;
            float bestScore = float.NegativeInfinity;
            bool found = false;

            // Sightings must not be null. Blacklist may be null.
            for (int i = 0; i < sightings.Count; i++)
            {
                HuntSighting s = sightings[i];
                HuntVerdict verd = Admit(in s, in self, subject, policy, in limits, blacklist, trackedId, sensed: false);
                // Prey standing next to a menace is skipped.
                if (!verd.Accepted || NearMenace(sightings, in s, in self)) continue;

                // The bow counts only with ammo above zero, matching EngageDistanceFor.
                float score = Score(in s, verd.Risk, s.Id == currentId, self.HasBow && self.Ammo > 0);
                // A candidate must beat the best by more than 0.0001, so ties keep the earliest
                // sighting.
                if (score <= bestScore + 0.0001f) continue;

                best = s;
                bestScore = score;
                risk = verd.Risk;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// The nearest visible, admitted prey already within engage range of a loaded bow,
        /// calm animals before startled ones.
        /// </summary>
        public static bool TryNextInRange(IReadOnlyList<HuntSighting> sightings, in HuntSelf self,
            string subject, HuntPolicy policy, in HuntLimits limits, ISet<int> blacklist,
            out HuntSighting best, out HuntRiskClass risk)
        {
            best = default;
            risk = HuntRiskClass.Harmless;
            // This requires ShootBeforeLoot and a bow with at least one arrow. Otherwise nothing
            // is chosen.
            if (!policy.ShootBeforeLoot || !self.HasBow || self.Ammo < 1) return false;

            float distance = EngageDistanceFor(in self, policy);
            float nearest = float.PositiveInfinity;
            bool found = false, calm = false;
            for (int i = 0; i < sightings.Count; i++)
            {
                HuntSighting s = sightings[i];
                // Range is slant distance, but nearest is compared on flat distance.
                if (!s.Visible || Slant(in s, in self) > distance) continue;
                if (s.Alerted && !policy.ShootStartled) continue;
                // Once a calm candidate is held, startled ones are skipped. A calm one replaces a
                // startled one at any distance.
                if (found && calm && s.Alerted) continue;
                // With equal calmness, only a strictly nearer sighting replaces the held one.
                if (found && calm == !s.Alerted && s.Distance >= nearest) continue;
                // Admit runs after the cheap filters. No tracked id is passed, so SenseRadius
                // applies.
                HuntVerdict verd = Admit(in s, in self, subject, policy, in limits, blacklist, sensed: false);
                if (!verd.Accepted || NearMenace(sightings, in s, in self)) continue;
                best = s;
                risk = verd.Risk;
                nearest = s.Distance;
                found = true;
                calm = !s.Alerted;
            }

            return found;
        }

        /// <summary>
        /// Whether another creature classified as a menace stands near the target.
        /// </summary>
        public static bool NearMenace(IReadOnlyList<HuntSighting> sightings, in HuntSighting target, in HuntSelf self)
        {
            for (int i = 0; i < sightings.Count; i++)
            {
                HuntSighting s = sightings[i];
                // Skips the target itself, and also dead, tamed, player and invalid sightings.
                if (s.Id == target.Id || s.Dead || s.Tamed || s.IsPlayer || !s.Valid) continue;
                if (!HuntRisk.IsMenace(HuntRisk.Classify(in s, in self, 0.30f))) continue;
                if (target.Point.DistanceTo(s.Point) <= HuntRisk.TargetNearMenace) return true;
            }

            return false;
        }

        /// <summary>
        /// Hunter defense: the nearest sensed creature whose threat is imminent. Non-menace
        /// animals are left untouched here.
        /// </summary>
        public static bool TryFindImminent(IReadOnlyList<HuntSighting> sightings, in HuntSelf self, HuntPolicy policy, out HuntSighting menace)
        {
            menace = default;
            float nearest = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < sightings.Count; i++)
            {
                HuntSighting s = sightings[i];
                // Dead, tamed, non-aggressive or distant creatures are filtered out inside
                // Imminent.
                if (!s.Valid || s.IsPlayer) continue;
                HuntRiskClass r = HuntRisk.Classify(in s, in self, 0.30f);
                if (!HuntRisk.Imminent(in s, r, policy)) continue;
                // Only a strictly nearer menace replaces the held one, so ties keep the first.
                if (s.Distance >= nearest) continue;
                menace = s; nearest = s.Distance; found = true;
            }

            return found;
        }

        /// <summary>
        /// When to run toward the target: no menace near, the target alerted, beyond engage
        /// range but within tracking range, enough stamina, not encumbered, not in water.
        /// </summary>
        public static bool UseRun(in HuntSighting target, in HuntSelf self, HuntPolicy policy,
            bool menaceNear)
            => !menaceNear
               && target.Alerted && target.Distance > EngageDistanceFor(in self, policy) + 2f
               && target.Distance <= System.Math.Max(policy.SenseRadius, policy.TrackRadius)
               && self.StaminaRatio >= 0.60f && !self.Encumbered && !self.InWater;

        /// <summary>
        /// Running to a last-seen position: the same gates, measured against where the animal was.
        /// </summary>
        public static bool UseRunToLastSeen(in HuntSighting last, float distance, in HuntSelf self, HuntPolicy policy)
            => last.Alerted && !float.IsNaN(distance) && distance > EngageDistanceFor(in self, policy) + 2f
               && self.StaminaRatio >= 0.60f && !self.Encumbered && !self.InWater;

        /// <summary>
        /// Running to a sensed point: no alert gate and no engage-range gate, only a minimum distance.
        /// </summary>
        public static bool UseRunToSensed(float distance, in HuntSelf self, HuntPolicy policy)
            => !float.IsNaN(distance) && distance > policy.SenseRunBeyond
               && self.StaminaRatio >= 0.60f && !self.Encumbered && !self.InWater;

        /// <summary>
        /// Distance at which the hunter takes up a shooting position. A bow with arrows uses
        /// the larger of the engage and bow engage distances.
        /// </summary>
        public static float EngageDistanceFor(in HuntSelf self, HuntPolicy policy)
            => self.HasBow && self.Ammo > 0
                ? System.Math.Max(policy.EngageDistance, policy.BowEngageDistance)
                : policy.EngageDistance;

        /// <summary>
        /// Walk-down band: 80% of engage distance, min 1.5 m.
        /// </summary>
        public static float StopDistance(HuntPolicy policy)
            => System.Math.Max(1.5f, policy.EngageDistance * 0.8f);

        /// <summary>Holding band under a known weapon, so a bow walk reaches arrow distance.</summary>
        public static float StopDistance(in HuntSelf self, HuntPolicy policy)
            => System.Math.Max(1.5f, EngageDistanceFor(in self, policy) * 0.8f);

        /// <summary>
        /// Whether an attack on a visible target within engage distance is permitted.
        /// </summary>
        public static bool ShouldPermit(in HuntSighting target, HuntPolicy policy)
            => target.Visible && target.Distance <= policy.EngageDistance;

        /// <summary>
        /// Unlike the flat overload, this one uses slant range and the bow engage distance when a
        /// loaded bow is held.
        /// </summary>
        public static bool ShouldPermit(in HuntSighting target, in HuntSelf self, HuntPolicy policy)
            => target.Visible && Slant(in target, in self) <= EngageDistanceFor(in self, policy);

        /// <summary>
        /// 3-D range including the height difference; falls back to the flat distance when the
        /// height difference is not finite.
        /// </summary>
        public static float Slant(in HuntSighting s, in HuntSelf self)
        {
            // For example, 12 m flat with 5 m of height difference gives 13 m.
            float dy = s.Y - self.Y;
            return float.IsNaN(dy) || float.IsInfinity(dy)
                ? s.Distance
                : (float)System.Math.Sqrt(s.Distance * s.Distance + dy * dy);
        }

        /// <summary>
        /// True only for an alerted target when no bow with ammo is available.
        /// </summary>
        public static bool CanOutrun(in HuntSighting target, in HuntSelf self)
            => target.Alerted && (!self.HasBow || self.Ammo <= 0);
    }
}
