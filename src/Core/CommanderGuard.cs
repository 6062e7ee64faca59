using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// One hazard, already resolved against the raw game state: whether
    /// it is aimed at the commander, whether it is actually striking rather than
    /// telegraphing, and how far it is from the commander.
    public readonly struct GuardThreat
    {
        public bool AimedAtCommander { get; }
        public bool InAttack { get; }
        public float DistanceToCommander { get; }
        /// <summary>
        /// Per-swing damage. A zero, negative or NaN value means unknown, and HitsToKill then
        /// estimates it.
        /// </summary>
        public float RawHit { get; }

        public GuardThreat(bool aimedAtCommander, bool inAttack,
            float distanceToCommander, float rawHit)
        {
            AimedAtCommander = aimedAtCommander;
            InAttack = inAttack;
            DistanceToCommander = distanceToCommander;
            RawHit = rawHit;
        }
    }

    /// Pure escort decisions behind Guard commander: read the telegraph before it
    /// lands, step between the hazard and the commander, hold one decision at a
    /// time, and take the swing when the commander is close to dying.
    public static class CommanderGuardRules
    {
        /// A hostile aimed at the commander becomes a concrete guard task inside
        /// this distance. Beyond it the companion trusts the usual aggression of
        /// Balanced and Ranged stances rather than dogging every distant archer.
        public const float ClosingMeters = 12f;

        /// <summary>
        /// Peril needs at most 5 swings to kill or health at or below half. Fragile is stricter, at
        /// 3 swings or 35%.
        /// </summary>
        public const int PerilHits = 5;
        public const int FragileHits = 3;
        public const float PerilHealthShare = 0.5f;
        public const float FragileHealthShare = 0.35f;
        public const float UnknownHitShare = 0.15f;

        /// <summary>
        /// These are priority floors. AttackClass raises a priority to at least these values and
        /// never lowers it, and peril outranks guarding.
        /// </summary>
        public const int GuardClass = 3;
        public const int RescueClass = 5;
        public const float GuardBonus = 3f;
        public const float RescueBonus = 8f;

        /// A pursuer within this sphere around the companion counts as already
        /// closed: Intercept stops being preferred over Engage.
        public const float OwnSphereMeters = 14f;

        /// Standing watch around the commander while nothing is aimed at them.
        public const float WatchRadius = 14f;
        /// Closer than this the companion is already sharing the commander's
        /// footing and holds position instead of shuffling.
        public const float MinWatchDistance = 2f;
        public const float ScanSeconds = 0.4f;

        public const float RunMinHealthShare = 0.4f;
        public const float ArrivedMeters = 4f;
        public const float StandOffMeters = 3f;

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static float Positive(float v)
        {
            return Finite(v) && v > 0f ? v : 0f;
        }

        /// <summary>
        /// Callers compare the result by enum order against Closing. A distance of exactly 12 m
        /// still counts as close.
        /// </summary>
        public static GuardUrgency Urgency(GuardThreat threat)
        {
            if (!threat.AimedAtCommander || !Finite(threat.DistanceToCommander) ||
                threat.DistanceToCommander < 0f)
            {
                return GuardUrgency.None;
            }
            if (threat.DistanceToCommander > ClosingMeters)
            {
                return GuardUrgency.Aimed;
            }
            return threat.InAttack ? GuardUrgency.Hitting : GuardUrgency.Closing;
        }

        /// Swings to kill. The per-swing amount is used when positive; a NaN or
        /// non-positive reading falls back to a fixed share of the maximum.
        public static int HitsToKill(float health, float maxHealth, float rawHit)
        {
            // Example: health 80 against a hit of 25 gives ceil(3.2) = 4. An unknown hit with max
            // 200 assumes 30 per swing, giving 3. With no usable max, each swing is assumed to
            // kill, giving 1. Dead or NaN health gives 0, and tiny hits cap at 1000.
            if (!Finite(health) || health <= 0f) return 0;

            var perHit = Positive(rawHit);
            if (perHit <= 0f)
            {
                perHit = Finite(maxHealth) && maxHealth > 0f
                    ? maxHealth * UnknownHitShare
                    : health;
            }
            var hits = Math.Ceiling(health / perHit);
            return hits > 1000d ? 1000 : (int)Math.Max(1d, hits);
        }

        public static bool Peril(GuardUrgency urgency, float health, float maxHealth,
            float rawHit)
        {
            // Only a threat within ClosingMeters can put the commander in peril.
            if (urgency < GuardUrgency.Closing) return false;
            if (!Finite(health) || !Finite(maxHealth) || maxHealth <= 0f || health <= 0f)
            {
                return false;
            }
            // Example: 120 of 200 health against 30-point hits needs 4 swings, so this counts as
            // peril even at 60% health.
            return HitsToKill(health, maxHealth, rawHit) <= PerilHits ||
                   health / maxHealth <= PerilHealthShare;
        }

        public static int AttackClass(int priority, GuardUrgency urgency, bool peril)
        {
            if (peril) return Math.Max(priority, RescueClass);
            return urgency >= GuardUrgency.Closing ? Math.Max(priority, GuardClass) : priority;
        }

        public static float ScoreBonus(GuardUrgency urgency, bool peril)
        {
            if (peril) return RescueBonus;
            return urgency >= GuardUrgency.Closing ? GuardBonus : 0f;
        }

        /// Rescue is the one escort state allowed past its own safety rails: a
        /// companion about to die with its commander in the fight does not stop
        /// hitting at the command radius. Ordinary chases stay untouched.
        public static bool LeashApplies(bool noChase, bool peril)
        {
            return noChase && !peril;
        }

        /// <summary>
        /// Invalid or zero health is not fragile, so MayWithdrawToward then allows the withdrawal.
        /// </summary>
        public static bool Fragile(float health, float maxHealth, float pursuerRawHit)
        {
            if (!Finite(health) || !Finite(maxHealth) || maxHealth <= 0f || health <= 0f)
            {
                return false;
            }
            return HitsToKill(health, maxHealth, pursuerRawHit) <= FragileHits ||
                   health / maxHealth <= FragileHealthShare;
        }

        /// Withdrawing toward the commander is allowed unless the commander is
        /// the fragile one: leading the pursuer onto a commander who would die
        /// from a few hits is not a retreat.
        public static bool MayWithdrawToward(float commanderHealth, float commanderMaxHealth,
            float pursuerRawHit)
        {
            return !Fragile(commanderHealth, commanderMaxHealth, pursuerRawHit);
        }

        /// The pursuer is headed for the commander. Take a stand between them:
        /// halfway when the pursuer is close, at most StandOffMeters away.
        /// The commander's own position when the threat is already on top of
        /// them; false for non-finite input.
        public static bool GuardPoint(float commanderX, float commanderZ,
            float enemyX, float enemyZ, out float x, out float z)
        {
            x = commanderX;
            z = commanderZ;
            if (!Finite(commanderX) || !Finite(commanderZ) || !Finite(enemyX) || !Finite(enemyZ))
            {
                return false;
            }
            var dx = enemyX - commanderX;
            var dz = enemyZ - commanderZ;
            var gap = (float)Math.Sqrt(dx * dx + dz * dz);
            // Below 1 cm there is no direction to stand in, so the commander's own position is
            // returned.
            if (gap < 0.01f)
            {
                return true;
            }
            // Example: a gap of 10 m stands 3 m out, and a gap of 4 m stands 2 m out. The 1 m
            // floor applies below a 2 m gap.
            var standOff = Math.Min(StandOffMeters, Math.Max(1f, gap * 0.5f));
            x = commanderX + dx / gap * standOff;
            z = commanderZ + dz / gap * standOff;
            return true;
        }

        /// Running into the pursuer is allowed only to reach the commander in an
        /// emergency, and only while the commander is far enough that the two of
        /// them are not already on top of each other; past the leash it ends.
        public static bool ShouldRun(bool peril, float health, float maxHealth,
            float commanderDistance, float leash)
        {
            // Example: in peril with 50 of 100 health and the commander 20 m away on a 30 m leash,
            // the companion runs. At 39 health, within 4 m, or past the leash, it does not.
            return peril && Finite(health) && Finite(maxHealth) && maxHealth > 0f &&
                   health / maxHealth >= RunMinHealthShare &&
                   Finite(commanderDistance) && commanderDistance > ArrivedMeters &&
                   Finite(leash) && commanderDistance <= leash;
        }

        /// <summary>
        /// Higher urgency wins. On a tie the nearer finite distance wins, and a non-finite
        /// distanceA never wins a tie.
        /// </summary>
        public static bool MoreUrgent(GuardUrgency a, float distanceA,
            GuardUrgency b, float distanceB)
        {
            if (a != b) return a > b;
            return Finite(distanceA) && (!Finite(distanceB) || distanceA < distanceB);
        }
    }

    /// Hysteresis for the escort submode. The episode begins only when an enemy
    /// is already aimed at the commander (`wants`); after that it lasts while
    /// `wants` keeps being observed, and both exits carry a cost: a hard age cap
    /// and a cooldown, so an enemy that stays beside the commander cannot start
    /// the same episode again within CooldownSeconds. Time is passed in by
    /// the caller; the limits are owned here so the host keeps no second copy.
    public sealed class GuardEpisode
    {
        public const float MaxSeconds = 30f;
        public const float CooldownSeconds = 20f;
        public const float GraceSeconds = 2f;

        /// <summary>
        /// A since below 0 means no episode, so now is expected to be non-negative. The -1000
        /// values let the first episode start at once, since 0 - (-1000) exceeds CooldownSeconds.
        /// </summary>
        private float since = -1f;
        private float lastWanted = -1000f;
        private float endedAt = -1000f;

        public bool Active { get { return since >= 0f; } }
        public float Since { get { return since; } }

        public void Reset()
        {
            since = -1f;
            lastWanted = -1000f;
            endedAt = -1000f;
        }

        public bool Observe(bool wants, float now)
        {
            // Non-finite time clears everything, including the cooldown.
            if (float.IsNaN(now) || float.IsInfinity(now))
            {
                Reset();
                return false;
            }

            // An enemy aimed at the commander refreshes the episode clock. It
            // ends either because the threat has been gone for a grace period,
            // or because the maximum age has been reached and a cooldown is
            // required before another episode may begin.
            if (wants)
            {
                // Refreshed before the checks, so while wants stays true only MaxSeconds can end
                // the episode.
                lastWanted = now;
            }

            if (since >= 0f)
            {
                // Time running backwards also clears the cooldown.
                if (now < since)
                {
                    Reset();
                    return false;
                }
                // Example: started at 10 and wanted throughout, the episode ends at 40 and cannot
                // restart before 60. If last wanted at 15, it ends once now passes 17.
                if (now - since >= MaxSeconds || now - lastWanted > GraceSeconds)
                {
                    since = -1f;
                    endedAt = now;
                    return false;
                }
                return true;
            }

            if (!wants || now - endedAt < CooldownSeconds)
            {
                return false;
            }
            since = now;
            return true;
        }
    }
}
