using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The keep-range kite as one rule set: past the keep distance hold and shoot; inside it
    // step back, unless a draw is running outside the opponent's reach, the companion is out
    // of wind, or a run has lasted too long outside the reach - then shoot (or hold).
    public static class KeepRangeKiteRules
    {
        public const float MaxRunSeconds = 4f;
        public const float MinStaminaFraction = 0.12f;      // stop stepping back when out of wind
        public const float ImminentMargin = 1f;             // reach + this counts as in reach
        public const float RollGraceSeconds = 3f;           // how long after a kite step a roll may follow it
        public const float RollMinAway = 0.5f;              // minimum alignment of the kite with the away direction
        public const float RollClearanceMargin = 0.5f;      // free room needed beyond the roll's travel

        public static KiteDecision Decide(KiteDecision basic, bool keepRange, bool mayKite, bool canShoot, bool drawing, float distance, float reach, float keepMeters, float staminaFraction, float runSeconds)
        {
            if (!keepRange || !mayKite || !Finite(distance) || distance < 0f || !Finite(keepMeters))
            {
                return basic;
            }
            if (distance >= keepMeters)
            {
                // past the kite line: hold and shoot
                return canShoot ? KiteDecision.Shoot : KiteDecision.None;
            }
            float r = Finite(reach) && reach > 0f ? reach : 0f;
            // For example, reach 2 treats anything within 3 m as in reach. A non-positive reach
            // leaves only the 1 m margin.
            bool inMouth = distance <= r + ImminentMargin;
            // An ongoing draw outside reach holds still, even when out of wind. This check comes
            // before the stamina check.
            if (drawing && !inMouth)
            {
                return KiteDecision.None;
            }
            // A NaN stamina fraction counts as out of wind.
            if (!(staminaFraction >= MinStaminaFraction))
            {
                return canShoot ? KiteDecision.Shoot : KiteDecision.None;
            }
            // a run that lasted long enough without reaching the opponent's reach stops stepping back
            if (runSeconds >= MaxRunSeconds && !inMouth)
            {
                return canShoot ? KiteDecision.Shoot : KiteDecision.None;
            }
            return KiteDecision.StepBack;
        }

        // The roll direction away from the foe: the kite direction, only shortly after a kite
        // step, with room for the roll and pointing away from the enemy. Returns false when
        // no such direction can be read.
        public static bool RollHeading(float kiteX, float kiteZ, float fromEnemyX, float fromEnemyZ, float clearance, float travel, float secondsSinceKiteStep, out float x, out float z)
        {
            x = z = 0f;
            if (!Finite(kiteX) || !Finite(kiteZ) || !Finite(fromEnemyX) || !Finite(fromEnemyZ) || !Finite(clearance) || !Finite(travel) || !Finite(secondsSinceKiteStep))
            {
                return false;
            }
            // The roll needs half a meter more room than it travels. For example, travel 3 needs
            // clearance 3.5.
            if (secondsSinceKiteStep < 0f || secondsSinceKiteStep > RollGraceSeconds || !(travel > 0f) || clearance < travel + RollClearanceMargin)
            {
                return false;
            }
            float kl = (float)Math.Sqrt((double)(kiteX * kiteX + kiteZ * kiteZ));
            float el = (float)Math.Sqrt((double)(fromEnemyX * fromEnemyX + fromEnemyZ * fromEnemyZ));
            // A near-zero vector has no direction, and dividing by its length would blow up.
            if (!(kl > 1e-3f) || !(el > 1e-3f))
            {
                return false;
            }
            // The cosine of the angle must be at least 0.5, so the kite may turn at most 60° off
            // straight away from the enemy.
            if ((kiteX * fromEnemyX + kiteZ * fromEnemyZ) / (kl * el) < RollMinAway)
            {
                return false;
            }
            x = kiteX / kl;
            z = kiteZ / kl;
            return true;
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
