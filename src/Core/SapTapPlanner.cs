using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A sap source yields one unit every sixty seconds, up to ten units.
/// Collection is bounded by that finite source, never by a large wish.</summary>
public struct SapTapSpec
{
    public float SecondsPerUnit;
    public int Capacity;
    public double TimeBudget, SearchBudget;
    public float Reach;
    /// <summary>
    /// Both budgets are in seconds: twenty minutes overall, and root search stops after the first
    /// five.
    /// </summary>
    public static SapTapSpec Stock => new SapTapSpec
    {
        SecondsPerUnit = 60f, Capacity = 10, TimeBudget = 20 * 60d,
        SearchBudget = 5 * 60d, Reach = 3f
    };
}

public struct SapTapDecision
{
    public SapTapStep Step;
    public SapTapFail Fail;
    /// <summary>Valid only for Wait.</summary>
    public double WaitSeconds;
    /// <summary>Time ran out while extracting sap already concentrated. The caller
    /// must name this a partial order rather than a complete requested amount.</summary>
    public bool Partial;
    public override string ToString() => Step + (Fail == SapTapFail.None ? "" : "/" + Fail)
        + (Step == SapTapStep.Wait ? " " + WaitSeconds.ToString("0", CultureInfo.InvariantCulture) + "s" : "")
        + (Partial ? " partial" : "");
}

public static class SapTapRules
{
    public const float CollectorTickSeconds = 5f;
    public const float RootRegenPerSecond = 1f;

    static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    /// <summary>Rounds the source period up to the next collector tick.</summary>
    public static double EffectiveSecondsPerUnit(float secondsPerUnit,
        float tickSeconds = CollectorTickSeconds)
    {
        if (!Finite(secondsPerUnit) || secondsPerUnit <= 0f) return double.NaN;
        if (!Finite(tickSeconds) || tickSeconds <= 0f) return secondsPerUnit;
        // An exact multiple still waits one more tick: 60 s at 5 s ticks gives 65 s, and 62 s also
        // gives 65 s. A bad tick length leaves the period as given.
        return (Math.Floor(secondsPerUnit / tickSeconds) + 1d) * tickSeconds;
    }

    /// <summary>Level reached after a non-negative exposure time,
    /// never exceeding capacity.</summary>
    public static int UnitsAfter(int level, int capacity, float secondsPerUnit, double seconds)
    {
        double period = EffectiveSecondsPerUnit(secondsPerUnit, CollectorTickSeconds);
        // Without usable time, capacity or period, the level is only clamped into 0..capacity.
        if (capacity <= 0 || !Finite(period) || !Finite(seconds) || seconds <= 0d)
            return Math.Max(0, Math.Min(level, Math.Max(0, capacity)));
        // The small epsilon keeps an exact multiple from losing a unit to rounding, e.g. 130 s at
        // 65 s per unit gives 2.
        long drained = (long)Math.Floor(seconds / period + 1e-9d);
        return (int)Math.Min(capacity, Math.Max(0L, level + drained));
    }

    /// <summary>Exposure needed to reach min(target, capacity), on the real cadence.</summary>
    public static double SecondsUntil(int level, int target, int capacity, float secondsPerUnit)
    {
        double period = EffectiveSecondsPerUnit(secondsPerUnit, CollectorTickSeconds);
        if (capacity <= 0 || !Finite(period)) return double.NaN;
        int cap = Math.Min(Math.Max(0, target), capacity);
        // For example, level 3 to target 7 at 65 s per unit needs 260 s; a negative level counts
        // as 0.
        return cap > level ? (cap - Math.Max(0, level)) * period : 0d;
    }

    /// <summary>
    /// Ceiling division, e.g. 25 wanted at capacity 10 takes 3 runs; a non-positive capacity gives
    /// int.MaxValue.
    /// </summary>
    public static int Runs(int wanted, int capacity) =>
        wanted <= 0 ? 0 : (capacity <= 0 ? int.MaxValue : (wanted + capacity - 1) / capacity);

    /// <summary>
    /// SearchBudget may be zero, which allows root search only while no time has elapsed.
    /// </summary>
    public static bool ValidSpec(in SapTapSpec s) =>
        Finite(s.SecondsPerUnit) && s.SecondsPerUnit > 0f && s.Capacity > 0
        && Finite(s.TimeBudget) && s.TimeBudget > 0 && Finite(s.SearchBudget)
        && s.SearchBudget >= 0 && Finite(s.Reach) && s.Reach > 0f;
}

public sealed class SapTapSession
{
    public readonly SapTapSpec Spec;
    public readonly int Wanted;
    public bool Finished { get; private set; }
    public SapTapDecision Last { get; private set; }
    double started = double.NaN;
    public SapTapSession(int wanted, SapTapSpec spec) { Wanted = Math.Max(0, wanted); Spec = spec; }
    public double Elapsed(double now) =>
        double.IsNaN(started) || double.IsNaN(now) ? 0 : Math.Max(0d, now - started);

