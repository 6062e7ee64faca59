/*
 * Accumulates one fight's combat statistics from events the caller reports with a shared clock,
 * and renders them as one capped text line. The window opens at the first event that calls Begin
 * with a valid time, and InterimDue then fires every 30 seconds for running summaries. Windup
 * opens a pending window that Act times as a reaction latency. Reach and Swing together time how
 * long the body stood in reach before swinging, and consecutive swings give the swing gaps. Reset
 * clears everything for the next fight.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The fight summary line: counts of windups and the answers given to them, hits,
    // blocks, reaction times, reach-to-swing times, swing gaps, target changes and pack
    // guards. Pure counters: no game calls; the binder feeds the events.
    public sealed class CombatGuardTally
    {
        private const int AnswerCount = 7;                   // the GuardAnswer kinds
        private readonly int[] answers = new int[AnswerCount];
        /// <summary>
        /// -1 marks a time as unset. reachSince also uses -2 to mean the current reach episode has
        /// already given its sample.
        /// </summary>
        private float started = -1f;
        private float lastSwing = -1f;
        private float pendingSince = -1f;
        private float reachSince = -1f;
        private float interimAt = -1f;
        private float latencySum, latencyMax, reachSum, reachMax, gapSum, gapMax, damage;
        private int latencyCount, reachCount, gapCount, swings, windups, hits, blocked, parried, targetChanges, packGuards;

        public const float InterimSeconds = 30f;

        public bool Active { get { return started >= 0f; } }
        public int Windups { get { return windups; } }
        public int Hits { get { return hits; } }
        public int Swings { get { return swings; } }
        public int TargetChanges { get { return targetChanges; } }
        public int PackGuards { get { return packGuards; } }
        public int Answers(GuardAnswer kind) { return answers[(int)kind]; }
        /// <summary>
        /// The means and maxima are NaN while no sample exists, and F prints NaN as "-".
        /// </summary>
        public float MeanLatency { get { return latencyCount > 0 ? latencySum / latencyCount : float.NaN; } }
        public float MaxLatency { get { return latencyCount > 0 ? latencyMax : float.NaN; } }
        public float MeanReachToSwing { get { return reachCount > 0 ? reachSum / reachCount : float.NaN; } }
        public float MeanSwingGap { get { return gapCount > 0 ? gapSum / gapCount : float.NaN; } }
        public float MaxSwingGap { get { return gapCount > 0 ? gapMax : float.NaN; } }

        public void Reset()
        {
            Array.Clear(answers, 0, answers.Length);
            started = lastSwing = pendingSince = reachSince = interimAt = -1f;
            latencySum = latencyMax = reachSum = reachMax = gapSum = gapMax = damage = 0f;
            latencyCount = reachCount = gapCount = swings = windups = hits = blocked = parried = targetChanges = packGuards = 0;
        }

        private static bool Ok(float now)
        {
            return now >= 0f && !float.IsInfinity(now);
        }

        // the first recorded moment opens the summary window
        public void Begin(float now)
        {
            if (!Active && Ok(now))
            {
                started = now;
                // Example: Begin at 12.0 makes the first interim summary due at 42.0.
                interimAt = now + InterimSeconds;
            }
        }

        public void Windup(float now)
        {
            if (!Ok(now))
            {
                return;
            }
            Begin(now);
            windups++;
            // A second windup before any Act overwrites the start, so only the latest windup is
            // timed.
            pendingSince = now;
        }

        // a reaction: only a windup that opened a pending window is timed
        public void Act(float now)
        {
            // A time before the windup is ignored, but the window stays open for a later Act.
            if (!Ok(now) || pendingSince < 0f || now < pendingSince)
            {
                return;
            }
            // Example: a windup at 5.0 and an Act at 5.4 give a latency of 0.4. The window then
            // closes, so a second Act adds nothing until the next windup.
            float latency = now - pendingSince;
            pendingSince = -1f;
            latencySum += latency;
            latencyCount++;
            if (latency > latencyMax)
            {
                latencyMax = latency;
            }
        }

        // the answer chosen - counted even without an open timed window
        public void Answered(GuardAnswer kind)
        {
            // Kinds outside the seven slots, judged on the byte cast, are dropped.
            if ((byte)kind >= 0 && (byte)kind < AnswerCount)
            {
                answers[(int)kind]++;
            }
        }

        // a friend's window that this body answered for; the pending timing is untouched
        public void PackGuard(float now)
        {
            Begin(now);
            packGuards++;
        }

        public void Hit(float amount, float now)
        {
            // Zero, negative, NaN and infinite amounts are ignored before the window is opened.
            if (!(amount > 0f) || float.IsInfinity(amount))
            {
                return;
            }
            Begin(now);
            hits++;
            damage += amount;
        }

        public void Blocked(bool timed, float now)
        {
            Begin(now);
            blocked++;
            // Parried counts a subset of blocked: only timed blocks.
            if (timed)
            {
                parried++;
            }
        }

        public void TargetChanged(float now)
        {
            Begin(now);
            targetChanges++;
        }

        // melee reach residency: the first reachable instant until the next swing or the
        // reach loss, whichever comes first
        public void Reach(bool inReach, float now)
        {
            if (!Ok(now))
            {
                return;
            }
            // Losing reach clears the start, so a swing after that records no reach sample.
            if (!inReach)
            {
                reachSince = -1f;
                return;
            }
            // Only -1 starts a sample. The -2 left by a swing blocks a new start until reach is
            // lost and the field is reset to -1.
            if (reachSince == -1f)
            {
                reachSince = now;
            }
        }

        public void Swing(float now)
        {
            if (!Ok(now))
            {
                return;
            }
            Begin(now);
            swings++;
            // The first swing only sets lastSwing. A backward clock skips the gap sample but still
            // moves lastSwing.
            if (lastSwing >= 0f && now >= lastSwing)
            {
                float gap = now - lastSwing;
                gapSum += gap;
                gapCount++;
                if (gap > gapMax)
                {
                    gapMax = gap;
                }
            }
            lastSwing = now;
            // Example: in reach from 3.0 and a swing at 3.8 gives a sample of 0.8. Further swings
            // while still in reach add nothing.
            if (reachSince >= 0f && now >= reachSince)
            {
                float res = now - reachSince;
                reachSum += res;
                reachCount++;
                if (res > reachMax)
                {
                    reachMax = res;
                }
                reachSince = -2f;   // one sample per episode (re-reaching restarts it)
            }
        }

        public bool InterimDue(float now)
        {
            if (!Active || !Ok(now) || now < interimAt)
            {
                return false;
            }
            // The next due time counts from this call, not from the missed due time. Example: due
            // at 42 and polled at 45, the next is due at 75.
            interimAt = now + InterimSeconds;
            return true;
        }

        private static string F(float v)
        {
            // Example: 3.14159 prints as "3.14" and 12.6 as "13".
            return float.IsNaN(v) ? "-" : v.ToString(v >= 10f ? "0" : "0.00", CultureInfo.InvariantCulture);
        }

        public string Summary(float now, bool final)
        {
            // Age is 0 when the tally is inactive or the clock reads earlier than the start.
            float age = Active && Ok(now) && now >= started ? now - started : 0f;
            string text = (final ? "fight-summary " : "fight-running ") + F(age) + " s; windups " + windups.ToString() + ": block " + answers[(int)GuardAnswer.Block].ToString() + " parry " + answers[(int)GuardAnswer.Parry].ToString() + " roll " + answers[(int)GuardAnswer.Roll].ToString() + " step " + answers[(int)GuardAnswer.Step].ToString() + " accept " + answers[(int)GuardAnswer.Accept].ToString() + " swing " + answers[(int)GuardAnswer.Swing].ToString() + " none " + answers[(int)GuardAnswer.None].ToString() + "; hits " + hits.ToString() + " (" + F(damage) + " dmg) blocked " + blocked.ToString() + " parried " + parried.ToString() + "; react " + F(MeanLatency) + "/" + F(MaxLatency) + " s; reach-swing " + F(MeanReachToSwing) + " s; swings " + swings.ToString() + " gap " + F(MeanSwingGap) + "/" + F(MaxSwingGap) + " s; target flips " + targetChanges.ToString() + "; pack guards " + packGuards.ToString();
            // Text over 256 characters is cut hard, possibly mid-word.
            return text.Length <= 256 ? text : text.Substring(0, 256);
        }
    }
}
