/*
 * Runs one recovery episode as a state machine. Begin sets the floor and starts in Resting or
 * Seeking. The caller then passes a RecoveryFireInput to Update on every tick and acts on the
 * RecoveryFireDecision it gets back: ask for a fire, plan or drive a build, drive provisioning,
 * rest, stand, finish or fail. Update checks the shared exits first (floor reached, threat,
 * hazard, total time minus provisioning, and a stall in gains) and only then branches on the
 * stage. RecoveryFireRules supplies the limits and maps build verdicts to reasons, and
 * RecoveryTimeRules decides when natural recovery beats the fire plan, with a dwell time that
 * stops quick flips.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Limits for a recovery episode, in seconds unless they are counts or the gain ratio, plus
    /// small helpers the session and its callers share.
    /// </summary>
    public static class RecoveryFireRules
    {
        /// <summary>
        /// SeekSeconds is the seek window before a build is planned, and AskIntervalSeconds is the
        /// gap between fire asks while seeking.
        /// </summary>
        public const double SeekSeconds = 6.0;
        public const double AskIntervalSeconds = 2.0;
        /// <summary>
        /// A build still running after this long ends in Waiting with BuildFailed; after a build,
        /// the seek window becomes AfterBuildSeekSeconds.
        /// </summary>
        public const double BuildSeconds = 240.0;
        public const double AfterBuildSeekSeconds = 15.0;
        /// <summary>
        /// The episode cap, not counting provisioning time; StallSeconds is the longest stretch
        /// allowed without a gain of MinimumGain outside Building and Provisioning.
        /// </summary>
        public const double TotalSeconds = 900.0;
        public const double StallSeconds = 90.0;
        /// <summary>
        /// While Waiting, a fire is asked for again this often. ReleaseGraceSeconds is how long she
        /// must have rested before a release counts.
        /// </summary>
        public const double WaitReaskSeconds = 15.0;
        public const double ReleaseGraceSeconds = 1.5;
        /// <summary>
        /// One provisioning run may last this long; at most MaximumProvisionRounds runs start per
        /// episode, and at most MaximumRestarts releases from a fire send her back to seeking.
        /// </summary>
        public const double ProvisionSeconds = 420.0;
        public const int MaximumProvisionRounds = 2;
        public const float MinimumGain = 0.005f;
        public const int MaximumRestarts = 3;

        /// <summary>
        /// Turns a refused build's verdict into the reason stored on the session; a verdict not
        /// listed here, None included, becomes Unsupported.
        /// </summary>
        public static RecoveryFireWhy WhyOf(RecoveryBuildVerdict verdict)
        {
            switch (verdict)
            {
                case RecoveryBuildVerdict.NoRight: return RecoveryFireWhy.NoRight;
                case RecoveryBuildVerdict.NoHammer: return RecoveryFireWhy.NoHammer;
                case RecoveryBuildVerdict.NoMaterials: return RecoveryFireWhy.NoMaterials;
                case RecoveryBuildVerdict.NoSite: return RecoveryFireWhy.NoSite;
                case RecoveryBuildVerdict.NoPieces: return RecoveryFireWhy.NoPieces;
                case RecoveryBuildVerdict.Dangerous: return RecoveryFireWhy.Dangerous;
                case RecoveryBuildVerdict.Weather: return RecoveryFireWhy.Weather;
                default: return RecoveryFireWhy.Unsupported;
            }
        }

        /// <summary>
        /// An unset floor, zero for both health and stamina, always qualifies; otherwise both
        /// ratios must reach it.
        /// </summary>
        public static bool QualifiesFloor(in RecoveryFloor floor, float healthRatio, float staminaRatio)
            => !floor.IsSet || floor.Reached(healthRatio, staminaRatio);

        /// <summary>
        /// An explicit floor lifts the cap to at least TotalSeconds, so an elective cap of 300
        /// becomes 900 while 1200 stays 1200; without one, the elective cap is returned as given.
        /// </summary>
        public static double EpisodeCap(bool explicitFloor, double electiveCap)
            => explicitFloor ? Math.Max(electiveCap, RecoveryFireRules.TotalSeconds) : electiveCap;
    }

    // One recovery episode: seek a fire, build or provision one if none is found, rest
    // by it, or wait.  Whether natural recovery is faster is checked on every update.
    public sealed class RecoveryFireSession
    {
        private RecoveryFloor floor;
        /// <summary>
        /// Times on the caller's clock: startedAt anchors the total-time check, seekSince the seek
        /// window, lastGain the stall check, buildStartedAt the build limit and restingSince the
        /// release grace.
        /// </summary>
        private double startedAt, seekSince, lastGain, buildStartedAt, restingSince;
        /// <summary>
        /// provisionSpent adds up finished provisioning runs so that ProvisionElapsed can take them
        /// off the episode time.
        /// </summary>
        private double provisionStartedAt, provisionSpent;
        /// <summary>
        /// planRequested records that PlanBuild was sent this episode; afterBuild records that the
        /// current seek follows a finished build and uses the longer window.
        /// </summary>
        private bool planRequested;
        private bool afterBuild;
        /// <summary>
        /// Negative infinity lets the first ask, and the first switch to natural recovery, happen
        /// at once.
        /// </summary>
        private double lastAsk = double.NegativeInfinity;
        private double lastSwitch = double.NegativeInfinity;
        /// <summary>
        /// The baseline ratios for gain detection; they stay NaN until the first valid Update sets
        /// them.
        /// </summary>
        private float gainHealth = float.NaN;
        private float gainStamina = float.NaN;

        public RecoveryFireStage Stage { get; private set; }
        public RecoveryFireWhy Why { get; private set; }
        public int Restarts { get; private set; }
        public int ProvisionRounds { get; private set; }
        public RecoveryFloor Floor => floor;
        /// <summary>
        /// Idle, Done and Failed are not active; for those, Update returns None and Cancel does
        /// nothing.
        /// </summary>
        public bool Active => Stage == RecoveryFireStage.Seeking
            || Stage == RecoveryFireStage.Resting || Stage == RecoveryFireStage.Building
            || Stage == RecoveryFireStage.Waiting || Stage == RecoveryFireStage.Provisioning;
        // She stays where she is: building, waiting or provisioning.
        public bool Holds => Stage == RecoveryFireStage.Building
            || Stage == RecoveryFireStage.Waiting
            || Stage == RecoveryFireStage.Provisioning;
        /// <summary>
        /// True only while she waits because natural recovery was judged faster, not because no
        /// fire could be had.
        /// </summary>
        public bool ByChoice => Stage == RecoveryFireStage.Waiting
            && Why == RecoveryFireWhy.NaturalFaster;

        /// <summary>
        /// Clears the stage, reasons and counters but not the floor or the start times; Begin sets
        /// those right after, and an Idle session ignores Update.
        /// </summary>
        public void Reset()
        {
            Stage = RecoveryFireStage.Idle;
            Why = RecoveryFireWhy.None;
            Restarts = 0;
            planRequested = afterBuild = false;
            ProvisionRounds = 0;
            provisionSpent = 0.0;
            lastAsk = double.NegativeInfinity;
            gainHealth = gainStamina = float.NaN;
            lastSwitch = double.NegativeInfinity;
        }

        // Time spent provisioning does not count against the episode's total time.
        private double ProvisionElapsed(double now)
        {
            double elapsed = provisionSpent;
            // A run still in progress counts up to now, clamped so that a clock earlier than the
            // run's start adds nothing.
            if (Stage == RecoveryFireStage.Provisioning) elapsed += Math.Max(0.0, now - provisionStartedAt);
            return elapsed;
        }

        /// <summary>
        /// Adds the current run to provisionSpent and restarts its clock at now, so
        /// ProvisionElapsed cannot count it twice; every exit from Provisioning calls this before
        /// the stage changes.
        /// </summary>
        private void EndProvision(double now)
        {
            provisionSpent += Math.Max(0.0, now - provisionStartedAt);
            provisionStartedAt = now;
        }

        /// <summary>
        /// All clocks start at now, and a fire already at hand skips seeking and goes straight to
        /// Resting.
        /// </summary>
        public void Begin(RecoveryFloor wanted, double now, bool fireFound)
        {
            Reset();
            floor = wanted;
            startedAt = seekSince = lastGain = restingSince = now;
            Stage = fireFound ? RecoveryFireStage.Resting : RecoveryFireStage.Seeking;
        }

        /// <summary>
        /// Only an active episode can be cancelled; a Done or Failed outcome stays as it is.
        /// </summary>
        public void Cancel()
        {
            if (!Active) return;
            Stage = RecoveryFireStage.Failed;
            Why = RecoveryFireWhy.Cancelled;
        }

        /// <summary>
        /// Each decision carries the stage and reason as they stand after the transition.
        /// </summary>
        private RecoveryFireDecision Make(RecoveryFireAction action)
            => new RecoveryFireDecision { Action = action, Stage = Stage, Why = Why };

        private RecoveryFireDecision End(RecoveryFireStage stage, RecoveryFireWhy why,
            RecoveryFireAction action)
        {
            Stage = stage; Why = why;
            return Make(action);
        }

        /// <summary>
        /// Setting lastAsk here makes the Waiting branch wait a full WaitReaskSeconds before it
        /// asks for a fire again.
        /// </summary>
        private RecoveryFireDecision ToWaiting(RecoveryFireWhy why, double now)
        {
            Stage = RecoveryFireStage.Waiting;
            Why = why;
            lastAsk = now;
            return Make(RecoveryFireAction.Stand);
        }

        /// <summary>
        /// Leaving a NaturalFaster wait counts as a switch, so natural recovery cannot win again
        /// for DwellSeconds; restingSince restarts the release grace.
        /// </summary>
        private RecoveryFireDecision ToResting(double now)
        {
            if (Stage == RecoveryFireStage.Waiting && Why == RecoveryFireWhy.NaturalFaster)
                lastSwitch = now;
            Stage = RecoveryFireStage.Resting;
            Why = RecoveryFireWhy.None;
            restingSince = now;
            return Make(RecoveryFireAction.Rest);
        }

        // Natural recovery is enough when it is estimated and beats the plan.
        private static bool NaturalIsEnough(in RecoveryFireInput i)
            => i.Estimated && RecoveryTimeRules.NaturalWins(i.NaturalSeconds, i.PlanSeconds);

        // Natural recovery may only win once the dwell time since the last switch is over.
        private bool NaturalWins(in RecoveryFireInput i, double now)
            => now - lastSwitch >= RecoveryTimeRules.DwellSeconds && NaturalIsEnough(i);

        /// <summary>
        /// Recording the switch time stops NaturalWins from allowing another switch until the dwell
        /// has passed.
        /// </summary>
        private RecoveryFireDecision ToNatural(double now)
        {
            lastSwitch = now;
            return ToWaiting(RecoveryFireWhy.NaturalFaster, now);
        }

        /// <summary>
        /// Returns None without touching state when the session is inactive, the time or vitals are
        /// not finite, or the time is earlier than the episode start. The shared exits run in a
        /// fixed order, so reaching the floor beats a threat reported in the same update.
        /// </summary>
        public RecoveryFireDecision Update(in RecoveryFireInput i)
        {
            if (!Active) return Make(RecoveryFireAction.None);
            double now = i.Now;
            if (double.IsNaN(now) || double.IsInfinity(now) || now < startedAt
                || float.IsNaN(i.Health) || float.IsInfinity(i.Health)
                || float.IsNaN(i.Stamina) || float.IsInfinity(i.Stamina)) return Make(RecoveryFireAction.None);
            // A rise of MinimumGain in either ratio counts as a gain and moves the baseline up;
            // otherwise the baseline follows drops. With a baseline of 0.40, a dip to 0.38 resets
            // it, and a later 0.386 then counts as a gain.
            if (float.IsNaN(gainHealth)) { gainHealth = i.Health; gainStamina = i.Stamina; }
            if (i.Health >= gainHealth + RecoveryFireRules.MinimumGain
                || i.Stamina >= gainStamina + RecoveryFireRules.MinimumGain)
            { lastGain = now; gainHealth = i.Health; gainStamina = i.Stamina; }
            else { gainHealth = Math.Min(gainHealth, i.Health); gainStamina = Math.Min(gainStamina, i.Stamina); }

            // A zero floor is reached by any finite non-negative ratios, so such an episode
            // finishes on its first valid update.
            if (floor.Reached(i.Health, i.Stamina))
                return End(RecoveryFireStage.Done, RecoveryFireWhy.FloorReached, RecoveryFireAction.Finish);
            if (i.Threat) return End(RecoveryFireStage.Failed, RecoveryFireWhy.ThreatNear, RecoveryFireAction.Fail);
            if (i.Hazard) return End(RecoveryFireStage.Failed, RecoveryFireWhy.Hazard, RecoveryFireAction.Fail);
            // Provisioning time is taken off: 1000 s since Begin with 200 s spent provisioning
            // counts as 800 s against the 900 s cap.
            if (now - startedAt - ProvisionElapsed(now) > RecoveryFireRules.TotalSeconds)
                return End(RecoveryFireStage.Failed, RecoveryFireWhy.Timeout, RecoveryFireAction.Fail);
            // Building and Provisioning hold the stall clock at now; every other stage, Waiting
            // included, fails after StallSeconds without a gain.
            if (Stage == RecoveryFireStage.Building || Stage == RecoveryFireStage.Provisioning)
                lastGain = now;
            else if (now - lastGain > RecoveryFireRules.StallSeconds)
                return End(RecoveryFireStage.Failed, RecoveryFireWhy.Stalled, RecoveryFireAction.Fail);

            switch (Stage)
            {
                case RecoveryFireStage.Seeking:
                {
                    // A fire counts only when the input both asked and found one; she rests there
                    // unless natural recovery wins after the dwell.
                    if (i.FireAsked && i.FireFound)
                    {
                        if (!NaturalWins(i, now)) return ToResting(now);
                        return ToNatural(now);
                    }
                    // After PlanBuild, the caller's BuildState picks the next stage; any other
                    // state falls through to the seek window below.
                    if (planRequested && !afterBuild)
                    {
                        switch (i.BuildState)
                        {
                            case RecoveryBuildState.Running:
                                if (NaturalWins(i, now)) return ToNatural(now);
                                Stage = RecoveryFireStage.Building;
                                Why = RecoveryFireWhy.None;
                                buildStartedAt = now;
                                lastGain = now;
                                return Make(RecoveryFireAction.DriveBuild);
                            case RecoveryBuildState.Refused:
                                return ToWaiting(RecoveryFireRules.WhyOf(i.Verdict), now);
                            case RecoveryBuildState.Built:
                                // A build that finished while she was still seeking restarts the
                                // seek window with the after-build limit and asks for a fire at
                                // once.
                                seekSince = now;
                                lastAsk = double.NegativeInfinity;
                                afterBuild = true;
                                return Make(RecoveryFireAction.AskFire);
                            case RecoveryBuildState.Provisioning:
                                if (NaturalWins(i, now)) return ToNatural(now);
                                // Once MaximumProvisionRounds runs have started, a further
                                // provisioning request ends in Waiting, with the build verdict as
                                // the reason.
                                if (ProvisionRounds >= RecoveryFireRules.MaximumProvisionRounds)
                                    return ToWaiting(RecoveryFireRules.WhyOf(i.Verdict), now);
                                ProvisionRounds++;
                                Stage = RecoveryFireStage.Provisioning;
                                Why = RecoveryFireWhy.None;
                                provisionStartedAt = now;
                                lastGain = now;
                                return Make(RecoveryFireAction.DriveProvision);
                        }
                    }
                    // seekSince is not reset when PlanBuild is sent, so the next Seeking update
                    // without a handled BuildState ends in Waiting with Unsupported; after a
                    // build, running out of AfterBuildSeekSeconds gives NewFireUnusable.
                    double window = afterBuild
                        ? RecoveryFireRules.AfterBuildSeekSeconds
                        : RecoveryFireRules.SeekSeconds;
                    if (now - seekSince >= window)
                    {
                        if (afterBuild) return ToWaiting(RecoveryFireWhy.NewFireUnusable, now);
                        if (!planRequested)
                        {
                            if (NaturalWins(i, now)) return ToNatural(now);
                            planRequested = true;
                            return Make(RecoveryFireAction.PlanBuild);
                        }
                        return ToWaiting(RecoveryFireWhy.Unsupported, now);
                    }
                    // Fire asks repeat every AskIntervalSeconds; between asks the decision is
                    // None.
                    if (now - lastAsk >= RecoveryFireRules.AskIntervalSeconds)
                    {
                        lastAsk = now;
                        return Make(RecoveryFireAction.AskFire);
                    }
                    return Make(RecoveryFireAction.None);
                }
                case RecoveryFireStage.Building:
                    switch (i.BuildState)
                    {
                        case RecoveryBuildState.Running:
                            // The build time limit is checked before natural recovery, so a build
                            // that runs too long always ends as BuildFailed.
                            if (now - buildStartedAt > RecoveryFireRules.BuildSeconds)
                                return ToWaiting(RecoveryFireWhy.BuildFailed, now);
                            if (NaturalWins(i, now)) return ToNatural(now);
                            return Make(RecoveryFireAction.DriveBuild);
                        case RecoveryBuildState.Built:
                            Stage = RecoveryFireStage.Seeking;
                            Why = RecoveryFireWhy.None;
                            seekSince = now;
                            lastAsk = double.NegativeInfinity;
                            afterBuild = true;
                            return Make(RecoveryFireAction.AskFire);
                        // Any other build state, Refused included, ends in Waiting with
                        // BuildFailed.
                        default: return ToWaiting(RecoveryFireWhy.BuildFailed, now);
                    }
                case RecoveryFireStage.Provisioning:
                {
                    // The run limit is checked before natural recovery, so a run longer than
                    // ProvisionSeconds fails even when natural recovery would win.
                    if (now - provisionStartedAt > RecoveryFireRules.ProvisionSeconds)
                    { EndProvision(now); return ToWaiting(RecoveryFireWhy.ProvisionFailed, now); }
                    if (NaturalWins(i, now)) { EndProvision(now); return ToNatural(now); }
                    switch (i.ProvisionState)
                    {
                        case RecoveryProvisionState.Running:
                            return Make(RecoveryFireAction.DriveProvision);
                        // With provisioning done, she goes back to Seeking with planRequested set
                        // and a fresh short seek window, and PlanBuild asks the caller for the
                        // build again.
                        case RecoveryProvisionState.Done:
                            EndProvision(now);
                            Stage = RecoveryFireStage.Seeking;
                            Why = RecoveryFireWhy.None;
                            seekSince = now; lastAsk = now; planRequested = true; afterBuild = false;
                            return Make(RecoveryFireAction.PlanBuild);
                        // A refusal that carries a verdict keeps that verdict as the reason; any
                        // other outcome reports ProvisionFailed.
                        default:
                            EndProvision(now);
                            return ToWaiting(i.ProvisionState == RecoveryProvisionState.Refused
                                && i.Verdict != RecoveryBuildVerdict.None
                                    ? RecoveryFireRules.WhyOf(i.Verdict)
                                    : RecoveryFireWhy.ProvisionFailed, now);
                    }
                }
                case RecoveryFireStage.Resting:
                    if (NaturalWins(i, now))
                        return ToNatural(now);
                    // A release in the first ReleaseGraceSeconds of resting is ignored. Each
                    // counted release sends her back to seeking until the fourth one, which ends
                    // in Waiting with Released.
                    if (i.Released
                        && now - restingSince >= RecoveryFireRules.ReleaseGraceSeconds)
                    {
                        Restarts++;
                        if (Restarts > RecoveryFireRules.MaximumRestarts)
                            return ToWaiting(RecoveryFireWhy.Released, now);
                        Stage = RecoveryFireStage.Seeking;
                        Why = RecoveryFireWhy.None; seekSince = now; lastAsk = now;
                        return Make(RecoveryFireAction.AskFire);
                    }
                    return Make(RecoveryFireAction.Rest);
                // Waiting: a found fire is used unless natural recovery is enough. This check
                // skips the dwell, and staying here relabels the wait as NaturalFaster without
                // recording a switch.
                default:
                    if (i.FireAsked && i.FireFound)
                    {
                        if (NaturalIsEnough(i))
                        {
                            Why = RecoveryFireWhy.NaturalFaster;
                            lastAsk = now;
                            return Make(RecoveryFireAction.Stand);
                        }
                        return ToResting(now);
                    }
                    // With no fire found, she asks again every WaitReaskSeconds and stands in
                    // between.
                    if (now - lastAsk >= RecoveryFireRules.WaitReaskSeconds)
                    {
                        lastAsk = now;
                        return Make(RecoveryFireAction.AskFire);
                    }
                    return Make(RecoveryFireAction.Stand);
            }
        }
    }
}
