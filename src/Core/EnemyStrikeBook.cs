using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Learns how long dangerous sources' attacks take to start and
/// how long they take to finish, one slot per enemy object: a second enemy
/// never overwrites the read on another, and a boss is evicted last.</summary>
public sealed class EnemyStrikeBook {
    /// <summary>
    /// Fixed slot count. A ninth enemy must evict a slot or is not tracked.
    /// </summary>
    public const int Capacity = 8;
    /// <summary>A trigger read this fast is the object's own attack already in
    /// progress at the first observation, not a start the bot watched.</summary>
    public const float MinimumWindupSample = 0.1f;
    /// <summary>Slowest windup that can count as a startup rather than a stall.</summary>
    public const float MaximumWindupSample = 2.0f;
    /// <summary>Weight of a new sample in the windup mean - fast enough to follow
    /// an enemy that changes its rhythm, slow enough that one odd read does not.</summary>
    public const float WindupSmoothing = 0.35f;
    /// <summary>Conservative windup floor used when nothing better is known.</summary>
    public const float MinimumWindup = 0.4f;
    public const float DefaultInterval = 2f;
    public const float MinimumInterval = 0.5f;
    /// <summary>Above the archetype cooldowns, so a slower attack's real spacing
    /// is not clipped to a shorter default.</summary>
    public const float MaximumInterval = 10f;
    /// <summary>
    /// Past this many seconds since its last attack start, an enemy's timing is treated as unknown
    /// again.
    /// </summary>
    public const float ForgetSeconds = 30f;
    /// <summary>Noise outside this band says nothing about when the swing's own
    /// animation finishes: below it is the same one-tick artifact windup
    /// samples are filtered for, above it is the idle tail after genuinely
    /// abandoned attack flags.</summary>
    public const float MinimumRecoverySample = 0.05f;
    public const float MaximumRecoverySample = 6f;

    /// <summary>
    /// Parallel arrays indexed by slot. Only the first count slots are live.
    /// </summary>
    private readonly int[] ids = new int[Capacity];
    private readonly bool[] inAttack = new bool[Capacity];
    private readonly bool[] everAttacked = new bool[Capacity];
    private readonly bool[] triggered = new bool[Capacity];
    private readonly float[] windupMean = new float[Capacity];
    private readonly float[] windupMin = new float[Capacity];
    private readonly float[] windupMax = new float[Capacity];
    private readonly int[] windupSamples = new int[Capacity];
    private readonly float[] lastStart = new float[Capacity];
    private readonly float[] lastSeen = new float[Capacity];
    // triggerAt is the first trigger of the current swing; recoveryMin the shortest
    // damage-to-back-to-Idle gap seen.
    private readonly float[] triggerAt = new float[Capacity];
    private readonly float[] recoveryMin = new float[Capacity];
    private readonly int[] recoverySamples = new int[Capacity];
    private readonly bool[] boss = new bool[Capacity];

    // The windup a swing shows at close range and at range differ. Four bands
    // per slot, keyed by the AI's attack range for the window: each is the
    // shortest windup seen of a swing read at that range. Cleared with the
    // rest of the book, never serialized.
    public const int RangeBands = 4;
    public const float RangeTolerance = 0.5f;
    /// <summary>
    /// Bands for slot i occupy [i * RangeBands, i * RangeBands + RangeBands). bandCount holds how
    /// many are in use.
    /// </summary>
    private readonly float[] bandRangeMin = new float[Capacity * RangeBands];
    private readonly float[] bandWindup = new float[Capacity * RangeBands];
    private readonly int[] bandCount = new int[Capacity];

    private int count;
    // Observation time may restart when a new run begins; an older clock kept
    // for a forgotten enemy must not look like a future the fresh one cannot reach.
    private float latest = float.NegativeInfinity;

    /// <summary>
    /// Slot data is left in place here. Observe reinitialises every field when a slot is handed to
    /// a new id.
    /// </summary>
    public void Clear() { count = 0; latest = float.NegativeInfinity; }

    private int Find(int threatId) {
        for (int index = 0; index < count; index++) {
            if (ids[index] == threatId) {
                return index;
            }
        }
        return -1;
    }

