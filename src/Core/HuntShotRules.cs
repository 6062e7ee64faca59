namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the hunter may start a shot at.
    /// </summary>
    public static class HuntShotRules
    {
        /// <summary>The range at which a bow shot is started.</summary>
        public const float BowStartRange = 19f;

        /// <summary>
        /// Hysteresis: once drawing, the shot is held out to this range, so a
        /// small step of the target does not cancel the draw.
        /// </summary>
        public const float BowHoldRange = 22f;

        /// <summary>
        /// The range within which a creature is first taken under the eye
        /// (see <see cref="HuntWatch"/>).
        /// </summary>
        public const float SelectRange = 20f;

        /// <summary>
        /// What is kept under the eye once kept (see <see cref="HuntWatch"/>).
        /// </summary>
        public const float KeepRange = 26f;

        /// <summary>
        /// How long a held creature may be out of the hunter's sight while one
        /// is kept (see <see cref="HuntWatch"/>).
        /// </summary>
        public const double SightGraceSeconds = 2.0;

        /// <summary>
        /// How late a release can be seen: the hunter polls about twice a second
        /// and the target moves, so a shot held out to the attack's reach can
        /// step past it before the releasing poll lands.
        /// </summary>
        public const float ReleaseSlack = 2f;

        /// <summary>
        /// The draw a hunter holds before loosing, as a fraction of a full draw.
        /// </summary>
        public const float ReleaseDraw = 0.85f;

        /// <summary>
        /// How far beyond the projected draw drain the queue keeps in stamina
        /// (see <see cref="DrawAffordable"/>).
        /// </summary>
        public const float DrawSafety = 1.15f;

        /// <summary>
        /// The longest range at which a shot is released.
        /// </summary>
        public const float ReleaseRange = 24f;

        /// <summary>
        /// Whether a shot may be released: a clear line and a known distance
        /// no farther than <see cref="ReleaseRange"/>.
        /// </summary>
        public static bool ReleaseValid(float distance, bool lineClear)
        {
            // NaN is refused explicitly, and an infinite distance fails the range comparison.
            return lineClear && !float.IsNaN(distance) && distance >= 0f && distance <= ReleaseRange;
        }

        /// <summary>
        /// Whether the release draw, started now, can still be afforded without
        /// the stamina reserve breaking after the shot. Any non-finite or
        /// negative input, or a non-positive maximum, refuses.
        /// </summary>
        public static bool DrawAffordable(float stamina, float maxStamina,
            float reserveFraction, float attackCost, float drainPerSecond, float drawDurationMin)
        {
            if (!Finite(stamina) || !Finite(maxStamina) || !Finite(reserveFraction) || !Finite(attackCost)
                || !Finite(drainPerSecond) || !Finite(drawDurationMin))
            {
                return false;
            }
            if (stamina < 0f || maxStamina <= 0f || attackCost < 0f || drainPerSecond < 0f || drawDurationMin < 0f)
            {
                return false;
            }
            // The attack cost plus the drain of an 85% draw, padded by 15%. Cost 10, drain 20/s
            // and a 1 s draw need 10 + 20 × 1 × 0.85 × 1.15 = 29.55.
            return RuntimePolicyRules.HasAttackReserve(stamina, attackCost + drainPerSecond * drawDurationMin * ReleaseDraw * DrawSafety,
                maxStamina, reserveFraction);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// The release reach while attacking, the hold reach while drawing,
        /// and the start reach otherwise.
        /// </summary>
        public static float ReachFor(bool drawing, bool attacking)
        {
            // Attacking outranks drawing. The reaches grow from 19 to 22 to 24 m, so each later
            // stage tolerates the target drifting a little farther out.
            if (attacking) return ReleaseRange;
            return drawing ? BowHoldRange : BowStartRange;
        }
    }

    /// <summary>
    /// The hysteresis over whether one creature is under the hunter's eye: it
    /// is taken within <see cref="HuntShotRules.SelectRange"/> with a clear
    /// line, then kept out to <see cref="HuntShotRules.KeepRange"/> and through
    /// short losses of sight.
    /// </summary>
    public sealed class HuntWatch
    {
        private bool kept;
        /// <summary>
        /// Negative infinity means no clear sighting yet, and grace can only follow one.
        /// </summary>
        private double seenAt = double.NegativeInfinity;

        /// <summary>Whether a kept creature is under the eye.</summary>
        public bool Selected { get { return kept; } }

        public void Reset()
        {
            kept = false;
            seenAt = double.NegativeInfinity;
        }

        /// <summary>
        /// Takes the latest reading of the creature. Returns whether it is
        /// kept under the eye.
        /// </summary>
        public bool Update(double now, float distance, bool lineClear, bool alive)
        {
            // A dead creature or an unknown distance ends the keeping.
            if (!alive || float.IsNaN(distance) || distance < 0f)
            {
                Reset();
                return false;
            }
            // A creature at 23 m is not taken, but one already kept stays under the eye.
            float reach = kept ? HuntShotRules.KeepRange : HuntShotRules.SelectRange;
            // Out of reach ends the keeping at once.
            if (distance > reach)
            {
                // Only kept is cleared. A later take still needs a clear line, so the old seenAt
                // grants no grace.
                kept = false;
                return false;
            }
            if (lineClear)
            {
                seenAt = now;
                kept = true;
                return true;
            }
            // A creature seen clearly at 10.0 s is still kept at 11.5 s with a blocked line and
            // dropped at 12.1 s.
            if (kept && now - seenAt <= HuntShotRules.SightGraceSeconds) return true;
            kept = false;
            return false;
        }

        /// <summary>The current reach: the select range until something is kept, the keep range while it is.</summary>
        public float Reach { get { return kept ? HuntShotRules.KeepRange : HuntShotRules.SelectRange; } }
    }
}
