using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the ranged controller sees this frame, nothing else.</summary>
    public sealed class RangedFireInput
    {
        public bool BowHeld;
        /// <summary>
        /// Each input starts from the shared constant, so one switch governs every caller.
        /// </summary>
        public bool BowSupported = ReadinessRangedFire.CombatBowSupported;
        public int Arrows;
        /// <summary>
        /// Infinity keeps an unset distance beyond any range, so Decide returns Hold.
        /// </summary>
        public float Distance = float.PositiveInfinity;
        /// <summary>False when terrain or cover stands between the two.</summary>
        public bool LineOfSight = true;
        /// <summary>True when the ground between us can be walked.</summary>
        public bool CanApproach = true;
        /// <summary>True when someone from our side is in the line, so shooting would cost us.</summary>
        public bool FriendlyInLine;
        /// <summary>True when the living thing about to get hit is itself ranged, so what we do first matters and quickly.</summary>
        public bool EnemyIsShooter;
        /// <summary>0..1 of the current draw.</summary>
        public float DrawFraction;
        public float Stamina;
        public float ShotStaminaCost;
        public float MaxStamina = 100f;
        /// <summary>
        /// 0.20 of maximum stamina is held back. This value goes to HasAttackReserve along with the
        /// shot cost.
        /// </summary>
        public float ReserveFraction = 0.20f;
        /// <summary>True while we are the one using the bow.</summary>
        public bool WasRanged;
        /// <summary>
        /// Starting at 100 seconds means the first draw is never held back by the post-shot beat.
        /// </summary>
        public float SecondsSinceShot = 100f;
    }

    /// <summary>
    /// The shoot or micro-retreat decision, in line with default bow ranges.
    ///
    /// Charging a bow is a stationary windup, so firing only inside a close band
    /// would make the shot arrive after the approach. Instead the bow is chosen
    /// once the target is inside range, readied so that releasing coincides
    /// with bow-effective range. Melee resumes once the target is inside melee
    /// distance.
    /// </summary>
    public static class ReadinessRangedFire
    {
        /// <summary>
        /// The bow is a supported combat action: weapon selection equips it,
        /// range control charges, re-checks and releases it, and ammo and stamina
        /// reserves are checked along the way.
        /// </summary>
        public const bool CombatBowSupported = true;

        /// <summary>Inside this distance a bow not yet in use gives way to melee.</summary>
        public static float EnterDistance => 9f;

        /// <summary>
        /// Against a shooter, a bow not yet in use holds on down to 6 instead of 9 before melee
        /// takes over.
        /// </summary>
        public static float ShooterEnterDistance => 6f;

        /// <summary>Step back or turn to melee once it is inside this distance.</summary>
        public static float LeaveDistance => 4f;

        /// <summary>Beyond this distance, wait instead of drawing.</summary>
        public static float MaxDistance => 12f;

        /// <summary>Extra range allowed while the bow is already in use.</summary>
        public static float StayExtra => 6f;

        /// <summary>Releasing by this part of the draw keeps the release close to a full-draw shot.</summary>
        public const float ReleaseDrawFraction = 0.85f;

        /// <summary>A release that stood and waited this long before the next draw began.</summary>
        public const float PostShotSeconds = 0.5f;

        /// <summary>Expected hits per arrow shot at prey, which mostly flee.</summary>
        public const float HitChancePrey = 0.55f;

        /// <summary>Expected hits per arrow shot at an enemy that is not standing still.</summary>
        public const float HitChanceEnemy = 0.65f;

        /// <summary>Expected hits per arrow shot at a boss, which choreography holds still for.</summary>
        public const float HitChanceBoss = 0.80f;

        /// <summary>
        /// Expected hits per arrow, so sufficiency counts arrows the other side
        /// can be expected to survive rather than optimistic totals.
        ///
        /// A creature that flees does not get hit point by point in a line: it
        /// starts moving the moment it stops being approached, so the second
        /// arrow is usually chasing it. A boss holds still for its choreography,
        /// a grazing enemy mostly does, a bolting one does not.
        /// </summary>
        public static float HitChance(ReadinessThreat threat)
        {
            if (threat.Boss) return HitChanceBoss;
            if (threat.Passive) return HitChancePrey;
            return HitChanceEnemy;
        }

        /// <summary>
        /// How long one complete shot occupies: the windup to release, then a
        /// short beat before anything else may use the bow.
        ///
        /// A machine that may not charge and release inside one check can never
        /// shoot more often than this, so sufficiency may not promise more.
        /// Infinity for a draw time that is not a positive finite number.
        /// </summary>
        public static float ShotCycleSeconds(float drawDurationMin)
        {
            if (float.IsNaN(drawDurationMin) || float.IsInfinity(drawDurationMin)
                || drawDurationMin <= 0f) return float.PositiveInfinity;
            // For example, a 2 s draw gives 2 × 0.85 + 0.5 = 2.2 s per shot. NaN, infinite or
            // non-positive draw times give infinity.
            return drawDurationMin * ReleaseDrawFraction + PostShotSeconds;
        }

        /// <summary>Shots at this threat for one thing that can get near us.</summary>
        public static int ArrowsToKill(ReadinessThreat threat, float damagePerShot)
        {
            if (threat == null || float.IsNaN(damagePerShot) || float.IsInfinity(damagePerShot)
                || damagePerShot <= 0f || threat.Health <= 0f) return 0;
            // For example, 100 health at 30 damage needs 4 hits. At the enemy hit chance 0.65 that
            // is 4 / 0.65 = 6.15, so 7 arrows. The result is capped at 100000.
            double hits = Math.Ceiling(threat.Health / damagePerShot);
            return (int)Math.Min(100000, Math.Ceiling(hits / HitChance(threat)));
        }

        /// <summary>
        /// Arrows worth stocking for what is in the hunting or sparring ground.
        ///
        /// Every threat counts, not the one that would come next: a forest of
        /// boars can focus one of us while the rest close, and what was needed
        /// to bring the first one down says nothing about what is still coming.
        /// Bounded by what the kind of work is willing to carry, both ways, and
        /// never below what the request itself claims; counting a hundred arrows
        /// for a passive deer is exactly what starts the storm.
        /// </summary>
        public static int ArrowsNeeded(IReadOnlyList<ReadinessThreat> threats, float damagePerShot,
                                       ReadinessProfile profile, int requestedMinimum = 0)
        {
            // If neither the profile nor the request carries arrows, none are needed, whatever the
            // threats.
            if (profile.MaxArrows <= 0 && requestedMinimum <= 0) return 0;
            double total = 0;
            if (threats != null)
                foreach (var t in threats)
                    total += (double)ArrowsToKill(t, damagePerShot) * Math.Max(1, t.Count);

            // A 1.4 margin is added, so 20 arrows become 28.
            int needed = (int)Math.Min(100000, Math.Ceiling(total * 1.4f));
            int floor = Math.Max(profile.MinArrows, requestedMinimum);
            // The ceiling is lifted to the floor so a request above the profile maximum still
            // wins. Hunt (10..40) returns 28 for 28 but 40 for 60.
            int ceiling = Math.Max(profile.MaxArrows, floor);
            return Math.Max(floor, Math.Min(ceiling, needed));
        }

        /// <summary>Arrows left after the shots already released count against the number checked.</summary>
        public static int AfterShots(int arrows, int releasedShots)
            => Math.Max(0, arrows - Math.Max(0, releasedShots));

        public static RangedFireAction Decide(RangedFireInput i)
        {
            if (!i.BowSupported) return RangedFireAction.NotSupported;
            if (!i.BowHeld) return RangedFireAction.SwitchToMelee;
            if (i.Arrows <= 0) return RangedFireAction.OutOfAmmo;

            float d = i.Distance;
            // NaN or negative distance holds. Infinity passes through here and holds at the range
            // check below.
            if (float.IsNaN(d) || d < 0f) return RangedFireAction.Hold;

            // A friend in the line turns a good shot into a bad one, and a blocked
            // line makes replanning useless, so both are checked before distance.
            if (!i.LineOfSight || i.FriendlyInLine) return RangedFireAction.NoLineOfSight;

            float enter = i.EnemyIsShooter ? ShooterEnterDistance : EnterDistance;
            // Once the bow is in use, the range stretches from 12 to 18. This gap keeps the choice
            // from flipping at the edge.
            float stay = i.WasRanged ? MaxDistance + StayExtra : MaxDistance;
            // Inside 4, the fight goes to melee unless the ground cannot be walked and the bow was
            // not already in use; then the companion backs off.
            if (d < LeaveDistance)
                return i.CanApproach || i.WasRanged ? RangedFireAction.SwitchToMelee : RangedFireAction.BackOff;
            // A bow not yet in use gives way to melee inside 9, or inside 6 against a shooter. A
            // bow in use stays down to 4.
            if (!i.WasRanged && d < enter) return RangedFireAction.SwitchToMelee;
            if (d > stay) return RangedFireAction.Hold;

            // A non-finite stamina, or a maximum of zero or less, holds rather than guessing at a
            // reserve.
            if (!SurvivalRules.Finite(i.Stamina) || !SurvivalRules.Finite(i.MaxStamina) || i.MaxStamina <= 0f) return RangedFireAction.Hold;
            if (!RuntimePolicyRules.HasAttackReserve(i.Stamina, Math.Max(0f, i.ShotStaminaCost),
                                                     i.MaxStamina, i.ReserveFraction))
                return RangedFireAction.Rest;

            // Release once the draw reaches 0.85, even if it is not full.
            if (i.DrawFraction >= ReleaseDrawFraction) return RangedFireAction.Release;
            // A new draw waits 0.5 s after a shot. A draw already under way continues.
            if (i.DrawFraction <= 0f && i.SecondsSinceShot < PostShotSeconds) return RangedFireAction.Hold;
            return RangedFireAction.Draw;
        }
    }
}