    /// <summary>One tick at a time. A new order ends the session and a threat pauses it;
    /// once the time budget is spent only active collection continues.</summary>
    public SapTapDecision Decide(in SapTapTick t)
    {
        // A finished session repeats its final decision for every later tick.
        if (Finished) return Last;
        // The first finite tick time starts the clock.
        if (double.IsNaN(started) && !double.IsNaN(t.Now) && !double.IsInfinity(t.Now)) started = t.Now;
        if (!SapTapRules.ValidSpec(in Spec)) return End(SapTapStep.Fail, SapTapFail.BadSpec);
        if (t.NewOrder) return End(SapTapStep.Fail, SapTapFail.NewOrder);
        // A threat pauses without ending the session. The clock keeps running, so paused time
        // counts against the budget.
        if (t.Threat) return Keep(SapTapStep.Pause);
        // Sap already on the ground is picked up first, even after the budget is spent.
        if (t.SapOnGround > 0) return Keep(SapTapStep.PickUp);
        // A negative collected count counts as zero, so a wanted of zero ends as Done once no sap
        // lies on the ground.
        int remaining = Wanted - Math.Max(0, t.Collected);
        if (remaining <= 0) return End(SapTapStep.Done);
        double elapsed = Elapsed(t.Now);
        double timeLeft = Spec.TimeBudget - elapsed;
        bool ourCollector = t.CollectorHere && t.CollectorOurs;
        if (timeLeft <= 0)
        {
            // Once the order window ends, only active, connected collection from a
            // warded, reachable tree continues. No build, carry or new claim.
            if (ourCollector && t.CollectorConnected && t.CollectorLevel > 0
                && t.WardAccess && t.RootKnown && !(t.DistanceToRoot > Spec.Reach))
                return Keep(SapTapStep.Extract);
            return t.Collected > 0 ? End(SapTapStep.Done, partial: true)
                : End(SapTapStep.Fail, SapTapFail.TimeBudget);
        }
        if (!t.RootKnown)
            return elapsed <= Spec.SearchBudget ? Keep(SapTapStep.FindRoot)
                : End(SapTapStep.Fail, SapTapFail.NoRoot);
        if (float.IsNaN(t.DistanceToRoot) || t.DistanceToRoot > Spec.Reach) return Keep(SapTapStep.Approach);
        if (!t.WardAccess) return End(SapTapStep.Fail, SapTapFail.Warded);
        if (!ourCollector)
        {
            if (!t.BuildRight) return End(SapTapStep.Fail, SapTapFail.NoBuildRight);
            if (!t.KitInPack) return End(SapTapStep.Fail, SapTapFail.NoKit);
            // The collector needs a workbench beside the tree.
            if (!t.WorkbenchInRange)
                return !t.WorkbenchKitInPack ? End(SapTapStep.Fail, SapTapFail.NoWorkbench)
                    : Keep(SapTapStep.BuildWorkbench);
            return Keep(SapTapStep.BuildCollector);
        }
        if (!t.CollectorConnected) return End(SapTapStep.Fail, SapTapFail.NotConnected);
        // A reported collector maximum can only lower the spec capacity; zero or negative falls
        // back to the spec capacity.
        int collectibleMax = t.CollectorMax > 0 ? Math.Min(t.CollectorMax, Spec.Capacity) : Spec.Capacity;
        int target = Math.Min(remaining, collectibleMax);
        if (t.CollectorLevel >= target || t.CollectorLevel >= collectibleMax) return Keep(SapTapStep.Extract);
        double wait = SapTapRules.SecondsUntil(t.CollectorLevel, target, collectibleMax, Spec.SecondsPerUnit);
        if (double.IsNaN(wait)) return End(SapTapStep.Fail, SapTapFail.BadSpec);
        // For example, level 2 toward 6 needs 260 s. With 150 s left only 4 can arrive, so the
        // wait becomes 130 s.
        if (wait > timeLeft)
        {
            // Wait only for what can still arrive before time runs out; if nothing
            // more can arrive, extract what is already there.
            int partialTarget = SapTapRules.UnitsAfter(t.CollectorLevel, collectibleMax,
                Spec.SecondsPerUnit, timeLeft);
            if (partialTarget <= t.CollectorLevel)
                return t.CollectorLevel > 0 ? Keep(SapTapStep.Extract)
                    : End(SapTapStep.Fail, SapTapFail.TimeBudget);
            wait = SapTapRules.SecondsUntil(t.CollectorLevel, partialTarget,
                collectibleMax, Spec.SecondsPerUnit);
        }
        // Waiting does not finish the session.
        var wt = new SapTapDecision { Step = SapTapStep.Wait, WaitSeconds = wait }; Last = wt; return wt;
    }
    SapTapDecision Keep(SapTapStep step) { var d = new SapTapDecision { Step = step }; Last = d; return d; }
    SapTapDecision End(SapTapStep step, SapTapFail fail = SapTapFail.None, bool partial = false)
    {
        var d = new SapTapDecision { Step = step, Fail = fail, Partial = partial };
        Last = d; Finished = true; return d;
    }
}
