using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How far the companion walks away from a boss. A withdrawal ends beyond his reach (the ranged
    /// one when he shoots) plus the tactic's margin, never short of the safe distance nor beyond
    /// twice it. Bonemass gets a wider margin for his poison cloud. Margins were chosen here.
    /// </summary>
    public static class BossTactics
    {
        public static readonly BossTactic Default = new BossTactic { RetreatMargin = 5f, Why = "default" };

        private static readonly BossTactic Cloud = new BossTactic { RetreatMargin = 10f, Why = "cloud" };

        public static BossTactic For(string bossId)
            => string.Equals(bossId, "Bonemass", StringComparison.OrdinalIgnoreCase) ? Cloud : Default;

        /// <summary>The walk away from the boss, in metres.</summary>
        public static float RetreatDistance(BossProfile profile, BossTactic tactic, float safeDistance)
        {
            float safe = safeDistance > 0f ? safeDistance : 0f;
            float reach = 0f;
            if (profile != null && profile.Known)
                reach = profile.HasRanged && profile.MaxAttackRange > 0f ? profile.MaxAttackRange : Math.Max(0f, profile.MeleeReach);
            float margin = tactic.RetreatMargin > 0f ? tactic.RetreatMargin : Default.RetreatMargin;
            return Math.Max(safe, Math.Min(reach + margin, 2f * safe));
        }

        /// <summary>
        /// The walk from where the companion stands. Melee-first with a standoff, she walks back out
        /// to the standoff and holds (0) once there; otherwise she walks what is left to the full
        /// withdrawal. An unknown distance (NaN) walks the whole way.
        /// </summary>
        public static float RetreatDistance(BossProfile profile, BossTactic tactic, float safeDistance, BossPosture posture,
            float distance)
        {
            bool known = !float.IsNaN(distance) && !float.IsInfinity(distance);
            float target = posture != null && posture.MeleeFirst && posture.Standoff > 0f
                ? posture.Standoff
                : RetreatDistance(profile, tactic, safeDistance);
            return known ? Math.Max(0f, target - distance) : target;
        }
    }
}
