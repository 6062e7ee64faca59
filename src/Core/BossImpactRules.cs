using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Turns a planned attack into the impact it delivers: when damage lands
    /// and over what window.
    /// </summary>
    public static class BossImpactRules
    {
        /// <summary>
        /// Flight speed assumed for a projectile whose speed is unknown.
        /// </summary>
        public const float DefaultProjectileSpeed = 10f;

        /// <summary>
        /// The uncertainty of a trigger read off a clip.
        /// </summary>
        public const float ClipUncertainty = 0.02f;

        /// <summary>
        /// Reads outside the plausible window are refused rather than used.
        /// </summary>
        public const float MaximumTrigger = 6f;
        /// <summary>
        /// An impact spanning more than this from first to last hit is refused and stays not Valid.
        /// </summary>
        public const float MaximumSpan = 30f;

        /// <summary>
        /// The longest interval that still counts as one instant impact.
        /// </summary>
        public const float InstantSpan = 0.05f;

        /// <summary>
        /// A trigger at or below this reads as "already".
        /// </summary>
        public const float TriggerSlack = 0.05f;

        /// <summary>
        /// Gap between an area's hits when the data does not name one.
        /// </summary>
        public const float DefaultAoeInterval = 1f;

        /// <summary>
        /// From what a planner says about one attack, the impact it delivers.
        /// </summary>
        public static BossImpact Derive(in BossImpactInput i)
        {
            var impact = new BossImpact
            {
                Source = i.Source,
                Dodgeable = i.Dodgeable,
                Uncertainty = Finite(i.Uncertainty) ? Math.Max(0f, i.Uncertainty) : 0f,
            };

            switch (i.Shape)
            {
                case BossAttackShape.Melee:
                    impact.Kind = BossImpactKind.Melee;
                    break;
                case BossAttackShape.Area:
                    impact.Kind = BossImpactKind.Area;
                    break;
                case BossAttackShape.Projectile:
                    impact.Kind = i.Summon ? BossImpactKind.Summon : BossImpactKind.Projectile;
                    break;
                default:
                    // An unknown shape returns with Valid false and the kind left at its default.
                    return impact;
            }

            if (i.Pending)
            {
                impact.Pending = true;
                return impact;
            }

            // Without a source there is nothing to date the impact from.
            if (impact.Source == BossImpactSource.Unknown || !Finite(i.TriggerIn) ||
                i.TriggerIn > MaximumTrigger)
            {
                return impact;
            }

            float trigger = i.TriggerIn;
            // A negative trigger, one already past, also counts as Triggered.
            impact.Triggered = trigger <= TriggerSlack;

            float first, last;
            if (impact.Kind == BossImpactKind.Summon)
            {
                // Summoned damage is never the boss's own hit.
                first = last = trigger + Clamp0(i.SpawnDelay);
                impact.Damaging = false;
            }
            else if (impact.Kind == BossImpactKind.Projectile)
            {
                // Launch plus flight per burst, bursts spaced by the
                // configured interval.
                float speed = Finite(i.ProjectileSpeed) && i.ProjectileSpeed > 0.1f
                    ? i.ProjectileSpeed
                    : DefaultProjectileSpeed;
                float angle = Finite(i.LaunchAngle) ? Math.Abs(i.LaunchAngle) : 0f;

                // At 80 degrees or more the full speed is used, because the cosine would push the
                // flight time toward infinity. For example, speed 20 at 60 degrees gives 10 across
                // the ground; 15 m takes 1.5 s.
                float horizontal = angle >= 80f
                    ? speed
                    : speed * (float)Math.Cos(angle * Math.PI / 180.0);
                float flight = Clamp0(i.Distance) / Math.Max(0.1f, horizontal);
                first = trigger + flight;
                // For example, 3 bursts 0.5 apart put the last burst 1.0 after the first.
                last = first + Math.Max(0, i.Bursts - 1) * Clamp0(i.BurstInterval);
                impact.Damaging = true;
                impact.Stream = i.Bursts > 1 && Clamp0(i.BurstInterval) > 0f;
                impact.Hits = HitsFrom(Math.Max(1, i.Bursts), first, Clamp0(i.BurstInterval));
            }
            else
            {
                first = last = trigger;
                impact.Damaging = true;
                // A hit whose trigger has passed is not counted.
                impact.Hits = trigger >= 0f ? 1 : 0;

                if (i.SpawnHurts)
                {
                    float spawnFirst = trigger + Clamp0(i.SpawnDelay);
                    float spawnLast = spawnFirst + Clamp0(i.SpawnDuration);
                    // When the hit itself has passed but the spawned area is still ahead, the
                    // window opens at the spawn.
                    if (first < 0f && spawnFirst >= 0f)
                    {
                        first = spawnFirst;
                    }

                    last = Math.Max(last, spawnLast);
                    float interval = Finite(i.SpawnHitInterval) && i.SpawnHitInterval > 0f
                        ? i.SpawnHitInterval
                        : DefaultAoeInterval;
                    // One tick at the spawn, then one per interval. For example, duration 3 at
                    // interval 1 gives 4 ticks.
                    impact.Hits += HitsFrom(
                        1 + (int)Math.Floor(Clamp0(i.SpawnDuration) / interval),
                        spawnFirst,
                        interval);
                }
            }

            if (!Finite(first) || !Finite(last) || last - first > MaximumSpan)
            {
                return impact;
            }

            if (last < 0f)
            {
                impact.Passed = true;
                return impact;
            }

            // Start is clamped to now, and End is never before Start.
            impact.Start = Math.Max(0f, first);
            impact.End = Math.Max(impact.Start, last);
            impact.Valid = true;
            // A valid impact always carries at least one hit.
            if (impact.Hits < 1)
            {
                impact.Hits = 1;
            }

            impact.Instant = impact.Damaging && impact.Hits <= 1 &&
                             impact.End - impact.Start <= InstantSpan;
            return impact;
        }

        /// <summary>
        /// The time-to-trigger made steady: once a clip-sourced trigger has
        /// arrived, it is held at the moment it fired so a later read cannot
        /// move it back.
        /// </summary>
        public static float SteadyTrigger(float readIn, bool fromClip, float now, ref float firedAt)
        {
            if (!fromClip || !Finite(readIn) || !Finite(now))
            {
                return readIn;
            }

            // Before firing, or with no fired time recorded, the absolute moment is stored.
            if (readIn > TriggerSlack || !Finite(firedAt))
            {
                firedAt = now + readIn;
                return readIn;
            }

            // After firing, the value keeps pace with the clock, so a read that claims an earlier
            // firing is ignored, while a later one is taken. For example, fired at 10, now 10.2
            // and a read of -0.5 give -0.2.
            float steady = Math.Max(readIn, firedAt - now);
            firedAt = now + steady;
            return steady;
        }

        /// <summary>
        /// How many of <paramref name="total"/> hits evenly spaced from
        /// <paramref name="first"/> by <paramref name="interval"/> land at or
        /// after the present.
        /// </summary>
        private static int HitsFrom(int total, float first, float interval)
        {
            if (total <= 0)
            {
                return 0;
            }

            if (first >= 0f)
            {
                return total;
            }

            // Hits already in the past with no spacing are all gone.
            if (!(interval > 0f))
            {
                return 0;
            }

            // For example, first -1.2, interval 0.5 and 5 hits: ceil(2.4) = 3 have passed, 2
            // remain.
            double passed = Math.Ceiling(-first / interval);
            return passed >= total ? 0 : total - (int)passed;
        }

        /// <summary>
        /// The index of the damaging impact that starts first, and in
        /// <paramref name="second"/> the one that starts next.
        /// </summary>
        public static int Earliest(BossImpact[] impacts, int count, out int second)
        {
            int first = -1;
            second = -1;
            if (impacts == null)
            {
                return -1;
            }

            // The count is clipped to the array, and a negative count scans nothing.
            count = Math.Min(count, impacts.Length);
            for (int i = 0; i < count; i++)
            {
                if (!impacts[i].Valid || !impacts[i].Damaging)
                {
                    continue;
                }

                // The comparison is strict, so on a tie the lower index stays first.
                if (first < 0 || impacts[i].Start < impacts[first].Start)
                {
                    second = first;
                    first = i;
                }
                else if (second < 0 || impacts[i].Start < impacts[second].Start)
                {
                    second = i;
                }
            }

            return first;
        }

        private static float Clamp0(float v) => !Finite(v) || !(v > 0f) ? 0f : v;

        internal static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
