using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Rest floors for when the light runs out while someone is still hurt.</summary>
    public static class ReadinessRestFloor
    {
        /// <summary>
        /// The rest floors used when a boss is waiting.
        ///
        /// "Walk back at seventy" reads as kindness and is still leaving. The
        /// floors come from the boss profile scaled by the strictness that the
        /// deaths, the safety level and the risk give, capped at full.
        /// </summary>
        public static void ForBoss(int deaths, int safetyLevel, CampaignRisk risk,
                                   out float health, out float stamina)
        {
            var profile = ReadinessProfiles.For(ReadinessActivity.BossFight);
            // Deaths are clamped to zero or more and the safety level to 0..3 before strictness is
            // computed.
            float strictness = ReadinessEvaluator.Strictness(
                new ReadinessFacts { DeathCount = Math.Max(0, deaths),
                                     SafetyLevel = Math.Max(0, Math.Min(3, safetyLevel)) }, risk);
            // For example, a strictness of 1.1 makes 0.95 × 1.1 = 1.045, which is capped at 1.0,
            // so the boss waits for full health.
            health = Math.Min(1f, profile.MinHealth * strictness);
            stamina = Math.Min(1f, profile.MinStamina * strictness);
        }
    }
}
