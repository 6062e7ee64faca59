using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The keep-loaded admission/lifecycle machine. It decides; effectful layers (scan/enqueue/load,
/// execution, lifecycle actions, the perf readout) apply. Deterministic for a given Fingerprint:
/// callers supply now and cooperate by pure input. Every transition sets a reason, and the machine
/// bounds streaks of release (release-loop backoff) like the NPC layers. Part of the plan's Active
/// World contract.
///
/// Invariants: at most one holder exists at a time (the caller owns only this one machine, so a
/// second NPC holder is impossible by construction; admission also counts a taken slot).
/// Keep-loaded intent is derived from the phase, never latched, so a hard gate release cannot
/// leave ownership behind. The machine only talks about ring zones; the far-work layer
/// (ActiveWorldFarWork) turns RingSize into actual granted/loaded zones, and any Returning step
/// requests no new far operation, so ownership always converges toward release.
/// </summary>
public sealed class ActiveWorldMachine
{
    /// <summary>
    /// Holds the times of the last 8 abnormal releases. The backoff counts only those within the
    /// past hour.
    /// </summary>
    public const int ReleaseRing = 8;
    /// <summary>
    /// A streak can grow at most once per 0.25 s, so three counted samples span at least 0.5 s
    /// however high the frame rate is.
    /// </summary>
    public const double MinCountedInterval = 0.25;
    /// <summary>
    /// This is the cooldown after a normal release. It is also the calm time that Degraded needs
    /// before it returns to Active.
    /// </summary>
    public const double NormalCooldownSeconds = 10.0;

    private ActiveWorldPhase phase = ActiveWorldPhase.Off;
    private ActiveWorldReason reason = ActiveWorldReason.None;
    private ActiveWorldReason degradeCause = ActiveWorldReason.None;
    /// <summary>
    /// NaN means no pass has run yet, so the first pass can never be taken for a clock rewind.
    /// </summary>
    private double lastNow = double.NaN;
    /// <summary>
    /// -1 is the "not running" sentinel. Valid times are never negative, so it cannot collide with
    /// a real timestamp.
    /// </summary>
    private double startingSince = -1;
    private double activeSince;
    private double cooldownUntil;
    private double returnDeadline;
    private int degradeStreak;
    private int criticalStreak;
    private double overloadSince = -1;
    private double recoverSince = -1;
    private double heartbeatLostSince = -1;
    private double notExecutorSince = -1;
    private double lastCounted = double.NaN;
    private int ringBeforeReturn;
    private readonly double[] releases = new double[ReleaseRing];
    private int releaseWrite;
    private int releaseCount;
    private long evaluations;
    private long releasesTotal;
    private long activations;

    public ActiveWorldPhase Phase => phase;
    public ActiveWorldReason Reason => reason;
    public long Evaluations => evaluations;
    public long Activations => activations;
    public long Releases => releasesTotal;
    /// <summary>True while keep-loaded ownership is derived true(Active/Degraded narrowing, Returning keeping the serialised cleanup loop attached).</summary>
    public bool KeepLoaded => phase is ActiveWorldPhase.Active or ActiveWorldPhase.Degraded or ActiveWorldPhase.Returning;

    /// <summary>
    /// Restores every field, counters included, to a new instance's values, so Fingerprint matches
    /// a freshly built machine.
    /// </summary>
    public void Reset()
    {
        phase = ActiveWorldPhase.Off;
        reason = ActiveWorldReason.None;
        degradeCause = ActiveWorldReason.None;
        lastNow = double.NaN;
        startingSince = -1;
        activeSince = cooldownUntil = returnDeadline = 0;
        overloadSince = recoverSince = heartbeatLostSince = notExecutorSince = -1;
        lastCounted = double.NaN;
        degradeStreak = criticalStreak = ringBeforeReturn = 0;
        Array.Clear(releases, 0, releases.Length);
        releaseWrite = releaseCount = 0;
        evaluations = releasesTotal = activations = 0;
    }

    /// <summary>Stable hash of every observable, deterministic field, for replay equality tests.</summary>
    public long Fingerprint()
    {
        // FNV-style offset basis and prime. Each field is mixed as one 64-bit value, not byte by
        // byte.
        long hash = 1469598103934665603;
        void Mix(long value) => hash = unchecked((hash ^ value) * 0x100000001b3);
        Mix((byte)phase);
        Mix((byte)reason);
        Mix((byte)degradeCause);
        // Doubles are mixed by bit pattern, so the -1 and 0 sentinels hash differently and
        // deterministically.
        Mix(BitConverter.DoubleToInt64Bits(startingSince));
        Mix(BitConverter.DoubleToInt64Bits(activeSince));
        Mix(BitConverter.DoubleToInt64Bits(cooldownUntil));
        Mix(BitConverter.DoubleToInt64Bits(returnDeadline));
        Mix(degradeStreak);
        Mix(criticalStreak);
        Mix(releaseCount);
        Mix(releaseWrite);
        Mix(evaluations);
        Mix(releasesTotal);
        Mix(activations);
        Mix(ringBeforeReturn);
        for (int i = 0; i < releases.Length; i++) Mix(BitConverter.DoubleToInt64Bits(releases[i]));
        return hash;
    }

    private static bool ValidTime(double now) => !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>One bounded decision pass. Deterministic for the same inputs. Never throws.</summary>
    public ActiveWorldDecision Evaluate(in ActiveWorldFacts f, ActiveWorldSettings settings)
    {
        evaluations++;
        // Null settings or an invalid time latch Faulted. The latch clears on the first later pass
        // whose facts no longer report a fault.
        if (settings is null) { Latch(ActiveWorldReason.Faulted); return ActiveWorldDecision.Denied(phase, reason); }
        if (!ValidTime(f.Now)) { Latch(ActiveWorldReason.Faulted); return ActiveWorldDecision.Denied(phase, reason); }
        double now = f.Now;
        // A clock rewind invalidates every timer; this is the explicit Clock adaptation path.
        if (!double.IsNaN(lastNow) && now < lastNow)
        {
            // Read before ClearTimers. A rewind while owning drops to Idle without ReleaseNow, so
            // there is no cooldown, no backoff entry and no release count.
            bool releaseIt = KeepLoaded;
            ClearTimers();
            if (releaseIt) { phase = ActiveWorldPhase.Idle; reason = ActiveWorldReason.NpcOrphaned; }
        }
        lastNow = now;

        if (phase == ActiveWorldPhase.Faulted)
        {
            if (f.Faulted) return ActiveWorldDecision.Denied(ActiveWorldPhase.Faulted, ActiveWorldReason.Faulted);
            ClearTimers();
            phase = ActiveWorldPhase.Off;
            reason = ActiveWorldReason.None;
        }

        ActiveWorldReason admit = ActiveWorldAdmission.Check(f, settings);
        // Owning phases (Active, Degraded, Returning) are run; every other phase tries to enter.
        return KeepLoaded ? Running(f, settings, admit, now) : Entering(f, settings, admit, now);
    }

    private void ClearTimers()
    {
        startingSince = -1;
        overloadSince = recoverSince = heartbeatLostSince = notExecutorSince = -1;
        degradeStreak = criticalStreak = 0;
        lastCounted = double.NaN;
        degradeCause = ActiveWorldReason.None;
    }

    private void Latch(ActiveWorldReason why)
    {
        phase = ActiveWorldPhase.Faulted;
        reason = why;
        startingSince = -1;
    }

    private ActiveWorldDecision Entering(in ActiveWorldFacts f, ActiveWorldSettings s, ActiveWorldReason admit, double now)
    {
        if (ActiveWorldAdmission.IsHard(admit))
        {
            startingSince = -1;
            if (admit == ActiveWorldReason.Faulted) { phase = ActiveWorldPhase.Faulted; reason = admit; return ActiveWorldDecision.Denied(phase, reason); }
            // While a cooldown is unexpired, a non-feature hard gate keeps the Cooldown timer and
            // changes only the reason. A feature-level gate goes Off and drops the cooldown.
            if (phase == ActiveWorldPhase.Cooldown && now < cooldownUntil && !ActiveWorldAdmission.IsFeatureLevel(admit))
            {
                reason = admit; // keep exact HUD/contract reason while ownership stays released
                return Cooling(now);
            }
            phase = ActiveWorldAdmission.IsFeatureLevel(admit) ? ActiveWorldPhase.Off : ActiveWorldPhase.Idle;
            reason = admit;
            return ActiveWorldDecision.Denied(phase, reason);
        }
        if (phase == ActiveWorldPhase.Cooldown)
        {
            if (now < cooldownUntil) return Cooling(now);
            phase = ActiveWorldPhase.Idle;
        }
        if (phase == ActiveWorldPhase.Off) phase = ActiveWorldPhase.Idle;
        // Soft denials such as NoPermission or TaskNotOwned park in Idle, and the settle restarts
        // from zero.
        if (admit != ActiveWorldReason.None) { startingSince = -1; phase = ActiveWorldPhase.Idle; reason = admit; return ActiveWorldDecision.Denied(phase, reason); }
        if (!f.TaskNeedsFar) { startingSince = -1; phase = ActiveWorldPhase.Idle; reason = ActiveWorldReason.TaskNotFar; return ActiveWorldDecision.Denied(phase, reason); }
        // A NaN or infinite frame time does not block entry; only PerfLevel can deny then.
        if ((Finite(f.SmoothedFrameMs) && f.SmoothedFrameMs >= s.LowFrameMs) || f.PerfLevel >= 2)
        { startingSince = -1; phase = ActiveWorldPhase.Idle; reason = f.PerfLevel >= 2 ? ActiveWorldReason.PerfLevel : ActiveWorldReason.LowFps; return ActiveWorldDecision.Denied(phase, reason); }

        // startingSince survives across passes, and every deny resets it. Example: first pass at
        // 10.0, a pass at 11.0 reports 0.5 s left, the pass at 11.5 activates.
        if (startingSince < 0) startingSince = now;
        if (now - startingSince < 1.5) // settle: stale pressure freshes and an instant abort is avoided
        {
            phase = ActiveWorldPhase.Starting;
            reason = ActiveWorldReason.Starting;
            return new ActiveWorldDecision(phase, reason, 0, false, false, false, 70f, 1.5 - (now - startingSince));
        }
        startingSince = -1;
        phase = ActiveWorldPhase.Active;
        reason = ActiveWorldReason.Ok;
        activeSince = now;
        activations++;
        degradeStreak = criticalStreak = 0;
        overloadSince = recoverSince = heartbeatLostSince = notExecutorSince = -1;
        lastCounted = double.NaN;
        degradeCause = ActiveWorldReason.None;
        // Activation runs the first Running pass at once, so the returned decision already carries
        // the Active ring.
        return Running(f, s, admit, now);
    }

    private ActiveWorldDecision Cooling(double now)
    {
        return new ActiveWorldDecision(ActiveWorldPhase.Cooldown, reason, 0, false, false, false, 70f, cooldownUntil - now);
    }

    private ActiveWorldDecision Running(in ActiveWorldFacts f, ActiveWorldSettings s, ActiveWorldReason admit, double now)
    {
        // Hard gates release at once, even mid-return. Feature-level ones go Off instead of
        // Cooldown.
        if (ActiveWorldAdmission.IsHard(admit)) return ReleaseNow(admit, s, now, ActiveWorldAdmission.IsFeatureLevel(admit));

        // NPC identity and execution must be legible; bounded so a single stale sample cannot release it.
        if (!f.HeartbeatFresh)
        {
            // A stale heartbeat is tolerated for under 6 s from its first stale sample. One fresh
            // sample restarts the count.
            if (heartbeatLostSince < 0) heartbeatLostSince = now;
            else if (now - heartbeatLostSince >= 6) return ReleaseNow(ActiveWorldReason.NpcOrphaned, s, now, false);
        }
        else heartbeatLostSince = -1;
        // NpcNotExecutor is a snapshot over heartbeat-authenticated identity: it must satisfy the
        // same freshness contract. A missing heartbeat is NpcOrphaned (above), never NpcNotExecutor.
        if (!f.NpcExecutor)
        {
            if (notExecutorSince < 0) notExecutorSince = now;
            else if (now - notExecutorSince >= 6) return ReleaseNow(ActiveWorldReason.NpcNotExecutor, s, now, false);
        }
        else notExecutorSince = -1;

        // Beyond 125% of the limit the machine releases at once. Between 100% and 125% it starts a
        // return. Example: limit 200 m, return past 200, release past 250.
        if (Finite(f.DistanceToPlayer) && f.DistanceToPlayer > s.MaxDistanceMeters * 1.25f) return ReleaseNow(ActiveWorldReason.TooFar, s, now, false);

        // Pressure streaks count at MinCountedInterval, not per frame, so one bad second at high
        // fps cannot drop quality; they reset only after sustained clean samples.
        bool counted = double.IsNaN(lastCounted) || now - lastCounted >= MinCountedInterval;
        if (counted) lastCounted = now;
        double budget = now - activeSince;
        // Critical pressure releases after three counted samples. The reason priority is
        // PerfLevel, then PatchTooSlow, then CriticalFps. This also applies while returning.
        if ((Finite(f.SmoothedFrameMs) && f.SmoothedFrameMs >= s.CriticalFrameMs) || f.PerfLevel >= 3 || f.PatchAverageMs >= s.PatchBudgetMs * 4)
        {
            if (counted && ++criticalStreak >= 3) return ReleaseNow(f.PerfLevel >= 3 ? ActiveWorldReason.PerfLevel : f.PatchAverageMs >= s.PatchBudgetMs * 4 ? ActiveWorldReason.PatchTooSlow : ActiveWorldReason.CriticalFps, s, now, false);
        }
        else if (counted) criticalStreak = 0;

        if (phase == ActiveWorldPhase.Returning)
        {
            // The narrowed return never grows on its own; it releases on arrival, budget, or a hard gate.
            if (Finite(f.DistanceToPlayer) && f.DistanceToPlayer <= 30) return ReleaseNow(ActiveWorldReason.ReturnArrived, s, now, false);
            // The deadline is fixed at return start from the distance then, and is not extended.
            if (now >= returnDeadline) return ReleaseNow(ActiveWorldReason.ReturnTimeout, s, now, false);
            // Crowd calm is a return-phase responsibility: without it a far NPC parked at the arrival
            // end kept ringBeforeReturn=0 forever.
            if (ActiveWorldBudget.Pressure(in f, s) != ActiveWorldReason.None) ringBeforeReturn = 0;
            else if (ActiveWorldBudget.Calm(in f, s)) ringBeforeReturn = s.RingZones;
            return Decide(s, now);
        }

        // Narrow conditions take precedence over recall/limit reasons so expected behavior is legible.
        if (admit != ActiveWorldReason.None) return StartReturn(admit == ActiveWorldReason.TaskEnded || admit == ActiveWorldReason.NoTask ? ActiveWorldReason.TaskEnded : admit, s, now, f);
        // The budget runs from activation, and degrading or recovering does not reset it.
        if (budget >= s.MaxContinuousSeconds) return StartReturn(ActiveWorldReason.TaskTimeLimit, s, now, f);
        if (Finite(f.DistanceToPlayer) && f.DistanceToPlayer > s.MaxDistanceMeters) return StartReturn(ActiveWorldReason.TooFar, s, now, f);
        // Within 55 m a task that no longer needs far work releases directly. Farther out it keeps
        // running until another rule ends it.
        if (!f.TaskNeedsFar && Finite(f.DistanceToPlayer) && f.DistanceToPlayer <= 55) return ReleaseNow(ActiveWorldReason.TaskEnded, s, now, false);

        // Four or more enemies, or any enemy while health is under 30%. It must last 3 s to start
        // a return.
        bool combatLoaded = f.ObservedEnemies >= 4 || (f.ObservedEnemies > 0 && Finite(f.HealthFraction) && f.HealthFraction < 0.3f);
        if (combatLoaded) { if (overloadSince < 0) overloadSince = now; else if (now - overloadSince >= 3) return StartReturn(ActiveWorldReason.CombatOverload, s, now, f); }
        else overloadSince = -1;

        ActiveWorldReason pressure = ActiveWorldBudget.Pressure(f, s);
        if (pressure != ActiveWorldReason.None)
        {
            recoverSince = -1;
            if (counted) degradeStreak++;
            // Active degrades after three counted pressure samples. Degraded has no further step
            // here.
            if (phase == ActiveWorldPhase.Active && degradeStreak >= 3) { phase = ActiveWorldPhase.Degraded; degradeCause = pressure; reason = pressure; }
        }
        else
        {
            if (counted) degradeStreak = 0;
            // Recovery needs Calm, not just the absence of pressure, held for 10 s in a row. A
            // sample that is pressure-free but not calm restarts it.
            if (phase == ActiveWorldPhase.Degraded && ActiveWorldBudget.Calm(f, s))
            {
                if (recoverSince < 0) recoverSince = now;
                else if (now - recoverSince >= NormalCooldownSeconds) { phase = ActiveWorldPhase.Active; reason = ActiveWorldReason.Ok; degradeCause = ActiveWorldReason.None; recoverSince = -1; degradeStreak = 0; }
            }
            else if (phase == ActiveWorldPhase.Degraded) recoverSince = -1;
        }
        return Decide(s, now);
    }

    private ActiveWorldDecision StartReturn(ActiveWorldReason why, ActiveWorldSettings s, double now, in ActiveWorldFacts f)
    {
        // Already within 30 m: release with the return's reason instead of starting a return.
        if (Finite(f.DistanceToPlayer) && f.DistanceToPlayer <= 30) return ReleaseNow(why, s, now, false);
        // A return from Degraded starts with no ring; a return from Active keeps the full ring.
        ringBeforeReturn = phase == ActiveWorldPhase.Degraded ? 0 : s.RingZones;
        phase = ActiveWorldPhase.Returning;
        reason = why;
        returnDeadline = now + ActiveWorldSettings.ReturnBudgetSeconds(f.DistanceToPlayer);
        overloadSince = recoverSince = -1;
        return Decide(s, now);
    }

    private ActiveWorldDecision Decide(ActiveWorldSettings s, double now)
    {
        // Far-zone addressing must reach the companion while it is deliberately away: the trip
        // distance limit plus a quarter and a small margin.
        float far = s.MaxDistanceMeters * 1.25f + 5;
        // Any phase but Active or Degraded is reported as Returning. Example: limit 200 m gives
        // far = 255.
        return phase switch
        {
            ActiveWorldPhase.Active => new ActiveWorldDecision(phase, reason, s.RingZones, true, true, false, far, s.MaxContinuousSeconds - (now - activeSince)),
            ActiveWorldPhase.Degraded => new ActiveWorldDecision(phase, reason, 0, true, false, false, far, s.MaxContinuousSeconds - (now - activeSince)),
            _ => new ActiveWorldDecision(ActiveWorldPhase.Returning, reason, ringBeforeReturn, true, false, true, far, returnDeadline - now),
        };
    }

    /// <summary>
    /// Release everything owned right now, with the abnormal-release cooldown/backoff bookkeeping.
    /// Feature-level reasons go Off (the operator must re-enable); a Faulted reason latches
    /// Faulted; every other closure lands in Cooldown.
    /// </summary>
    private ActiveWorldDecision ReleaseNow(ActiveWorldReason why, ActiveWorldSettings s, double now, bool featureLevel)
    {
        releasesTotal++;
        ClearTimers();
        if (why == ActiveWorldReason.Faulted)
        {
            phase = ActiveWorldPhase.Faulted;
            reason = why;
            return ActiveWorldDecision.Denied(phase, reason);
        }
        if (featureLevel)
        {
            phase = ActiveWorldPhase.Off;
            reason = why;
            return ActiveWorldDecision.Denied(phase, reason);
        }
        // Normal releases get a flat 10 s and never enter the backoff ring.
        double wanted = NormalCooldownSeconds;
        if (ActiveWorldAdmission.IsAbnormalRelease(why))
        {
            releases[releaseWrite] = now;
            releaseWrite = (releaseWrite + 1) % ReleaseRing;
            if (releaseCount < ReleaseRing) releaseCount++;
            int recent = 0;
            // Entries dated after now, left over from a rewind, are not counted.
            for (int i = 0; i < releaseCount; i++) if (now - releases[i] < 3600 && now >= releases[i]) recent++;
            // Example with CooldownSeconds 30: one recent release gives 30 s, two give 60, three
            // give 120, and four switch to ReleaseLoop.
            wanted = s.CooldownSeconds * Math.Pow(2, Math.Min(Math.Max(recent - 1, 0), 4));
            // Four abnormal releases inside an hour records "release loop" while still backing
            // off: repeated bad outcomes self-warn once instead of retrying in silence.
            if (recent >= 4) { wanted = 1800; why = ActiveWorldReason.ReleaseLoop; }
            // This also caps large base cooldowns. Example: 600 s × 4 = 2400 becomes 1800.
            wanted = Math.Min(wanted, 1800); // capped at half an hour
        }
        phase = ActiveWorldPhase.Cooldown;
        reason = why;
        cooldownUntil = now + wanted;
        return Cooling(now);
    }

    /// <summary>Player button: bounded recall through the same return path (pure; no execution side effect here).</summary>
    public ActiveWorldDecision Recall(in ActiveWorldFacts f, ActiveWorldSettings settings)
    {
        // Recall works only from Active or Degraded, and otherwise returns the current state
        // unchanged. It does not advance evaluations or the rewind clock.
        if (settings is null || (phase != ActiveWorldPhase.Active && phase != ActiveWorldPhase.Degraded) || !ValidTime(f.Now)) return ActiveWorldDecision.Denied(phase, reason);
        return StartReturn(ActiveWorldReason.Recalled, settings, f.Now, f);
    }
}