    public void Observe(int threatId, float now, bool threatInAttack, bool isBoss = false) {
        if (!CombatMath.Finite(now) || now < 0f) {
            return;
        }
        // Any earlier time means a new clock, so all learned timing is dropped rather than mixed
        // across clocks.
        if (now < latest) {
            // Time moved backwards: a new clock, not jitter within one.
            Clear();
        }
        latest = now;

        int index = Find(threatId);
        // A new id takes a free slot if there is one, otherwise an evicted slot. Every per-slot
        // field is reset so nothing from the previous occupant leaks.
        if (index < 0) {
            if (count < Capacity) {
                index = count++;
            } else if ((index = Evictable(now, isBoss)) < 0) {
                // Nothing may be displaced.
                return;
            }
            ids[index] = threatId;
            boss[index] = isBoss;
            inAttack[index] = false;
            everAttacked[index] = false;
            lastStart[index] = float.NegativeInfinity;
            triggered[index] = false;
            windupSamples[index] = 0;
            windupMean[index] = windupMin[index] = windupMax[index] = 0f;
            bandCount[index] = 0;
            triggerAt[index] = float.NegativeInfinity;
            recoverySamples[index] = 0;
            recoveryMin[index] = 0f;
        }

        // The recovery gap runs from this object's damage frame to the attack
        // flag going down, so it ends here rather than at the next attack: a boss
        // chaining one combo into the next has no idle gap between them at all,
        // and waiting for one would never measure its recovery.
        if (!threatInAttack && inAttack[index] && triggered[index]
            && CombatMath.Finite(triggerAt[index]) && now >= triggerAt[index]) {
            // Worked example: damage at 10.2 and release at 11.0 give a 0.8s sample. Samples
            // outside [0.05, 6] are ignored.
            float fromDamage = now - triggerAt[index];
            if (fromDamage >= MinimumRecoverySample && fromDamage <= MaximumRecoverySample) {
                recoveryMin[index] = recoverySamples[index] == 0
                    ? fromDamage : Math.Min(recoveryMin[index], fromDamage);
                // The counter saturates at 99 so it cannot overflow.
                recoverySamples[index] = Math.Min(recoverySamples[index] + 1, 99);
            }
        }

        // Only the rising edge starts an attack. Staying true through a combo must
        // not keep resetting the start, or every chained hit would look like a
        // one-tick windup and poison the learned minimum.
        if (threatInAttack && !inAttack[index]) {
            lastStart[index] = now;
            everAttacked[index] = true;
            triggered[index] = false;
        }
        inAttack[index] = threatInAttack;
        lastSeen[index] = now;
        // Boss status is sticky: once flagged, a later observation without the flag does not clear
        // it.
        boss[index] |= isBoss;
    }

    // Among slots not seen this instant, the longest-unseen non-boss goes first.
    // A boss may be displaced by another boss, or once it has been absent for
    // longer than ForgetSeconds.
    private int Evictable(float now, bool newcomerIsBoss) {
        int soonestFodder = -1;
        int soonestBoss = -1;
        for (int index = 0; index < count; index++) {
            // A slot observed at this same instant is never displaced, so two enemies seen in one
            // tick cannot evict each other.
            if (lastSeen[index] >= now) {
                continue;
            }
            if (!boss[index]) {
                if (soonestFodder < 0 || lastSeen[index] < lastSeen[soonestFodder]) {
                    soonestFodder = index;
                }
            } else if (soonestBoss < 0 || lastSeen[index] < lastSeen[soonestBoss]) {
                soonestBoss = index;
            }
        }
        if (soonestFodder >= 0) {
            return soonestFodder;
        }
        // A non-boss newcomer may take a boss slot only after the boss has been unseen for more
        // than ForgetSeconds. A boss newcomer may take it at once.
        if (soonestBoss < 0 || (!newcomerIsBoss
            && now - lastSeen[soonestBoss] <= ForgetSeconds)) {
            return -1;
        }
        return soonestBoss;
    }

    public bool InWindup(int threatId) {
        int index = Find(threatId);
        return index >= 0 && inAttack[index];
    }

    public int WindupSamples(int threatId) {
        int index = Find(threatId);
        return index < 0 ? 0 : windupSamples[index];
    }

