using System;

namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

/// <summary>
/// One tick's verdict: the action to carry out, the cause of any stand or give-up, and the phase.
/// Make reads the phase when it runs, so a transition made in the same tick is already shown.
/// </summary>
public struct BedSleepDecision
{
    public BedSleepAction Action;
    public BedStandReason Reason;
    public BedSleepPhase Phase;
    public override string ToString()
    { return Phase + "/" + Action + (Reason == BedStandReason.None ? "" : "(" + Reason + ")"); }
}

/// <summary>Pure policy constants.</summary>
public static class BedSleepRules
{
    /// <summary>
    /// A wanted trigger must hold without a break for this long before a walk starts, so a
    /// single-tick flicker of the inputs does not send the body off.
    /// </summary>
    public const float TriggerDebounceSeconds = 1.5f;
    /// <summary>
    /// Inside this distance arrival needs neither a clear reach nor a stop; see
    /// BedArrivalRules.Arrived.
    /// </summary>
    public const float ArriveMetres = 1.4f;
    public const float WalkTimeoutSeconds = 45f;
    public const float LieSettleSeconds = 1.2f;     // animation must remain lying
    public const float LieConfirmSeconds = 4f;
    public const float LeaveDebounceSeconds = 1.5f;
    public const float DayDebounceSeconds = 2f;
    public const float MaximumAsleepSeconds = 900f;
    public const float StandRetrySeconds = 1.5f;    // re-send while still lying
    public const float StandFaultSeconds = 10f;     // then flag, keep escalated
    public const float MaximumCommanderToBedMetres = 40f;
    public const float MaximumRoutineCommanderToBedMetres = 70f;
    public const float MaximumRoutineAsleepSeconds = 1500f;
    public const float LoopWindowSeconds = 120f;
    /// <summary>
    /// Three involuntary stands within LoopWindowSeconds raise the next cooldown to at least
    /// LongCooldownSeconds.
    /// </summary>
    public const int LoopStands = 3;
    public const float LongCooldownSeconds = 120f;
    /// <summary>A whole session is bounded so a missed transition frees the body.</summary>
    public const float MaximumSessionSeconds = 1564f;

    /// <summary>Whether a sleeping companion may advance night time.  Never.</summary>
    public const bool NpcBlocksNightSkip = false;
    /// <summary>Whether one companion may start a skip on its own.  Never.</summary>
    public const bool NpcTriggersNightSkip = false;

    /// <summary>Seconds before the same companion may ask again, by cause.
    /// A successful morning walk is the short clause; drive-offs are longer
    /// because being woken at night is the thing the feature must not do.</summary>
    public static float Cooldown(BedStandReason reason)
    {
        // Reasons not listed, including BedInvalid, Fault and NotAvailable, get the 60 s default.
        switch (reason)
        {
            case BedStandReason.None: return 0f;
            // A failed walk (reachability or time) is an honest failure the
            // planner reports; a retry storm helps nobody.
            case BedStandReason.Watchdog: return 60f;
            case BedStandReason.CommanderLeftBed:
            case BedStandReason.RoutineEnded:
                return 5f;
            case BedStandReason.DayCame: return 5f;
            case BedStandReason.Threat:
            case BedStandReason.Damage:
                return 15f;
            case BedStandReason.Command: return 5f;
            case BedStandReason.FarFromCommander: return 20f;
            default: return 60f;
        }
    }

    /// <summary>Drive-offs that count toward loop detection.</summary>
    public static bool Involuntary(BedStandReason reason)
    {
        // CommanderLeftBed, RoutineEnded, DayCame, Command and FarFromCommander never count toward
        // a loop.
        return reason == BedStandReason.Threat || reason == BedStandReason.Damage
            || reason == BedStandReason.Watchdog || reason == BedStandReason.BedInvalid
            || reason == BedStandReason.Fault || reason == BedStandReason.NotAvailable;
    }

