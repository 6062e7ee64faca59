using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A ranged boss's volleys: whether one threatens the companion now, and whether the walk to a
    /// rest would cost more health inside his ranged band than she can spare.
    /// </summary>
    public static class BossVolley
    {
        /// <summary>Metres a second the companion covers on the walk to a rest (a run); chosen here.</summary>
        public const float WalkSpeed = 6f;

        /// <summary>
        /// A volley threatens: the boss is seen and in sight, targets the companion, has a ranged
        /// band and a volley that hurts.
        /// </summary>
        public static bool Threat(in BossFightFacts f)
            => f.BossSeen && f.BossVisible && f.BossTargetsNpc && f.BossVolleyBurst > 0f
               && f.BossRangedMax > 0f && f.BossRangedMax > f.BossRangedMin;

        /// <summary>
        /// Under a volley threat, the walk's metres inside the band give the seconds exposed, and
        /// with the volley interval the volleys taken (at least one once any metre is in the band).
        /// The walk is blocked when those volleys would bring health to the survival floor.
        /// </summary>
        public static bool RestWalkBlocked(BossFightPolicy policy, in BossFightFacts f)
        {
            if (policy == null || !Threat(in f) || !(f.RestWalkBandMeters > 0f)) return false;
            double seconds = f.RestWalkBandMeters / WalkSpeed;
            double volleys = f.BossVolleyInterval > 0f ? Math.Max(1d, Math.Ceiling(seconds / f.BossVolleyInterval)) : 1d;
            return f.Hp - volleys * f.BossVolleyBurst <= policy.SurvivalFloor;
        }
    }
}
