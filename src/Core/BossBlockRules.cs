using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What to do with the shield while a blocker meets a boss swing, called
    /// once a frame for as long as the companion is blocking.
    /// </summary>
    public static class BossBlockRules
    {
        /// <summary>
        /// How early the shield is raised ahead of the first hit.
        /// </summary>
        public const float RaiseLead = 0.15f;

        /// <summary>
        /// The largest lead, however much uncertainty is added to it.
        /// </summary>
        public const float MaximumLead = 0.5f;

        /// <summary>
        /// Reaction and animation slack behind the last blocked hit.
        /// </summary>
        public const float TailSeconds = 0.2f;

        /// <summary>
        /// The bound on one hold of the shield.
        /// </summary>
        public const float MaximumHoldSeconds = 6f;

        /// <summary>
        /// Stamina the shield is never held below.
        /// </summary>
        public const float StaminaFloor = 2f;

        /// <summary>
        /// How close to the raise moment counts as "now", and the shortest
        /// single hold worth asking for.
        /// </summary>
        public const float RaiseTick = 0.03f;

        /// <summary>
        /// The most of the uncertainty one interval is padded by.
        /// </summary>
        public const float MaximumUncertainty = 0.75f;

        /// <summary>
        /// The share of the blocker's health a stream of hits may cost after
        /// block reduction.
        /// </summary>
        public const float StreamHealthShare = 0.4f;

        /// <summary>
        /// An enemy's assumed stagger drain.
        /// </summary>
        public const float StaggerDrainSeconds = 5f;

        /// <summary>
        /// Whether the shield lets a stream through cheaply enough to be held:
        /// one hit, or every hit's residual together under
        /// <see cref="StreamHealthShare"/> of the blocker's health.
        /// </summary>
        public static bool StreamAffordable(float residual, int hits, float health)
        {
            // Bad input never blocks the hold: a residual or health that is not finite or not
            // positive counts as affordable, and so does a single hit. For example, residual 10
            // over 5 hits against health 100 costs 50, over the 40 allowed, so it is not
            // affordable.
            return !Finite(residual) || !(residual > 0f) ||
                   !Finite(health) || !(health > 0f) ||
                   hits <= 1 ||
                   hits * residual <= health * StreamHealthShare;
        }

        /// <summary>
        /// How many hits of a stream it takes to stagger the blocker.
        /// Infinity when the stream never reaches the bar, and for input that
        /// cannot be divided by.
        /// </summary>
        public static float StaggerHits(
            float beforeBodyArmor, float residual, float maxHealth,
            float staggerFactor, float spanSeconds)
        {
            // Invalid input gives infinity, so the result compares as "never staggers" rather than
            // as a small count.
            if (!Finite(beforeBodyArmor) || !Finite(residual) ||
                !Finite(maxHealth) || !Finite(staggerFactor) ||
                maxHealth <= 0f || staggerFactor <= 0f)
            {
                return float.PositiveInfinity;
            }

            // Negative parts are counted as zero, so one negative value cannot cancel the other.
            float perHit = Math.Max(0f, beforeBodyArmor) + Math.Max(0f, residual);
            if (perHit <= 0.01f)
            {
                return float.PositiveInfinity;
            }

            // The bar also drains while the stream lasts, and the hits have to refill that too.
            // For example, max health 500 at factor 0.3 gives a bar of 150; a 2 s span drains 150
            // * 2 / 5 = 60; at 30 per hit that is (150 + 60) / 30 = 7 hits.
            float bar = maxHealth * staggerFactor;
            float drain = Finite(spanSeconds) && spanSeconds > 0f
                ? bar * spanSeconds / StaggerDrainSeconds
                : 0f;
            return (bar + drain) / perHit;
        }

        /// <summary>
        /// How many seconds before the first blocked hit to raise the shield:
        /// a timed block when the shield allows one, the ordinary lead for
        /// everything else.  The pad is capped at <see cref="MaximumUncertainty"/>.
        /// </summary>
        public static float Lead(bool timedShield, float uncertainty, out bool timed)
        {
            // NaN, infinity and non-positive uncertainty give no pad.
            float pad = Finite(uncertainty) && uncertainty > 0f
                ? Math.Min(uncertainty, MaximumUncertainty)
                : 0f;
            // A timed window is returned as it is, without the MaximumLead cap below.
            if (timedShield && ParryRules.TryLead(pad, out float window))
            {
                timed = true;
                return window;
            }

            timed = false;
            // For example, a pad of 0.5 gives 0.15 + 0.5 = 0.65, which is capped to 0.5.
            return Math.Min(MaximumLead, RaiseLead + pad);
        }

        /// <summary>
        /// How many of the schedule's <paramref name="hits"/> ticks strike at
        /// or after <paramref name="now"/>.  Ticks are spread over the
        /// interval, first at its start and last at its end.
        /// </summary>
        public static int HitsLeft(int hits, float startAt, float endAt, float now)
        {
            if (hits <= 0 || !Finite(startAt) || !Finite(endAt) || !Finite(now))
            {
                // With unusable times every hit is assumed still to come. A count of zero or less
                // gives 0.
                return Math.Max(0, hits);
            }

            if (hits == 1)
            {
                return now <= endAt ? 1 : 0;
            }

            // For example, 3 hits from 1.0 to 2.0 give ticks at 1.0, 1.5 and 2.0, an interval of
            // 0.5.
            float interval = (endAt - startAt) / (hits - 1);
            if (!(interval > 0f))
            {
                // An end at or before the start puts every hit on one instant.
                return now <= endAt ? hits : 0;
            }

            if (now <= startAt)
            {
                return hits;
            }

            // The ceiling counts only the ticks strictly before now, so a tick exactly at now
            // still counts as left. For example, 3 hits from 1.0 every 0.5 at now 1.5: ceil(1) = 1
            // has passed, 2 are left.
            double elapsed = Math.Ceiling((now - startAt) / interval);
            return elapsed >= hits ? 0 : hits - (int)elapsed;
        }

        /// <summary>
        /// Times are seconds from now. Each early return leaves the decision's other fields at
        /// their defaults, and Why is never null.
        /// </summary>
        public static BossBlockDecision Decide(in BossBlockInput i)
        {
            var d = new BossBlockDecision { Why = "" };

            if (!i.Valid || !Finite(i.Start) || !Finite(i.End))
            {
                // Nothing to schedule against: the old bounded block stays.
                d.Why = "impact time unknown: the old bounded block";
                return d;
            }

            float uncertainty = Finite(i.Uncertainty) && i.Uncertainty > 0f
                ? Math.Min(i.Uncertainty, MaximumUncertainty)
                : 0f;
            float tail = TailSeconds + uncertainty;
            // The max keeps a reversed interval from shortening the hold. For example, start 0.4,
            // end 1.0 and uncertainty 0.1 give a tail of 0.3 and last = 1.3.
            float last = Math.Max(i.Start, i.End) + tail;

            // The last hit, tail included, is already behind now.
            if (last < 0f)
            {
                d.Action = BossBlockAction.Release;
                d.Why = "the impact interval has passed";
                return d;
            }

            // A clip cancelled before its trigger delivers nothing to block.
            if (!i.AttackLive && !i.Launched)
            {
                d.Action = BossBlockAction.Release;
                d.Why = "attack cancelled before its trigger";
                return d;
            }

            float held = Finite(i.HeldFor) && i.HeldFor > 0f ? i.HeldFor : 0f;

            // One hold may never run past the bound.
            if (held >= MaximumHoldSeconds)
            {
                d.Action = BossBlockAction.Release;
                d.Why = "hard upper bound of one hold reached";
                return d;
            }

            d.Lead = Lead(i.TimedShield, uncertainty, out bool timed);

            // The hold runs from the raise moment (now, if that has passed) to the last hit, plus
            // what is already held. For example, start 1, lead 0.15, last 5.5 and held 1 give 5.5
            // - 0.85 + 1 = 5.65, which fits; held 2 gives 6.65, which is abandoned.
            if (last - Math.Max(0f, i.Start - d.Lead) + held > MaximumHoldSeconds)
            {
                d.Action = BossBlockAction.Abandon;
                d.Why = "the interval is longer than a shield can be held";
                return d;
            }

            // At least one hit is always charged, even when the input says zero.
            int hits = Math.Max(1, i.Hits);
            if (Finite(i.HitCost) && i.HitCost > 0f && Finite(i.Stamina))
            {
                // Only stamina above StaminaFloor pays for hits.
                float floor = i.Stamina - StaminaFloor;
                d.StaminaNeeded = hits * i.HitCost;
                // This abandons whether or not an escape is left.
                if (floor < i.HitCost)
                {
                    d.Action = BossBlockAction.Abandon;
                    d.Why = "the stamina does not pay even the next blocked hit";
                    return d;
                }

                if (d.StaminaNeeded > floor)
                {
                    // An escape only counts while the first hit is still ahead. For example,
                    // stamina 30 and cost 10 over 4 hits leave a floor of 28 against 40 needed.
                    if (i.EscapeLeft && i.Start > 0f)
                    {
                        d.Action = BossBlockAction.Abandon;
                        d.Why = "the stamina does not hold the whole stream: leave or roll instead";
                        return d;
                    }

                    // No escape left: the hits the stamina covers are still
                    // blocked, and the decision is marked partial.
                    d.Partial = true;
                }
            }

            // What the shield lets through onto this blocker.
            if (Finite(i.BlockedResidual) && i.BlockedResidual > 0f)
            {
                // DamageThrough stays 0 unless the residual is finite and positive.
                d.DamageThrough = hits * i.BlockedResidual;
            }

            string weak = null;
            // Health loss is checked before stagger, so only one reason is reported.
            if (!StreamAffordable(i.BlockedResidual, hits, i.Health))
            {
                weak = "the shield lets " + ((int)Math.Round(d.DamageThrough)) +
                       " of " + ((int)Math.Round(i.Health)) + " health through the stream";
            }
            else if (hits > 1 && Finite(i.StaggerHits) && i.StaggerHits > 0f &&
                     hits >= i.StaggerHits)
            {
                // A stream staggers when its hit count reaches the stagger count; a single hit
                // never does.
                weak = "the stream staggers the blocker after " +
                       ((int)Math.Ceiling(i.StaggerHits)) +
                       " hits (a staggered blocker has no shield and takes double)";
            }

            if (weak != null)
            {
                // This is the same escape rule as for stamina: the first hit must still be ahead.
                if (i.EscapeLeft && i.Start > 0f)
                {
                    d.Action = BossBlockAction.Abandon;
                    d.Why = weak + ": leave or roll instead";
                    return d;
                }

                // No escape left: blocking is still better than nothing.
                d.Partial = true;
                d.Weak = weak;
            }

            float raiseIn = i.Start - d.Lead;
            // Timed only while the first hit is still ahead.
            d.Timed = timed && i.Start > 0f;
            // Within one tick of the raise moment, the shield goes up now.
            if (raiseIn > RaiseTick)
            {
                d.Action = BossBlockAction.Wait;
                d.RaiseIn = raiseIn;
                d.Why = "shield raised just before the first hit";
                return d;
            }

            d.Action = BossBlockAction.Hold;
            // The hold is at least one tick long and never runs past what the bound leaves. For
            // example, held 5 and last 2 give 1.
            d.HoldFor = Math.Min(Math.Max(last, RaiseTick), MaximumHoldSeconds - held);
            // A weak reason wins over partial, and partial wins over timed.
            d.Why = d.Weak != null
                ? "hold, nothing else left: " + d.Weak
                : d.Partial
                    ? "hold: the stamina pays only part of the hits, held while the next one is payable"
                    : d.Timed
                        ? "hold: raised into the timed-block window, held through the last hit"
                        : "hold through the last hit";
            return d;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }

    /// <summary>
    /// A long block grant: a hold that is renewed while danger stands, torn
    /// down when the shield is reported down, and never outliving an
    /// absolute bound measured from when the hold began.
    /// </summary>
    public sealed class LongBlockGrant
    {
        /// <summary>
        /// The bound on one hold: no request, however long it claims,
        /// protects past it.
        /// </summary>
        public const float AbsoluteMaximumSeconds = 6f;

        /// <summary>
        /// How far before its end a grant is renewed while danger stands.
        /// </summary>
        public const float RenewLead = 0.2f;

        /// <summary>
        /// Negative infinity keeps Allows false before the first request and after ObserveDown.
        /// </summary>
        private float since = float.NegativeInfinity;
        private float until = float.NegativeInfinity;
        private bool holding;

        public bool Holding => holding;

        public float Until => until;

        /// <summary>
        /// Starts or renews a grant; each call pushes the end out again,
        /// capped at the absolute bound measured from when the hold began.
        /// </summary>
        public void Request(float now, float seconds)
        {
            // Invalid or non-positive input leaves the grant as it was.
            if (!Finite(now) || now < 0f || !Finite(seconds) || seconds <= 0f)
            {
                return;
            }

            // A clock that reads before the hold began ends that hold, and a fresh one starts from
            // now.
            if (holding && now < since)
            {
                holding = false;
            }

            if (!holding)
            {
                holding = true;
                since = now;
            }

            // Renewal moves the end out but never past the first bound. For example, since 0, now
            // 5 and 3 s requested give min(8, 6) = 6.
            until = Math.Min(now + seconds, since + AbsoluteMaximumSeconds);
        }

        /// <summary>
        /// May the shield stand at this instant?  Never before the hold began,
        /// never after its end.
        /// </summary>
        public bool Allows(float now)
        {
            // The end is exclusive: at exactly until the shield may no longer stand.
            return holding && Finite(now) && now >= since && now < until;
        }

        /// <summary>
        /// Ends the commitment: the shield is reported down.
        /// </summary>
        public void ObserveDown()
        {
            holding = false;
            // Both times are reset so a later request starts a new hold with a fresh bound.
            since = until = float.NegativeInfinity;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