    /// <summary>
    /// False for NaN and both infinities. Callers treat a non-finite distance as unknown, and an
    /// unknown distance never counts as arrival.
    /// </summary>
    public static bool Finite(float value)
    { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

/// <summary>
/// What a bed arrival means.  Arrival is "on or past the point": the body does
/// not need to reach the target exactly once it is close to, touching, or
/// standing still beside the bed.
/// </summary>
public static class BedArrivalRules
{
    public const float ReachMetres = 2.4f;          // any travelled body at rest inside this stands at the bed
    public const float MaximumFromPointMetres = 3.2f;
    public const float TouchMarginMetres = 0.25f;
    public const float EdgeReachMetres = 1f;
    public const float StoppedSeconds = 1f;
    public const float MaximumGapMetres = 1.2f;
    public const float NoProgressMetres = 0.5f;
    public const float NoProgressSeconds = 20f;

    /// <summary>
    /// Checked in order. Inside ArriveMetres the body has always arrived. Otherwise it needs a
    /// clear reach and at most 3.2 m. Touching the edge counts at once: radius 0.5 and an edge
    /// distance of 0.7 give 0.7 &lt;= 0.75. Failing that, it must have been still for 1 s and be
    /// within 2.4 m of the point or 1 m of the edge.
    /// </summary>
    public static bool Arrived(in BedSleepInput i, double stoppedSeconds)
    {
        if (!BedSleepRules.Finite(i.DistanceToBed)) return false;
        if (i.DistanceToBed <= BedSleepRules.ArriveMetres) return true;
        if (!i.ReachClear || i.DistanceToBed > MaximumFromPointMetres) return false;
        bool edgeKnown = BedSleepRules.Finite(i.DistanceToBedEdge);
        if (edgeKnown && BedSleepRules.Finite(i.BodyRadius) && i.BodyRadius > 0f
            && i.DistanceToBedEdge <= i.BodyRadius + TouchMarginMetres) return true;
        return stoppedSeconds >= StoppedSeconds
            && (i.DistanceToBed <= ReachMetres || (edgeKnown && i.DistanceToBedEdge <= EdgeReachMetres));
    }

    /// <summary>
    /// The marker is the best distance so far, and it moves only on a gain of more than 0.5 m,
    /// which also restarts the clock. Example: marker 10 m at t=0, then readings near 9.6 m; they
    /// never refresh it, so at t=20 this reports no progress. A NaN marker is seeded by the first
    /// finite reading.
    /// </summary>
    public static bool NoProgress(float distance, double now, ref float marker, ref double markedAt)
    {
        if (!BedSleepRules.Finite(distance)) return false;
        if (!BedSleepRules.Finite(marker) || distance < marker - NoProgressMetres)
        { marker = distance; markedAt = now; return false; }
        return now - markedAt >= NoProgressSeconds;
    }
}

/// <summary>
/// The evening clause as a deterministic state machine.  It is the sequencing
/// layer: the game-level walker still drives the walk, and this session arms it,
/// replaces its own arrival (which sets no sleep flag) with a verified sit, and
/// clears it on every exit so no path is left moving.  All times are session
/// seconds; no environment is read here.
/// </summary>
public sealed class BedSleepSession
{
    /// <summary>
    /// NaN marks a debounce or window that is not running, here and in the other Since fields.
    /// </summary>
    private double triggerSince = double.NaN;
    private BedSleepPhase phase;
    private double phaseSince;
    private double leftSince = double.NaN;
    private double dayGoneSince = double.NaN;
    private double cooldownUntil;
    private double lastStop = double.NegativeInfinity;
    private double stoppedSince = double.NaN;   // currently not moving, for the arrival window
    private float progressMarker = float.NaN;   // closest applicable distance seen
    private double progressAt;                  // when it was last improved
    private double asleepSince;
    /// <summary>
    /// Times of the latest involuntary stands, oldest at index 0. Only the first involuntaryCount
    /// entries are valid.
    /// </summary>
    private readonly double[] involuntary = new double[BedSleepRules.LoopStands];
    private double sessionStart;
    private BedStandReason pendingReason;
    private bool routineStart;
    private int involuntaryCount;

    public BedSleepPhase Phase { get { return phase; } }
    public BedStandReason LastStand { get; private set; }
    public int Sleeps { get; private set; }
    public int Stands { get; private set; }
    public int WalkAttempts { get; private set; }
    public int StopsSent { get; private set; }
    /// <summary>Stop orders keep being sent but the animation still reads lying.</summary>
    public bool StandFaulted { get; private set; }

    public double CooldownRemaining(double now) { return Math.Max(0d, cooldownUntil - now); }
    public double SessionSeconds(double now)
    { return phase == BedSleepPhase.Awake ? 0d : Math.Max(0d, now - sessionStart); }
    /// <summary>Values the orchestrator may use to keep the body from being handed away.</summary>
    public bool HoldsBody { get { return phase != BedSleepPhase.Awake; } }
    /// <summary>
    /// GettingUp counts as lying: the body stays down until FinishStand sees the animation off
    /// lying.
    /// </summary>
    public bool Lying { get { return phase == BedSleepPhase.LyingDown || phase == BedSleepPhase.Asleep || phase == BedSleepPhase.GettingUp; } }

    /// <summary>
    /// Clears the cooldown and loop history, so the next trigger waits only for the debounce.
    /// Sleeps, Stands, WalkAttempts and StopsSent are kept.
    /// </summary>
    public void Reset()
    {
        phase = BedSleepPhase.Awake;
        phaseSince = cooldownUntil = asleepSince = sessionStart = 0d;
        triggerSince = leftSince = dayGoneSince = stoppedSince = double.NaN;
        progressMarker = float.NaN; progressAt = 0d;
        lastStop = double.NegativeInfinity; pendingReason = BedStandReason.None;
        involuntaryCount = 0; StandFaulted = false;
        LastStand = BedStandReason.None; routineStart = false;
    }

    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

    private BedSleepDecision Make(BedSleepAction action, BedStandReason reason = BedStandReason.None)
    { return new BedSleepDecision { Action = action, Reason = reason, Phase = phase }; }

    /// <summary>
    /// Checks run in priority order, and the first one that fails names the reason. A non-finite
    /// CommanderToBed never counts as far.
    /// </summary>
    public static BedStandReason Blocker(in BedSleepInput i)
    {
        if (!i.Available) return BedStandReason.NotAvailable;
        if (i.Threat) return BedStandReason.Threat;
        if (i.RecentDamage) return BedStandReason.Damage;
        if (i.CommandChanged) return BedStandReason.Command;
        if (!i.BedValid) return BedStandReason.BedInvalid;
        if (i.InWater) return BedStandReason.Fault;
        // A routine sleep that is not following a sleeping commander is
        // allowed the wider reach; otherwise the 40m rule applies.
        float limit = i.RoutineSleep && (!i.CommanderInBed || !i.CanSleep)
            ? BedSleepRules.MaximumRoutineCommanderToBedMetres
            : BedSleepRules.MaximumCommanderToBedMetres;
        if (BedSleepRules.Finite(i.CommanderToBed) && i.CommanderToBed > limit)
            return BedStandReason.FarFromCommander;
        return BedStandReason.None;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: (commander in bed and sleep possible) or a routine sleep.
    /// Either way no blocker may be present.
    /// </summary>
    public static bool Want(in BedSleepInput i)
    { return (i.CommanderInBed && i.CanSleep || i.RoutineSleep) && Blocker(in i) == BedStandReason.None; }

    private BedStandReason GoneReason()
    { return routineStart ? BedStandReason.RoutineEnded : BedStandReason.CommanderLeftBed; }

    /// <summary>
    /// Unlike Want, this ignores CanSleep. Daylight is debounced on its own in the Walking and
    /// Asleep cases.
    /// </summary>
    private static bool Triggered(in BedSleepInput i) { return i.CommanderInBed || i.RoutineSleep; }

    /// <summary>
    /// True once the lost condition has held for the given seconds without a break. Any tick
    /// without it clears the start.
    /// </summary>
    private bool Debounce(bool lost, ref double since, double now, float seconds)
    {
        if (!lost) { since = double.NaN; return false; }
        if (double.IsNaN(since)) since = now;
        return now - since >= seconds;
    }

    /// <summary>
    /// Enters GettingUp and counts the first stop order. The cooldown, the Stands count and loop
    /// detection wait for FinishStand, once the body is up.
    /// </summary>
    private BedSleepDecision BeginStand(double now, BedStandReason reason)
    {
        pendingReason = reason;
        phase = BedSleepPhase.GettingUp; phaseSince = now;
        lastStop = now; StandFaulted = false; StopsSent++;
        return Make(BedSleepAction.StandUp, reason);
    }

    /// <summary>
    /// For a body that never lay down. It goes straight to Awake with the cooldown, and Stands is
    /// not counted.
    /// </summary>
    private BedSleepDecision GiveUp(double now, BedStandReason reason)
    {
        pendingReason = reason;
        FinishStand(now, false);
        return Make(BedSleepAction.None, reason);
    }

    /// <summary>
    /// When the ring is full, the oldest time is shifted out before the new one is added. Example:
    /// involuntary stands at 0, 50 and 110 s give 110 - 0 &lt;= 120, so the cooldown is at least
    /// 120 s.
    /// </summary>
    private void FinishStand(double now, bool countStand = true)
    {
        LastStand = pendingReason;
        if (countStand) Stands++;
        float cooldown = BedSleepRules.Cooldown(pendingReason);
        if (BedSleepRules.Involuntary(pendingReason))
        {
            if (involuntaryCount == involuntary.Length)
            {
                for (int i = 1; i < involuntary.Length; i++) involuntary[i - 1] = involuntary[i];
                involuntaryCount--;
            }
            involuntary[involuntaryCount++] = now;
            if (involuntaryCount == involuntary.Length && now - involuntary[0] <= BedSleepRules.LoopWindowSeconds)
                cooldown = Math.Max(cooldown, BedSleepRules.LongCooldownSeconds);
        }
        cooldownUntil = now + cooldown;
        phase = BedSleepPhase.Awake; phaseSince = now;
        triggerSince = leftSince = dayGoneSince = stoppedSince = double.NaN;
        progressMarker = float.NaN;
        StandFaulted = false;
    }

    /// <summary>
    /// Expects Now in session seconds, rising from call to call. A non-finite Now leaves all state
    /// untouched.
    /// </summary>
    public BedSleepDecision Update(in BedSleepInput i)
    {
        double now = i.Now;
        if (!Finite(now)) return Make(BedSleepAction.None);
        // A session that outlives its bound is ended: a lying body is stood
        // up, a walking one is released.
        if (phase != BedSleepPhase.Awake && phase != BedSleepPhase.GettingUp
            && now - sessionStart >= BedSleepRules.MaximumSessionSeconds)
            return Lying ? BeginStand(now, BedStandReason.Watchdog) : GiveUp(now, BedStandReason.Watchdog);
        switch (phase)
        {
            case BedSleepPhase.Awake:
                if (i.AnimLying)
                {
                    // Adopted while lying (e.g. a save loaded mid-sit).  That is
                    // an orchestration fault, not night begging: it decides when
                    // the next evening walk may start.
                    sessionStart = now;
                    return BeginStand(now, BedStandReason.Fault);
                }
                if (!Want(in i)) { triggerSince = double.NaN; return Make(BedSleepAction.None); }
                // The debounce cannot start during a cooldown, so a walk begins at least 1.5 s
                // after the cooldown ends.
                if (now < cooldownUntil) return Make(BedSleepAction.None);
                if (double.IsNaN(triggerSince)) triggerSince = now;
                if (now - triggerSince < BedSleepRules.TriggerDebounceSeconds) return Make(BedSleepAction.None);
                phase = BedSleepPhase.Walking; phaseSince = now; sessionStart = now; WalkAttempts++;
                leftSince = dayGoneSince = stoppedSince = double.NaN;
                progressMarker = float.NaN; progressAt = now;   // baseline is set on the first walking update
                // Fixed for the whole session. It picks RoutineEnded or CommanderLeftBed and the
                // asleep limit, even if the commander lies down later.
                routineStart = !i.CommanderInBed || !i.CanSleep;
                return Make(BedSleepAction.WalkToBed);

            case BedSleepPhase.Walking:
            {
                // Once lying, a lost trigger is handled in the LyingDown and
                // Asleep cases, which debounce it.  The lying cases own their exits.
                if (i.AnimLying) return BeginStand(now, BedStandReason.Fault);
                // A blocker while walking gives up rather than standing, because the body is not
                // lying.
                BedStandReason walking = Blocker(i);
                if (walking != BedStandReason.None) return GiveUp(now, walking);
                if (Debounce(!Triggered(i), ref leftSince, now, BedSleepRules.LeaveDebounceSeconds))
                    return GiveUp(now, GoneReason());
                if (Debounce(!i.CanSleep && !i.RoutineSleep, ref dayGoneSince, now,
                    BedSleepRules.DayDebounceSeconds))
                    return GiveUp(now, BedStandReason.DayCame);
                // Counted from the start of the walk, not from the last progress.
                if (now - phaseSince >= BedSleepRules.WalkTimeoutSeconds)
                    return GiveUp(now, BedStandReason.Watchdog);
                // The stop window runs only while the distance is known. Movement or an unknown
                // distance restarts it.
                if (!i.Moving && Finite(i.DistanceToBed))
                { if (double.IsNaN(stoppedSince)) stoppedSince = now; }
                else stoppedSince = double.NaN;
                if (BedArrivalRules.Arrived(i, double.IsNaN(stoppedSince) ? 0d : now - stoppedSince))
                { phase = BedSleepPhase.LyingDown; phaseSince = now; Sleeps++; return Make(BedSleepAction.LieDown); }
                // No reduction for a long time is a body that is trying and
                // failing, whatever its distance: stop walking, settle for now.
                if (BedArrivalRules.NoProgress(i.DistanceToBed, now, ref progressMarker, ref progressAt))
                    return GiveUp(now, BedStandReason.Watchdog);
                return Make(BedSleepAction.WalkToBed);
            }

            case BedSleepPhase.LyingDown:
            {
                BedStandReason lyingBlocker = Blocker(i);
                if (lyingBlocker != BedStandReason.None)
                    return BeginStand(now, lyingBlocker);
                if (Debounce(!Triggered(i), ref leftSince, now, BedSleepRules.LeaveDebounceSeconds))
                    return BeginStand(now, GoneReason());
                if (i.AnimLying)
                {
                    // The settle time is counted from entering LyingDown, not from when the
                    // animation first read lying.
                    if (now - phaseSince >= BedSleepRules.LieSettleSeconds)
                    { phase = BedSleepPhase.Asleep; phaseSince = now; asleepSince = now; }
                    return Make(BedSleepAction.None);
                }
                // The lie-down order is repeated every tick. If the animation still does not read
                // lying 4 s after entry, the session stands up as a Fault.
                if (now - phaseSince >= BedSleepRules.LieConfirmSeconds)
                    return BeginStand(now, BedStandReason.Fault);
                return Make(BedSleepAction.LieDown);
            }

            case BedSleepPhase.Asleep:
            {
                // Once asleep, leaving the lying animation is itself a fault. It is checked before
                // any blocker.
                if (!i.AnimLying) return BeginStand(now, BedStandReason.Fault);
                BedStandReason sleepBlocker = Blocker(i);
                if (sleepBlocker != BedStandReason.None)
                    return BeginStand(now, sleepBlocker);
                if (Debounce(!Triggered(i), ref leftSince, now,
                    BedSleepRules.LeaveDebounceSeconds))
                    return BeginStand(now, GoneReason());
                if (Debounce(!i.CanSleep && !i.RoutineSleep, ref dayGoneSince, now,
                    BedSleepRules.DayDebounceSeconds))
                    return BeginStand(now, BedStandReason.DayCame);
                // 1500 s for a routine start and 900 s otherwise, counted from entering Asleep.
                if (now - asleepSince >= (routineStart
                    ? BedSleepRules.MaximumRoutineAsleepSeconds : BedSleepRules.MaximumAsleepSeconds))
                    return BeginStand(now, BedStandReason.Watchdog);
                return Make(BedSleepAction.None);
            }

            default:  // GettingUp
                // The stand completes only after 0.2 s in this phase with the animation off lying.
                // Until then the stop order is re-sent every 1.5 s, or every 3 s after 10 s. The
                // session watchdog skips GettingUp, so nothing else ends this phase.
                if (!i.AnimLying && now - phaseSince >= 0.2d)
                    { FinishStand(now); return Make(BedSleepAction.None); }
                if (now - phaseSince >= BedSleepRules.StandFaultSeconds) StandFaulted = true;
                if (now - lastStop >= (StandFaulted ? BedSleepRules.StandRetrySeconds * 2f
                    : BedSleepRules.StandRetrySeconds))
                { lastStop = now; StopsSent++; return Make(BedSleepAction.StandUp, pendingReason); }
                return Make(BedSleepAction.None);
        }
    }
}
