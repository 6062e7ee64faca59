using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The rules the companion obeys when she sits down. Pure: no Valheim
    /// type, no clock; times are passed in. One sitting per body, left
    /// through standing, never through dying or teleporting.
    ///
    /// Resting lives on the same body and in the same live group as the
    /// rest of the heal group (RestRules). The companion never claims a
    /// bed or a pulled chair: those belong to the master and to other
    /// people. A fire is shared; the bench is taken by arriving and
    /// released by standing.
    /// </summary>
    public static class SitRules
    {
        /// <summary>
        /// Steepest ground, in degrees, that SlopeOk still accepts for sitting down.
        /// </summary>
        public const float MaximumSlopeDegrees = 25f;
        public const float FaceToleranceDegrees = 20f;
        public const float FaceTimeoutSeconds = 3f;
        public const float SettleSeconds = 0.4f;
        public const float ConfirmSeconds = 3f;
        public const float StopRetrySeconds = 1.5f;
        public const float RiseFaultSeconds = 10f;
        /// <summary>
        /// How long a lost condition must hold before SitSession's Debounce counts it.
        /// </summary>
        public const float GraceSeconds = 2f;
        /// <summary>The watchdog: does it rest, does it stay
        /// near the fire, and does the seated body end instead of
        /// standing idle forever.</summary>
        public const float NoRestGraceSeconds = 8f;
        /// <summary>
        /// Twenty minutes in the Seated phase, after which SitSession stands her up through the
        /// watchdog.
        /// </summary>
        public const float MaximumSeatedSeconds = 1200f;

        /// <summary>A leave without a rest (an attack, a moved body, a
        /// slope) that happens again and again is a fight with the
        /// laws: three leaves inside two minutes and the next sit-down
        /// waits out a long cooldown instead of starting again.</summary>
        public const float LoopWindowSeconds = 120f;
        public const int LoopStands = 3;
        public const float LongCooldownSeconds = 120f;
        // The companion sits at a wedge facing the fire so her cloak
        // and hair do not run through the flame: the farthest spot
        // that is still in the fire's own reach. The range rule
        // (StatusEffect.InRange: distance < radius - 0.4) is what
        // readies the heal, so the spot is derived from the heat the
        // warmth actually reaches: never farther from the fire than
        // that minus the same safety margin the range test keeps, but
        // never nearer than a few steps either.
        public const float DefaultSitDistance = 1.6f;
        /// <summary>
        /// Example: a heat radius of 1.8 gives 1.8 - 0.4 = 1.4 m. A radius of 3 is capped at 1.6,
        /// and 1.2 is raised to 1.
        /// </summary>
        public const float MinimumSitDistance = 1f;
        public const float HeatMargin = 0.4f;

        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>The spot the companion seats at, from the heat a
        /// fire's warmth actually reaches. Never beyond the range the
        /// heal itself needs, a few steps of clearance at least; an
        /// unknown radius keeps the old spot.</summary>
        public static float SitDistance(float heatRadius)
        {
            // A non-finite, zero or negative radius gives the default of 1.6 m, not the minimum.
            if (!Finite(heatRadius) || heatRadius <= 0f)
            {
                return DefaultSitDistance;
            }
            float withMargin = heatRadius - HeatMargin;
            // Clamps to the range [MinimumSitDistance, DefaultSitDistance]. The default is the
            // ceiling, so a large fire never pushes the seat farther out.
            return Math.Max(MinimumSitDistance,
                Math.Min(DefaultSitDistance, withMargin));
        }

        /// <summary>Sit only on level ground. Unknown slope is not
        /// enough on its own: the companion must be standing on the
        /// ground in the first place.</summary>
        public static bool SlopeOk(float degrees, bool onGround)
        {
            // A NaN or infinite slope passes as long as she is on the ground. A body that is not
            // on the ground always fails, whatever the slope.
            return onGround && (!Finite(degrees)
                                || degrees <= MaximumSlopeDegrees);
        }

        /// <summary>How long standing is forbidden after a given leave of
        /// the rest.</summary>
        public static float Cooldown(SitStandReason reason)
        {
            // SitSession.FinishStand adds the returned value, as seconds, to the stand time. Any
            // reason not listed here falls to the default of 60.
            switch (reason)
            {
                case SitStandReason.None:
                    return 0f;
                // No longer wanted the rest: the companion is allowed to
                // want it again after a short grace (a new command,
                // moving, the fire gone, morning)...
                case SitStandReason.NoIntent:
                case SitStandReason.Rested:
                case SitStandReason.Command:
                case SitStandReason.MoveDemand:
                case SitStandReason.Needs:
                case SitStandReason.Orphan:
                    return 3f;
                // ...she gives her seat away and waits a little, so that
                // the polite W does not turn into sitting and standing
                // every ten seconds for nothing.
                case SitStandReason.Polite:
                    return RiseFaultSeconds;
                // Danger, injury, water, an attack or a dodge: at least
                // the same grace, so that getting up and back down
                // cannot become a loop.
                case SitStandReason.Threat:
                case SitStandReason.Damage:
                case SitStandReason.Hazard:
                case SitStandReason.Water:
                case SitStandReason.Interrupted:
                    return RiseFaultSeconds;
                case SitStandReason.Slope:
                case SitStandReason.Weather:
                case SitStandReason.Cold:
                case SitStandReason.NoHeat:
                case SitStandReason.AnchorLost:
                    return FaceToleranceDegrees;
                // A stuck body waits a little before it is made to try
                // again (thirty seconds).
                case SitStandReason.Watchdog:
                    return 30f;
                default:
                    return 60f;
            }
        }

        /// <summary>Reasons the companion did not choose for herself:
        /// the rest did not go on. Getting up and sitting
        /// right back down is the loop; these reasons are counted.</summary>
        public static bool Involuntary(SitStandReason reason)
        {
            // Polite, Command, Rested and NoIntent leaves are not counted toward the loop.
            // Everything else except None is, including Orphan, Watchdog and AnimationFailed.
            return reason != SitStandReason.None
                   && reason != SitStandReason.NoIntent
                   && reason != SitStandReason.Rested
                   && reason != SitStandReason.Command
                   && reason != SitStandReason.Polite;
        }

        public static SitPosture Posture(
            bool resting, bool sitting, bool shelter)
        {
            // Sheltered is reported only while resting and not sitting. Sitting always shows as
            // SeatedAtFire.
            if (resting)
            {
                return sitting ? SitPosture.SeatedAtFire
                    : shelter ? SitPosture.Sheltered : SitPosture.None;
            }
            return SitPosture.None;
        }
    }
}
