/*
 * Pure rules for a camp-building job and the camp's upkeep, all static with no shared state, fed
 * by fact structs the caller fills each time. Judge turns a job's facts into continue, wait,
 * suspend or abandon, and Idle escalates an idle job from a spoken reminder to suspension.
 * MaintenanceDue decides when an idle companion near its own camp should assess it, and AfterLook
 * turns that assessment into the next step and the tick it falls due. Classify and
 * ClosesBlockedBatch sort and settle the blocks a job runs into.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Pause is set only for Wait and Suspend verdicts and Reason only for Abandon; the other fields
/// keep their defaults.
/// </summary>
public struct CampJudgement
{
    public CampVerdict Verdict;
    public CampPause Pause;
    public CampAbandonReason Reason;

    public static CampJudgement Go { get { return new CampJudgement { Verdict = CampVerdict.Continue }; } }
}

public static class CampKeeping
{
    /// <summary>
    /// Classify ranks these: a shortage gives Materials even when the site is also at fault, and
    /// Interrupted applies only when neither holds.
    /// </summary>
    public enum BlockKind : byte
    {
        Site,
        Materials,
        Other,
        Interrupted,
    }

    /// <summary>
    /// Untouched this long is stalled.
    /// </summary>
    public const double StallSeconds = 420;
    /// <summary>Away this long, the job is suspended.</summary>
    public const double AwayWaitSeconds = 600;
    /// <summary>
    /// A threat this long suspends.
    /// </summary>
    public const double ThreatWaitSeconds = 300;
    public const double SiteDangerSeconds = 120;
    public const double MaximumGatherSeconds = 1500;
    public const double WalkSeconds = 120;
    public const double SaveSeconds = 20;
    /// <summary>Re-entering the leash costs 20% of it.</summary>
    public const float AwayHysteresis = 0.8f;
    public const float SiteDangerRadius = 35f;
    public const float AvoidRadius = 12f;
    public const float ReuseArriveMetres = 8f;

    /// <summary>
    /// Radius within which maintenance looks at the camp.
    /// </summary>
    public const float MaintenanceRadius = 45f;
    /// <summary>
    /// Blocks abandon on reaching 3, but resites only past 2, so it is the third resite that ends
    /// the job.
    /// </summary>
    public const int MaximumBlocks = 3;
    public const int MaximumResites = 2;
    public const int MaximumRepairAttempts = 3;
    public const double MaintenanceIntervalSeconds = 900;
    public const double MaintenanceOkSeconds = 1800;
    public const double IdleTellSeconds = 30;
    public const double IdleRetellSeconds = 120;
    public const double IdleSuspendSeconds = 600;

    /// <summary>
    /// Abandonment checks come first and in a fixed order, so a stalled job is abandoned even while
    /// the commander is away. With a leash of 50 m, a present commander counts as away beyond 50 m;
    /// once WasAway is set, he must come back within 40 m before the job resumes.
    /// </summary>
    public static CampJudgement Judge(in CampJobFacts f)
    {
        if (f.Blocks >= MaximumBlocks) return Abandon(CampAbandonReason.Blocks);
        if (f.Resites > MaximumResites) return Abandon(CampAbandonReason.Resites);
        if (f.SiteDangerSeconds >= SiteDangerSeconds) return Abandon(CampAbandonReason.Danger);
        if (f.Stage == CampStage.Gathering && f.GatherSeconds >= CampKeeping.MaximumGatherSeconds)
        {
            return Abandon(CampAbandonReason.TimeBudget);
        }
        if (f.SecondsSinceProgress >= StallSeconds) return Abandon(CampAbandonReason.Stall);
        if (!f.CommanderPresent || f.CommanderDistance > f.Leash * (f.WasAway ? AwayHysteresis : 1f))
        {
            // A short absence only waits; the job is suspended once AwaySeconds reaches 600.
            return f.AwaySeconds >= AwayWaitSeconds ? Suspend(CampPause.CommanderAway) : new CampJudgement { Verdict = CampVerdict.Wait, Pause = CampPause.CommanderAway };
        }
        if (f.Threat)
        {
            return f.ThreatSeconds >= ThreatWaitSeconds ? Suspend(CampPause.Threat) : new CampJudgement { Verdict = CampVerdict.Wait, Pause = CampPause.Threat };
        }
        return CampJudgement.Go;
    }

    /// <summary>
    /// NaN idle time does nothing. At 45 s idle a reminder is told if none came within 120 s, or if
    /// secondsSinceTold is NaN, as when none was ever told; from 600 s the job suspends whenever
    /// the last reminder came.
    /// </summary>
    public static CampIdleAction Idle(double idleSeconds, double secondsSinceTold)
    {
        if (double.IsNaN(idleSeconds) || idleSeconds < CampKeeping.IdleTellSeconds) return CampIdleAction.None;
        if (idleSeconds >= CampKeeping.IdleSuspendSeconds) return CampIdleAction.Suspend;
        if (!double.IsNaN(secondsSinceTold) && secondsSinceTold < CampKeeping.IdleRetellSeconds) return CampIdleAction.None;
        return CampIdleAction.Tell;
    }

    static CampJudgement Abandon(CampAbandonReason reason)
    {
        return new CampJudgement { Verdict = CampVerdict.Abandon, Reason = reason };
    }

    static CampJudgement Suspend(CampPause pause)
    {
        return new CampJudgement { Verdict = CampVerdict.Suspend, Pause = pause };
    }

    /// <summary>
    /// Every disc reaches at least 35 m, so a disc of radius 10 whose centre lies 20 m away still
    /// counts as near.
    /// </summary>
    public static bool DangerNear(float x, float z, IEnumerable<CampDanger> dangers)
    {
        foreach (var disc in dangers)
        {
            var dx = disc.X - x;
            var dz = disc.Z - z;
            if (Math.Sqrt(dx * dx + dz * dz) < Math.Max(disc.Radius, SiteDangerRadius))
            {
                return true;
            }
        }
        return false;
    }

    public static CampKeepAction MaintenanceDue(in CampKeepFacts f)
    {
        if (!f.AutoRepair || !f.HaveCamp || f.Closed || f.Gone || f.JobActive
            || !f.Idle || f.Threat || !f.CommanderInLeash)
        {
            return CampKeepAction.None;
        }
        // An unknown (NaN) distance to the camp never triggers maintenance.
        if (float.IsNaN(f.DistanceToCamp) || f.DistanceToCamp > MaintenanceRadius) return CampKeepAction.None;
        // NextKeepTicks is the time AfterLook last scheduled.
        return f.NowTicks >= f.NextKeepTicks ? CampKeepAction.Assess : CampKeepAction.None;
    }

    /// <summary>Turns an assessment's outcome into the next maintenance step and its time.</summary>
    public static CampKeepNext AfterLook(CampOutcome outcome, int attempts, long nowTicks)
    {
        // 10,000,000 ticks is one second in .NET ticks, so 1800 s adds 18,000,000,000 ticks.
        const long TicksPerSecond = 10000000;
        switch (outcome)
        {
            case CampOutcome.Reuse:
            case CampOutcome.Complete:
                return new CampKeepNext { NextTicks = nowTicks + (long)(MaintenanceOkSeconds * TicksPerSecond), Attempts = 0 };
            case CampOutcome.Ready:
                // A repairable camp is repaired every 900 s with the count raised; once three
                // attempts are spent it gives up, says so and waits an hour without resetting the
                // count. Only Reuse and Complete reset it.
                if (attempts >= MaximumRepairAttempts)
                {
                    return new CampKeepNext { GiveUp = true, Say = true, NextTicks = nowTicks + (long)(3600.0 * TicksPerSecond), Attempts = attempts };
                }
                return new CampKeepNext { Repair = true, NextTicks = nowTicks + (long)(MaintenanceIntervalSeconds * TicksPerSecond), Attempts = attempts + 1 };
            case CampOutcome.NeedMaterials:
                return new CampKeepNext { Say = true, NextTicks = nowTicks + (long)(MaintenanceOkSeconds * TicksPerSecond), Attempts = attempts };
            case CampOutcome.NeedRight:
            case CampOutcome.NeedHammer:
                // No build right or no hammer waits an hour silently.
                return new CampKeepNext { NextTicks = nowTicks + (long)(3600.0 * TicksPerSecond), Attempts = attempts };
            default:
                return new CampKeepNext { NextTicks = nowTicks + (long)(MaintenanceOkSeconds * TicksPerSecond), Attempts = attempts };
        }
    }

    public static BlockKind Classify(bool siteProblem, bool shortage)
    {
        if (shortage) return BlockKind.Materials;
        return siteProblem ? BlockKind.Site : BlockKind.Other;
    }

    public static BlockKind Classify(bool siteProblem, bool shortage, bool interrupted)
    {
        return interrupted && !shortage && !siteProblem ? BlockKind.Interrupted : Classify(siteProblem, shortage);
    }

    /// <summary>
    /// Only a structure batch that is neither terminal nor unresolved closes.
    /// </summary>
    public static bool ClosesBlockedBatch(bool structureBatch, bool terminal, bool unresolved)
    {
        return structureBatch && !terminal && !unresolved;
    }
}
