using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Chooses how to survive a boss attack: roll through it, walk out of it,
    /// or block.  Pure arithmetic over timings, so the decision is testable
    /// and deterministic.
    /// </summary>
    public static class BossDefenseScheduler
    {
        /// <summary>
        /// How long after the windup an unreadable attack clip is waited for.
        /// </summary>
        public const float UnknownGrace = 0.2f;

        /// <summary>
        /// Slack around the predicted damage time: the protection opens this
        /// much before and closes this much after.
        /// </summary>
        public const float PreMargin = 0.08f;
        public const float PostMargin = 0.08f;

        /// <summary>
        /// Extra time a leave must allow for.
        /// </summary>
        public const float LeaveMargin = 0.15f;

        /// <summary>Latency used when a roll timing carries none.</summary>
        public const float FallbackRollLatency = 0.1f;

        /// <summary>Latency used when a timing carries none, leaving on foot.</summary>
        public const float FallbackMoveLatency = 0.15f;

        /// <summary>
        /// How close to the roll moment still answers "roll now".
        /// </summary>
        public const float RollTick = 0.03f;

        /// <summary>
        /// A leave is considered only when it gets out within this distance.
        /// </summary>
        public const float MaxLeaveMeters = 3.7f;

        /// <summary>
        /// How far before the first burst of a stream the sidestep starts.
        /// </summary>
        public const float StreamLeadSeconds = 1f;

        /// <summary>The sidestep target's distance from the companion.</summary>
        public const float StreamStepMeters = 3f;

        /// <summary>
        /// The most sidesteps chained through one stream.
        /// </summary>
        public const int StreamChainLimit = 8;

        /// <summary>
        /// A leave already under way is kept while the exit lands no later
        /// than this behind the impact.
        /// </summary>
        public const float LeaveHeldSlack = 0.1f;

        /// <summary>
        /// How often a pending impact time is read again.
        /// </summary>
        public const float PendingPoll = 0.05f;

        /// <summary>
        /// Angle between the away direction and a gap heading.
        /// </summary>
        public const float GapAngle = 135f;

        /// <summary>Headings a step is asked along.</summary>
        public const int HeadingCount = 7;

        /// <summary>
        /// Seconds until the roll starts: early enough that the protected part
        /// of its animation covers the predicted hit, with the latency
        /// subtracted.
        /// </summary>
        public static float RollIn(
            float start, float uncertainty, float latency, float invulnerable,
            out float open, out float close)
        {
            // The lead before the hit is the margin plus the uncertainty, capped at half the
            // protected time but never below the margin. For example, uncertainty 0.3 and
            // invulnerable 0.4 give min(0.38, 0.2) = 0.2.
            float pre = Math.Min(
                PreMargin + Math.Max(0f, Finite(uncertainty) ? uncertainty : 0f),
                Math.Max(PreMargin, invulnerable * 0.5f));
            open = start - pre;
            float fire = open - latency;
            // Too late to fire on time: fire now, with the window opening after the latency.
            if (fire < 0f)
            {
                fire = 0f;
                open = latency;
            }

            close = open + invulnerable;
            return fire;
        }

        public static BossDefensePlan Plan(
            in BossImpact first, in BossImpact next, float exitMeters, in BossDefenseTiming t,
            bool leaveAvailable, bool rollUsable, float stamina, float rollCost, float sinceWindup,
            bool leaveHeld = false)
        {
            // LeaveSeconds stays infinite unless a leave is measured. Action stays at its default
            // on early returns.
            var plan = new BossDefensePlan { LeaveSeconds = float.PositiveInfinity, Why = "" };

            if (first.Passed)
            {
                plan.Why = "impact passed";
                return plan;
            }

            // A latency outside 0..1 s falls back.
            float latency = Finite(t.RollLatency) && t.RollLatency >= 0f && t.RollLatency <= 1f
                ? t.RollLatency
                : FallbackRollLatency;
            float invulnerable = Finite(t.Invulnerable) && t.Invulnerable > 0f ? t.Invulnerable : 0f;
            // Stamina must be strictly more than one roll's cost.
            bool payable = Finite(stamina) && Finite(rollCost) && stamina > rollCost;
            bool canRoll = rollUsable && payable;
            bool deferred = false;

            // A body busy with its own swing may still roll once it is ready,
            // if that is in time for the impact.
            float bodyReadyIn = Finite(t.BodyReadyIn) && t.BodyReadyIn > 0f ? t.BodyReadyIn : 0f;
            // The deferral is worked out before the pending and validity checks. It needs a valid
            // impact, so it only matters later.
            if (!rollUsable && payable && bodyReadyIn > 0f &&
                first.Valid && first.Damaging && first.Dodgeable && invulnerable > 0.16f &&
                bodyReadyIn <= RollIn(first.Start, first.Uncertainty, latency, invulnerable, out _, out _) + RollTick)
            {
                canRoll = true;
                deferred = true;
            }

            if (first.Pending)
            {
                plan.Action = BossDefenseAction.Wait;
                plan.RollIn = PendingPoll;
                plan.Why = "impact time pending: the clip read jumped, its pace is being judged";
                return plan;
            }

            if (!first.Valid)
            {
                // For example, 0.05 s after the windup, the wait is 0.15 s.
                if (first.Source == BossImpactSource.Unknown && Finite(sinceWindup) &&
                    sinceWindup >= 0f && sinceWindup < UnknownGrace)
                {
                    plan.Action = BossDefenseAction.Wait;
                    plan.RollIn = UnknownGrace - sinceWindup;
                    plan.Why = "impact time pending: attack clip not readable yet";
                    return plan;
                }

                // No impact time: the immediate defence.
                plan.Action = canRoll
                    ? BossDefenseAction.Roll
                    : (leaveAvailable ? BossDefenseAction.Leave : BossDefenseAction.Block);
                plan.Why = "impact time unknown: immediate defence (old behaviour)";
                return plan;
            }

            if (!first.Damaging)
            {
                plan.Why = "summon: no damage of its own";
                return plan;
            }

            // A negative or non-finite exit means unknown, and 0 means already outside.
            bool exitKnown = Finite(exitMeters) && exitMeters >= 0f;
            if (exitKnown && exitMeters <= 0f)
            {
                plan.Why = "already outside the zone";
                return plan;
            }

            // Speeds below 0.5 are raised to 0.5, which bounds the walking time.
            float moveSpeed = Finite(t.MoveSpeed) && t.MoveSpeed > 0.5f ? t.MoveSpeed : 0.5f;
            float moveLatency = Finite(t.MoveLatency) && t.MoveLatency >= 0f ? t.MoveLatency : FallbackMoveLatency;
            bool canLeave = exitKnown && exitMeters <= MaxLeaveMeters;
            if (canLeave)
            {
                // For example, latency 0.15 with 2 m at 4 m/s gives 0.15 + 0.5 + 0.15 = 0.8 s.
                plan.LeaveSeconds = moveLatency + exitMeters / moveSpeed + LeaveMargin;
            }

            // A stream re-aims at every shot: the companion keeps moving
            // across its line while the shots come.
            if (first.Stream && leaveAvailable)
            {
                // A stream is never marked covered; the companion keeps moving instead.
                plan.Sustained = true;
                plan.CoversImpact = false;

                // For example, a first burst at 2.5 s waits 1.5 s.
                if (first.Start > StreamLeadSeconds)
                {
                    plan.Action = BossDefenseAction.Wait;
                    plan.RollIn = first.Start - StreamLeadSeconds;
                    plan.Why = "burst stream: it re-aims at every shot; the sidestep starts shortly before the first one";
                    return plan;
                }

                plan.Action = BossDefenseAction.Leave;
                plan.Why = "burst stream: it re-aims at every shot, so the companion keeps moving across its line while they come";
                return plan;
            }

            // A leave that is out in time beats a roll.
            if (leaveAvailable && canLeave && plan.LeaveSeconds <= first.Start)
            {
                plan.Action = BossDefenseAction.Leave;
                plan.CoversImpact = true;
                plan.Why = "leaves the zone on foot before the impact";
                return plan;
            }

            // A leave already under way is kept while its exit can still make it.
            if (leaveAvailable && leaveHeld && canLeave &&
                exitMeters / moveSpeed <= first.Start + LeaveHeldSlack)
            {
                // This check counts walking time only, without the latency and margin, against the
                // impact plus LeaveHeldSlack.
                plan.Action = BossDefenseAction.Leave;
                plan.Why = "leave already under way: kept until the impact passes or the step cannot make it";
                return plan;
            }

            if (!first.Dodgeable)
            {
                plan.Action = leaveAvailable && canLeave ? BossDefenseAction.Leave : BossDefenseAction.Block;
                plan.Why = "not dodgeable: a roll's protection does not reject it" +
                           (plan.Action == BossDefenseAction.Leave ? "; leaving late" : "; no exit on foot");
                return plan;
            }

            // A protected window of 0.16 s or less is treated as no window.
            if (!canRoll || invulnerable <= 0.16f)
            {
                plan.Action = leaveAvailable && canLeave ? BossDefenseAction.Leave : BossDefenseAction.Block;
                string why = !canRoll
                    ? (bodyReadyIn > 0f && payable ? "no roll (own swing outlasts the roll moment)" : "no roll (body or stamina)")
                    : "no protected roll window known";
                plan.Why = why + (plan.Action == BossDefenseAction.Leave ? "; leaving late" : "; block");
                return plan;
            }

            float coveredEnd = first.End;

            // A second hit close behind is covered by the same roll when both
            // fit inside its protection.
            if (next.Valid && next.Damaging && next.Dodgeable &&
                stamina < 2f * rollCost + 0.1f)
            {
                // Two hits are chained only when stamina falls short of two rolls (plus 0.1).
                float chainEnd = Math.Max(first.End, next.End);
                // The chain must fit inside the protection after both margins and the uncertainty.
                // For example, invulnerable 0.5 and uncertainty 0.05 leave 0.29; a first hit at
                // 0.4 and a next end at 0.65 span 0.25, which fits.
                if (chainEnd - first.Start <= invulnerable - PreMargin - PostMargin - first.Uncertainty)
                {
                    coveredEnd = chainEnd;
                    plan.CoversNext = true;
                }
            }

            float fireIn = RollIn(first.Start, first.Uncertainty, latency, invulnerable, out float open, out float close);
            // Rolling now: the window is measured from now, whatever RollIn planned.
            if (fireIn <= RollTick)
            {
                // Rolling now: the protection opens after the latency.
                open = latency;
                close = latency + invulnerable;
            }

            plan.WindowOpen = open;
            plan.WindowClose = close;
            // The hit must land after the window opens and at least PostMargin before it closes.
            plan.CoversImpact = first.Start >= open && first.Start <= close - PostMargin;
            plan.CoversAll = plan.CoversImpact && coveredEnd <= close - PostMargin;
            // A chained second hit only counts when the whole span is covered.
            if (plan.CoversNext && !plan.CoversAll)
            {
                plan.CoversNext = false;
            }

            if (fireIn > RollTick)
            {
                plan.Action = BossDefenseAction.Wait;
                // A deferred roll also waits until the body is ready.
                plan.RollIn = Math.Max(fireIn, deferred ? bodyReadyIn : 0f);
                plan.Why = deferred ? "roll timed to the impact, after the own swing" : "roll timed to the impact";
                return plan;
            }

            plan.Action = BossDefenseAction.Roll;
            plan.RollIn = deferred ? bodyReadyIn : 0f;
            plan.Why = plan.CoversImpact
                ? "roll now: the window covers the impact"
                : "roll now: the impact comes before the window can open";
            if (deferred)
            {
                plan.Why += "; after the own swing";
            }

            return plan;
        }

        /// <summary>
        /// Whether rolling is preferred over leaving: an instant, dodgeable
        /// melee or area impact, with stamina for at least two rolls.
        /// </summary>
        public static bool RollBeatsLeave(
            in BossImpact impact, bool rollUsable, float stamina, float rollCost)
        {
            // Unlike Plan, this needs a positive cost and takes stamina equal to two rolls.
            return impact.Valid && impact.Instant && impact.Dodgeable &&
                   (impact.Kind == BossImpactKind.Area || impact.Kind == BossImpactKind.Melee) &&
                   rollUsable && Finite(stamina) && Finite(rollCost) && rollCost > 0f &&
                   stamina >= 2f * rollCost;
        }

        /// <summary>
        /// Whether a chosen plan ends inside the threat's danger window.
        /// </summary>
        public static bool EndInsideAcceptable(in BossImpact impact, in BossDefensePlan plan)
        {
            // The && binds before the ||, so an instant impact needs only the hit itself covered.
            return impact.Dodgeable && (plan.CoversAll || impact.Instant && plan.CoversImpact);
        }

        /// <summary>
        /// As above, plus an instant impact that a roll started now would
        /// cover, uncertainty included.
        /// </summary>
        public static bool EndInsideAcceptable(
            in BossImpact impact, in BossDefensePlan plan, float rollLatency, float invulnerable)
        {
            if (EndInsideAcceptable(impact, in plan))
            {
                return true;
            }

            if (!impact.Valid || !impact.Damaging || !impact.Dodgeable || !impact.Instant ||
                !Finite(invulnerable) || invulnerable <= 0.16f)
            {
                return false;
            }

            float latency = Finite(rollLatency) && rollLatency >= 0f && rollLatency <= 1f
                ? rollLatency
                : FallbackRollLatency;
            float uncertainty = Finite(impact.Uncertainty) ? Math.Max(0f, impact.Uncertainty) : 0f;
            // For example, latency 0.1, invulnerable 0.5 and uncertainty 0.05: a start of 0.15 to
            // 0.27 qualifies.
            return impact.Start - uncertainty >= latency &&
                   impact.Start + uncertainty <= latency + invulnerable - PostMargin;
        }

        /// <summary>
        /// Direction the step target is placed along: away from the threat,
        /// rotated by the gap angle to the given side.
        /// </summary>
        public static bool GapHeading(float awayX, float awayZ, int side, out float x, out float z)
        {
            x = z = 0f;
            float len = Finite(awayX) && Finite(awayZ) ? (float)Math.Sqrt(awayX * awayX + awayZ * awayZ) : 0f;
            if (len <= 0.001f || side == 0)
            {
                return false;
            }

            // Only the sign of side matters.
            double radians = (side > 0 ? GapAngle : -GapAngle) * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            float ax = awayX / len;
            float az = awayZ / len;
            // This is the same rotation as the candidate headings. For example, away (1, 0) with
            // side +1 gives (-0.707, -0.707).
            x = ax * cos + az * sin;
            z = -ax * sin + az * cos;
            return true;
        }

        /// <summary>
        /// Fills the candidate headings around a base direction and sorts
        /// them: headings whose step of <paramref name="travel"/> ends outside
        /// the zone first, then by the shortest exit distance.
        /// <paramref name="exit"/> receives each heading's exit distance,
        /// <paramref name="outside"/> whether its step ends outside.
        /// </summary>
        public static int OrderHeadings(
            in BossDangerZone zone, float px, float pz, float baseX, float baseZ,
            float travel, float[] hx, float[] hz, float[] exit, bool[] outside)
        {
            // With arrays that are too short, 0 is returned and nothing is written.
            if (hx == null || hz == null || exit == null || outside == null ||
                hx.Length < HeadingCount || hz.Length < HeadingCount ||
                exit.Length < HeadingCount || outside.Length < HeadingCount)
            {
                return 0;
            }

            float len = (float)Math.Sqrt(baseX * baseX + baseZ * baseZ);
            if (!(len > 0.001f) || !Finite(px) || !Finite(pz) || !Finite(travel))
            {
                return 0;
            }

            baseX /= len;
            baseZ /= len;
            for (int i = 0; i < HeadingCount; i++)
            {
                double radians = HeadingAngles[i] * Math.PI / 180.0;
                float cos = (float)Math.Cos(radians);
                float sin = (float)Math.Sin(radians);
                hx[i] = baseX * cos + baseZ * sin;
                hz[i] = -baseX * sin + baseZ * cos;
                // With no zone, every heading counts as exit 0 and outside.
                exit[i] = zone.Shape != BossZoneShape.None ? zone.ExitDistance(px, pz, hx[i], hz[i]) : 0f;
                outside[i] = zone.Shape == BossZoneShape.None ||
                             !zone.Contains(px + hx[i] * travel, pz + hz[i] * travel);
            }

            // Insertion sort: outside headings first, then the shortest exit.
            // Ties keep the original order.
            for (int i = 1; i < HeadingCount; i++)
            {
                float thx = hx[i];
                float thz = hz[i];
                float texit = exit[i];
                bool toutside = outside[i];
                int j = i - 1;
                // Before is strict, so the sort is stable. Exits within 0.01 of each other tie,
                // and infinite exits go last within their group.
                for (; j >= 0 && Before(toutside, texit, outside[j], exit[j]); j--)
                {
                    hx[j + 1] = hx[j];
                    hz[j + 1] = hz[j];
                    exit[j + 1] = exit[j];
                    outside[j + 1] = outside[j];
                }

                hx[j + 1] = thx;
                hz[j + 1] = thz;
                exit[j + 1] = texit;
                outside[j + 1] = toutside;
            }

            return HeadingCount;
        }

        /// <summary>
        /// The order is the tie preference: straight first, then the 45s, the 90s and the gap
        /// angles.
        /// </summary>
        private static readonly float[] HeadingAngles = { 0f, 45f, -45f, 90f, -90f, GapAngle, -GapAngle };

        private static bool Before(bool outsideA, float exitA, bool outsideB, float exitB)
        {
            return outsideA == outsideB ? exitA < exitB - 0.01f : outsideA;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