    /// <summary>Records the enemy's own damage frame and learns the windup from
    /// the time since the attack started. Repeated calls inside one attack do
    /// nothing: the first trigger counts. Returns true only when this call added
    /// a real startup sample.</summary>
    /// <param name="aiRangeMin">The enemy AI's own attack range for this window.
    /// Zero when the object is not an AI, where the single minimum is all there
    /// is to know.</param>
    public bool RecordTrigger(int threatId, float now, float aiRangeMin = 0f) {
        int index = Find(threatId);
        if (index < 0 || !CombatMath.Finite(now) || !inAttack[index] || triggered[index]) {
            return false;
        }
        // Windup is measured from the rising edge recorded in Observe to this first trigger.
        float sample = now - lastStart[index];
        if (!CombatMath.Finite(sample) || sample < 0f) {
            return false;
        }
        // The trigger is marked even when the sample is rejected below. This stops a later call in
        // the same swing from counting.
        triggered[index] = true;
        triggerAt[index] = now;
        if (sample < MinimumWindupSample || sample > MaximumWindupSample) {
            return false;
        }

        if (windupSamples[index] == 0) {
            windupMean[index] = windupMin[index] = windupMax[index] = sample;
        } else {
            // Worked example: a mean of 0.8 and a sample of 1.2 give 0.8 + 0.4 * 0.35 = 0.94.
            windupMean[index] += (sample - windupMean[index]) * WindupSmoothing;
            windupMin[index] = Math.Min(windupMin[index], sample);
            windupMax[index] = Math.Max(windupMax[index], sample);
        }
        windupSamples[index] = Math.Min(windupSamples[index] + 1, 99);
        AddBand(index, aiRangeMin, sample);
        return true;
    }

    /// <summary>Folds one swing's windup into its range band. A band at the same
    /// range is lowered if the new read is faster; otherwise a free band is taken;
    /// otherwise the nearest band below this range is lowered; failing that, the
    /// closest-range band is moved to this range and lowered.</summary>
    private void AddBand(int index, float aiRangeMin, float sample) {
        // A non-AI or an invalid range goes into the range-0 band.
        float range = CombatMath.Finite(aiRangeMin) && aiRangeMin > 0f ? aiRangeMin : 0f;
        int start = index * RangeBands;
        int used = bandCount[index];
        int tightestBelow = -1;
        int closest = -1;
        for (int b = 0; b < used; b++) {
            int slot = start + b;
            // Ranges within 0.01 are treated as the same band.
            if (Math.Abs(bandRangeMin[slot] - range) < 0.01f) {
                bandWindup[slot] = Math.Min(bandWindup[slot], sample);
                return;
            }
            // Tracks the largest band range still below the new one, for use when all bands are
            // taken.
            if (bandRangeMin[slot] < range && (tightestBelow < 0 || bandRangeMin[slot] > bandRangeMin[tightestBelow])) {
                tightestBelow = slot;
            }
            if (closest < 0 || bandRangeMin[slot] < bandRangeMin[closest]) {
                closest = slot;
            }
        }
        // A free band takes the sample as-is.
        if (used < RangeBands) {
            bandRangeMin[start + used] = range;
            bandWindup[start + used] = sample;
            bandCount[index] = used + 1;
            return;
        }
        if (tightestBelow >= 0) {
            bandWindup[tightestBelow] = Math.Min(bandWindup[tightestBelow], sample);
            return;
        }
        // No band lies below, so the smallest-range band is reassigned. It keeps its old windup if
        // that was faster.
        bandRangeMin[closest] = range;
        bandWindup[closest] = Math.Min(bandWindup[closest], sample);
    }

    /// <summary>Shortest windup among the bands whose range lies within the
    /// observed distance plus the tolerance. The overall minimum when the
    /// distance is unknown; zero when nothing has been learned or no band
    /// applies.</summary>
    public float ShortestWindupAt(int threatId, float distance) {
        int index = Find(threatId);
        if (index < 0 || windupSamples[index] == 0) {
            return 0f;
        }
        if (!CombatMath.Finite(distance)) {
            return windupMin[index];
        }
        float best = float.PositiveInfinity;
        int start = index * RangeBands;
        for (int b = 0; b < bandCount[index]; b++) {
            // A band applies when its range is no more than distance + 0.5. At a distance of 2, a
            // 2.5 band applies and a 3 band does not.
            if (distance + RangeTolerance >= bandRangeMin[start + b] && bandWindup[start + b] < best) {
                best = bandWindup[start + b];
            }
        }
        return float.IsPositiveInfinity(best) ? 0f : best;
    }

    public float LearnedWindup(int threatId) {
        int index = Find(threatId);
        return index >= 0 && windupSamples[index] > 0 ? windupMean[index] : 0f;
    }

    public float ShortestWindup(int threatId) {
        int index = Find(threatId);
        return index >= 0 && windupSamples[index] > 0 ? windupMin[index] : 0f;
    }

    /// <summary>Shortest recorded damage-to-back-to-Idle gap. Zero when nothing
    /// has been measured yet.</summary>
    public float ShortestRecovery(int threatId) {
        int index = Find(threatId);
        return index >= 0 && recoverySamples[index] > 0 ? recoveryMin[index] : 0f;
    }

