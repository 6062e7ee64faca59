namespace Altarex.Valheim.LivingCompanion.Core
{
    /// Once retreat meaningfully starts, every reason may vanish without ending
    /// the episode early. This is what prevents rapid Follow/Retreat
    /// alternation near a safe distance.
    public static class DisengageRules
    {
        public const float ReturnFraction = 0.65f;
        public const float MinimumSeconds = 3f;
        public const float GiveUpSeconds = 40f;
        public const float SafeDistance = 30f;
        public const float MinimumHitShare = 0.12f;

        /// <summary>
        /// Only health-driven causes start an episode, and only when the worst single hit is at
        /// least 12% of health. A NaN share never starts one.
        /// </summary>
        public static bool Starts(RetreatCause cause, float worstHitShare)
        {
            if (cause != RetreatCause.Health && cause != RetreatCause.LethalHit &&
                cause != RetreatCause.Aggregate)
            {
                return false;
            }
            return CombatMath.Finite(worstHitShare) && worstHitShare >= MinimumHitShare;
        }

        /// <summary>
        /// Non-finite input or negative elapsed time ends the episode. Example: at 2 s it holds
        /// even at full health; at 10 s it holds only while health is under 65% and the attacker is
        /// within 30 m; at 40 s it ends regardless.
        /// </summary>
        public static bool Holds(float secondsSinceStart, float healthFraction, float distance)
        {
            if (!CombatMath.Finite(secondsSinceStart) ||
                !CombatMath.Finite(healthFraction) ||
                !CombatMath.Finite(distance) ||
                secondsSinceStart < 0f)
            {
                return false;
            }
            if (secondsSinceStart >= GiveUpSeconds)
            {
                return false;
            }
            if (secondsSinceStart < MinimumSeconds)
            {
                return true;
            }
            return healthFraction < ReturnFraction && distance < SafeDistance;
        }
    }

    /// Only a close enemy aimed at the NPC or the commander, or one that is
    /// attacking, is noticed. It must not respond to every distant mob in range.
    public static class ThreatNoticeRules
    {
        public const float AimedMeters = 14f;
        public const float AttackingMeters = 8f;

        public static bool Notices(
            bool enemy,
            bool dead,
            bool asleep,
            float distance,
            bool aimedAtNpc,
            bool aimedAtCommander,
            bool attacking)
        {
            // A negative or non-finite distance is not a usable position, so nothing is noticed.
            if (!enemy || dead || asleep || float.IsNaN(distance) ||
                float.IsInfinity(distance) || distance < 0f)
            {
                return false;
            }
            // An aimed enemy counts out to 14 m. One that is attacking but not aimed counts only
            // within 8 m.
            if ((aimedAtNpc || aimedAtCommander) && distance <= AimedMeters)
            {
                return true;
            }
            return attacking && distance <= AttackingMeters;
        }
    }
}
