using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure policy rules for the hunt damage permit.
    ///
    /// The permit is a lease, not a boolean: it opens for a short, explicitly clamped number
    /// of seconds and expires by itself.
    /// </summary>
    public static class HuntPermitRules
    {
        /// <summary>Hard ceiling on one lease, whatever the caller asks for.</summary>
        public const float MaximumLeaseSeconds = 120;

        /// <summary>
        /// A tick older than this (measured against the game clock) means the agent has not been
        /// running, so retreat must be claimed again rather than trusted from memory.
        /// </summary>
        public const double PumpGapSeconds = 0.12;

        public static float ClampLease(double seconds)
        {
            // NaN, infinities, zero and negative requests all give 0, which Until treats as
            // denied.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0) return 0;
            // Clamped before the cast, so the result never exceeds 120. A request for 500 s gives
            // 120 s.
            return (float)Math.Min(seconds, MaximumLeaseSeconds);
        }

        /// <summary>Absolute expiry for a lease granted at <paramref name="now"/>; 0 means denied.</summary>
        public static float Until(float now, double leaseSeconds)
        {
            float lease = ClampLease(leaseSeconds);
            // 0 doubles as "denied", so a negative or non-finite clock must not produce a usable
            // expiry.
            if (lease <= 0 || float.IsNaN(now) || float.IsInfinity(now) || now < 0) return 0;
            // For example, now 100 with an 8 s lease expires at 108.
            return now + lease;
        }

        /// <summary>
        /// Inclusive at the boundary, so now == until still holds. An until of 0 or less never
        /// validates.
        /// </summary>
        public static bool LeaseValid(float now, float until)
            => !float.IsNaN(now) && !float.IsInfinity(now) && !float.IsNaN(until) && !float.IsInfinity(until)
               && until > 0 && now <= until;

        /// <summary>
        /// May this damage be dealt right now: a live lease, that exact creature, and both ends
        /// alive at apply time.
        /// </summary>
        public static bool AttackAllowed(bool leaseValid, bool samePermittedCreature, bool targetAlive, bool npcAlive)
            => leaseValid && samePermittedCreature && targetAlive && npcAlive;

        /// <summary>
        /// Passive-target scope: true for a passive creature during a hunt that is not the
        /// permitted target and shows no sign of attacking.
        /// </summary>
        public static bool IsPassiveGame(bool huntActive, bool isPermittedTarget, bool passiveAi,
            bool targetsNpc, bool targetsCommander, bool recentAttacker, bool hasAttack)
            => huntActive && !isPermittedTarget && passiveAi
               && !targetsNpc && !targetsCommander && !recentAttacker && !hasAttack;

        /// <summary>
        /// Retreat keepalive demand: a missing, invalid or inverted last tick reading claims,
        /// as does a gap longer than <see cref="PumpGapSeconds"/>.
        /// </summary>
        public static bool ShouldPump(bool active, double now, double lastTickAt)
            => active && !double.IsNaN(now) && !double.IsInfinity(now)
               && (double.IsNaN(lastTickAt) || double.IsInfinity(lastTickAt) || now < lastTickAt
                   || now - lastTickAt > PumpGapSeconds);

        /// <summary>
        /// Pure form of the retreat verdict: a dead NPC answers false exactly like a lapsed lease.
        /// </summary>
        public static bool RetreatRequested(bool leaseValid, bool npcAlive)
            => leaseValid && npcAlive;
    }
}