    /// <summary>Elapsed since the current swing's first trigger - the companion's own
    /// measurement of the enemy's commitment. NaN when no trigger has been seen.</summary>
    public float SinceTrigger(int threatId, float now) {
        int index = Find(threatId);
        return index < 0 || !inAttack[index] || !triggered[index] || !CombatMath.Finite(now)
            || !CombatMath.Finite(triggerAt[index]) || now < triggerAt[index] ? float.NaN : now - triggerAt[index];
    }

    /// <summary>How much longer past its damage frame the NPC keeps this attack running, by
    /// the shortest measured damage-to-recovery time. Zero before the first post-trigger
    /// let-go.</summary>
    public float RecoveryLeft(int threatId, float now) {
        int index = Find(threatId);
        // Worked example: a shortest recovery of 1.0 with the trigger 0.3s ago leaves 0.7.
        return index < 0 || recoverySamples[index] == 0 || !inAttack[index] || !triggered[index]
            || !CombatMath.Finite(now) || !CombatMath.Finite(triggerAt[index])
            ? 0f : Math.Max(0f, recoveryMin[index] - (now - triggerAt[index]));
    }

    /// <summary>When the current attack's damage frame lands, as the book sees it - a value
    /// with its own floor and confidence for the encounter evaluator, not a number for a
    /// caller to re-derive. Unknown until a windup has been seen.</summary>
    public HitTiming HitTimingFor(int threatId, float now) {
        int index = Find(threatId);
        if (index < 0 || !CombatMath.Finite(now) || !inAttack[index]) {
            return default;
        }
        // The damage frame has already happened, so nothing remains. The spread and sample count
        // are still passed on, and certainty needs at least two samples.
        if (triggered[index]) {
            // From RecordTrigger - the damage frame itself, not an estimate.
            return new HitTiming(true, windupSamples[index] >= 2, true,
                0f, windupMax[index] - windupMin[index], windupSamples[index]);
        }
        if (windupSamples[index] == 0) {
            return default;
        }
        // Estimated from the windup mean, and deliberately not confident after one
        // sample: one odd-rhythm read must not be headroom to commit against.
        float spread = windupMax[index] - windupMin[index];
        // Worked example: a start at 10.0, a mean of 0.6 and now at 10.4 leave 0.2. The result
        // never goes below zero.
        float remaining = Math.Max(0f, lastStart[index] + windupMean[index] - now);
        // Certain only with two or more samples whose spread is at most 0.09s.
        return new HitTiming(true, windupSamples[index] >= 2 && spread <= 0.09f, false,
            remaining, spread, windupSamples[index]);
    }

    /// <summary>Whether this book has ever seen the enemy swing at all and still remembers when.</summary>
    public bool HasAttackedRecently(int threatId, float now) {
        int index = Find(threatId);
        // An attack still in progress counts however old its start is.
        return index >= 0 && everAttacked[index]
            && CombatMath.Finite(now) && (inAttack[index] || now - lastStart[index] <= ForgetSeconds);
    }

    /// <summary>Estimated time before the NPC can strike. Combines its cooldown
    /// pacing with a learned windup, falling back to the conservative
    /// 0.4-second floor rather than to no pacing at all.</summary>
    public float StrikeEta(int threatId, float now, float attackInterval) {
        if (!CombatMath.Finite(now)) {
            return 0;
        }

        // The interval is clamped to [0.5, 10]. A missing, NaN or non-positive interval uses 2.
        float interval = CombatMath.Finite(attackInterval) && attackInterval > 0f
            ? CombatMath.Clamp(attackInterval, MinimumInterval, MaximumInterval) : DefaultInterval;
        int index = Find(threatId);
        // An unknown enemy, or one never seen attacking, gets the 0.4s floor.
        if (index < 0 || !everAttacked[index]) {
            return MinimumWindup;
        }
        if (inAttack[index]) {
            // An attack already under way may land now.
            return 0;
        }
        if (now - lastStart[index] > ForgetSeconds) {
            return MinimumWindup;
        }

        // Worked example: a start at 10, interval 2, now at 11 and a mean of 0.3 give 1 + max(0.4,
        // 0.3) = 1.4.
        float cooldown = Math.Max(0f, lastStart[index] + interval - now);
        float windup = windupSamples[index] > 0 ? Math.Max(MinimumWindup, windupMean[index]) : MinimumWindup;
        return cooldown + windup;
    }
}
