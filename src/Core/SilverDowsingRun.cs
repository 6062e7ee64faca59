/*
 * Runs the whole silver-finding order as a state machine. The host calls Tick with fresh facts and
 * carries out the one action it returns. Between ticks, Hear adds each horn's ring, SurveyGround
 * fills dig heights once a mark is made, and Deposited adds up the ore unloaded at home. Phases go
 * from checks and equipping through sweep, halt and probe to approach, listen and mark, then dig
 * and mine, and then repeat collect, haul, deposit and return. Timing rests on two shared clocks:
 * lastRingTime, which Hear sets, and phaseSince, which Enter resets. Once End sets an outcome,
 * Tick only returns None.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Finds a silver vein: she equips the finder, sweeps lanes around her, stops and probes when a ring is
/// heard, fixes the vein from three rings, marks it, digs down to it, mines it and hauls the ore home in
/// trips until nothing she remembers is left or the trip limit is reached.
/// </summary>
public sealed class SilverDowsingRun
{
    /// <summary>
    /// The whole order may last this many seconds, counted from the time given to the constructor.
    /// Tick ends it with a timeout even while she is in danger.
    /// </summary>
    public const double OrderSeconds = 3600;
    public const double ListenMarginSeconds = 1;
    /// <summary>
    /// Compared with the post-incremented int counter in Equip, so counter values 0, 1 and 2 each
    /// send one EquipFinder request, and the fourth tick without a finder refuses.
    /// </summary>
    public const double EquipTries = 3;
    /// <summary>
    /// Caps the strikes counted in Mine; reaching it sends her to Collect even if the vein still
    /// has parts.
    /// </summary>
    public const int MineStrikesMax = 240;
    /// <summary>
    /// Caps pickup requests per visit to Collect; the count is reset on entry from Mine and from
    /// Return.
    /// </summary>
    public const int PickupTriesMax = 60;
    /// <summary>
    /// When Deposit finds ore still remembered and this many trips already made, she finishes with
    /// "dowse.done.left" instead of going back.
    /// </summary>
    public const int TripsMax = 6;

    private readonly FinderSpec spec;
    private readonly double homeX;
    private readonly double homeZ;
    private readonly double startTime;
    private readonly double digStep;
    private readonly double maxDepth;
    /// <summary>
    /// Time she waits for a ring while halted, after arriving at a probe leg, or while listening at
    /// the fix.
    /// </summary>
    private readonly double listenWindow;

    public DowsingPhase Phase { get; private set; }
    public DowsingOutcome Outcome { get; private set; }
    public string ReasonKey { get; private set; } = "";
    public int Delivered { get; private set; }
    public int Rings => rings.Count;
    public VeinFix Fix => fix;
    public int DigStrikes => digStrikes;
    public int Trips => trips;
    public IReadOnlyList<DigStrike> DigPlan => dig;
    public IReadOnlyList<SweepPoint> SweepPlan => sweep;

    /// <summary>Where she marks the vein to dig: halfway between the fix and where she stands.</summary>
    public double MarkX { get; private set; } = double.NaN;
    public double MarkZ { get; private set; } = double.NaN;

    /// <summary>
    /// Holds at most 24 rings, oldest dropped first. Nothing clears it, so once a ring is stored
    /// every later Sweep tick goes straight to probing.
    /// </summary>
    private readonly List<PingRing> rings = new List<PingRing>();
    private List<SweepPoint> sweep = new List<SweepPoint>();
    private List<SweepPoint> probe = new List<SweepPoint>();
    private List<DigStrike> dig = new List<DigStrike>();
    /// <summary>
    /// One entry per dig point, NaN until SurveyGround or a reading taken at that point fills it.
    /// </summary>
    private double[] targetY = Array.Empty<double>();

    /// <summary>
    /// Set from the ground count when she leaves to haul; Deposit decides from it whether to go
    /// back.
    /// </summary>
    private int remembered;     // ore she still knows is here when she leaves
    private int sweepIndex;
    private int probeIndex;
    private int digIndex;
    private int strikesAtPoint;
    private int digStrikes;
    private int mineStrikes;
    private int pickupTries;
    private int rounds;
    private int equipTries;
    private int trips;

    /// <summary>
    /// Only rings whose distance could be read move this time. heardAt moves on every horn.
    /// </summary>
    private double lastRingTime = double.NegativeInfinity;
    private double heardAt = double.NegativeInfinity;
    /// <summary>
    /// Sweep halts only while heardAt is later than this. Halt sets it when its window runs out, so
    /// a horn that already caused a halt cannot cause another.
    /// </summary>
    private double sweepResumed = double.NegativeInfinity;
    private double phaseSince;
    /// <summary>
    /// NaN while she is still walking to the current probe leg; otherwise the time she reached it
    /// and began waiting.
    /// </summary>
    private double waitSince = double.NaN;
    private double listenSince;
    private double fixX;
    private double fixZ;
    /// <summary>
    /// While set, Probe, Approach and Listen walk to the MirrorStep of the fix instead of the fix
    /// point, and Listen will not mark.
    /// </summary>
    private bool fixMirrored;
    private VeinFix fix = VeinFix.None;

    public SilverDowsingRun(FinderSpec spec, double homeX, double homeZ, double now,
                            double digStep = 0.5, double maxDepth = 4.0)
    {
        // Everything below reads this.spec, so an invalid spec behaves exactly like
        // FinderSpec.Stock.
        this.spec = spec.Valid ? spec : FinderSpec.Stock;
        this.homeX = homeX;
        this.homeZ = homeZ;
        startTime = now;
        phaseSince = now;
        this.digStep = digStep;
        this.maxDepth = maxDepth;
        // For example, if DistantSeconds were 5, the window would be 5 + 1 + 1 = 7 seconds.
        listenWindow = this.spec.DistantSeconds + (float)ListenMarginSeconds + 1.0;
    }

    /// <summary>
    /// One horn heard. The distance range comes from the finder spec; rings are kept for the fix.
    /// </summary>
    public bool Hear(double now, double x, double z, double period, double frame)
    {
        // Horns are ignored once the run has ended and when the time is NaN.
        if (Outcome != DowsingOutcome.Running || double.IsNaN(now)) return false;
        // Set before the distance is checked, so a horn whose period and frame give no range still
        // halts the sweep, although it adds no ring.
        heardAt = now;
        if (!SilverDowsingRules.DistanceOf(spec, period, frame, out var near, out var far)) return false;
        rings.Add(new PingRing(x, z, near, far));
        if (rings.Count > 24) rings.RemoveAt(0);   // we fix on three; keep the tail, not the whole history
        lastRingTime = now;
        return true;
    }

    /// <summary>
    /// Null until the first ring is stored.
    /// </summary>
    public PingRing? LastRing => rings.Count > 0 ? rings[rings.Count - 1] : (PingRing?)null;

    /// <summary>
    /// Halt, Haul, Return and Deposit measure their waits from the phaseSince stamped here.
    /// </summary>
    private void Enter(DowsingPhase p, double now) { Phase = p; phaseSince = now; }

    private DowsingAction End(DowsingOutcome o, string key, params object[] args)
    {
        Outcome = o; ReasonKey = key; Phase = DowsingPhase.Done;
        // A null args array becomes empty, so the host never receives null Args.
        return new DowsingAction { Kind = DowsingActionKind.Finish, TextKey = key, Args = args ?? Array.Empty<object>() };
    }

    private static DowsingAction Walk(double x, double z, double stop, bool noPortal = false, string key = "",
                                      params object[] args) =>
        new DowsingAction
        {
            Kind = DowsingActionKind.Walk, X = x, Z = z, Stop = stop, NoPortal = noPortal,
            TextKey = key, Args = args ?? Array.Empty<object>()
        };

    private static DowsingAction SweepWalk(double x, double z, string key = "", params object[] args)
    {
        // Sweep legs stop within 2.0 and ask for speed 4.0; probe and fix walks use the plain Walk
        // with tighter stops.
        var a = Walk(x, z, 2.0, false, key, args);
        a.Speed = 4.0;
        return a;
    }

    public DowsingAction Tick(in DowsingFacts f)
    {
        // Checks run in order: an ended run, then the time limit, then danger. Yielding in danger
        // leaves the phase and every counter unchanged.
        if (Outcome != DowsingOutcome.Running) return DowsingAction.Of(DowsingActionKind.None);
        if (f.Now - startTime > OrderSeconds)
            return End(DowsingOutcome.Timeout, "dowse.timeout");
        if (f.InDanger) return DowsingAction.Of(DowsingActionKind.Yield);
        switch (Phase)
        {
            case DowsingPhase.Check: return Check(f);
            case DowsingPhase.Equip: return Equip(f);
            case DowsingPhase.Sweep: return Sweep(f);
            case DowsingPhase.Halt: return Halt(f);
            case DowsingPhase.Probe: return Probe(f);
            case DowsingPhase.Approach: return Approach(f);
            case DowsingPhase.Listen: return Listen(f);
            case DowsingPhase.Mark: return Mark(f);
            case DowsingPhase.Dig: return Dig(f);
            case DowsingPhase.Mine: return Mine(f);
            case DowsingPhase.Collect: return Collect(f);
            case DowsingPhase.Haul: return Haul(f);
            case DowsingPhase.Deposit: return Deposit(f);
            case DowsingPhase.Return: return Return(f);
            default: return DowsingAction.Of(DowsingActionKind.None);
        }
    }

    private DowsingAction Check(in DowsingFacts f)
    {
        var silver = MountainResources.Best("SilverOre");
        // Any refusal ends the run at once. Otherwise Equip runs in the same tick.
        switch (MountainResources.Check(silver, f.Trip))
        {
            case MountainRefusal.Cold: return End(DowsingOutcome.Refused, "dowse.refuse.cold");
            case MountainRefusal.Wait: return End(DowsingOutcome.Refused, "dowse.refuse.wait");
            case MountainRefusal.NoPickaxe: return End(DowsingOutcome.Refused, "dowse.refuse.pickaxe");
            case MountainRefusal.NoFinder: return End(DowsingOutcome.Refused, "dowse.refuse.finder");
            case MountainRefusal.Overweight: return End(DowsingOutcome.Refused, "dowse.refuse.full");
            case MountainRefusal.Unknown: return End(DowsingOutcome.Refused, "dowse.refuse.unknown");
        }
        Enter(DowsingPhase.Equip, f.Now);
        return Equip(f);
    }

    private DowsingAction Equip(in DowsingFacts f)
    {
        if (!f.FinderEquipped)
        {
            // equipTries is never reset, so losing the finder in Sweep later draws on the same
            // three tries.
            if (equipTries++ >= EquipTries) return End(DowsingOutcome.Refused, "dowse.refuse.equip");
            return new DowsingAction { Kind = DowsingActionKind.EquipFinder, TextKey = "", Args = Array.Empty<object>() };
        }
        // The sweep is planned from where she stands when the finder is first seen equipped, with
        // a radius of 192 and her current heading.
        sweep = SilverDowsingRules.Sweep(f.X, f.Z, spec,
                                         radius: 192,
                                         headingX: f.HeadingX, headingZ: f.HeadingZ);
        sweepIndex = 0;
        Enter(DowsingPhase.Sweep, f.Now);
        // With an empty plan she walks to her own spot, and the next Sweep tick ends NotFound with
        // a count of 0.
        var at = sweep.Count > 0 ? sweep[0] : new SweepPoint(f.X, f.Z);
        return SweepWalk(at.X, at.Z, key: "dowse.sweep",
                         args: new object[] { Math.Round(SilverDowsingRules.LaneSpacing(spec)).ToString(CultureInfo.InvariantCulture) });
    }

    private DowsingAction Sweep(in DowsingFacts f)
    {
        if (!f.FinderEquipped) { Enter(DowsingPhase.Equip, f.Now); return Equip(f); }
        // A stored ring always takes priority over halting or walking on.
        if (rings.Count > 0)
            return StartProbe(f, f.X, f.Z, f.HeadingX, f.HeadingZ, key: "dowse.ping");
        // A horn heard with no usable ring makes her stand still and listen rather than keep
        // walking.
        if (heardAt > sweepResumed)
        {
            Enter(DowsingPhase.Halt, f.Now);
            return new DowsingAction { Kind = DowsingActionKind.None, TextKey = "dowse.heard", Args = Array.Empty<object>() };
        }
        // Being stuck skips a sweep point just as arriving does.
        if (f.Arrived || f.Stuck) sweepIndex++;
        if (sweepIndex >= sweep.Count) return End(DowsingOutcome.NotFound, "dowse.notfound", sweep.Count);
        var p = sweep[sweepIndex];
        return SweepWalk(p.X, p.Z);
    }

    /// <summary>
    /// She has heard a horn and stands still for the listening window. A ring in that window starts a probe
    /// from where she stands; if nothing rings, she walks the sweep on.
    /// </summary>
    private DowsingAction Halt(in DowsingFacts f)
    {
        // A ring up to half a second before the halt began still counts, so the ring from the horn
        // that caused the halt is caught.
        if ((lastRingTime >= phaseSince - 0.5) && rings.Count > 0)
            return StartProbe(f, f.X, f.Z, f.HeadingX, f.HeadingZ, key: "dowse.ping");
        if (f.Now - phaseSince > listenWindow)
        {
            sweepResumed = f.Now;
            Enter(DowsingPhase.Sweep, f.Now);
            // She resumes at the same sweep index, walking again to the point she was heading for
            // when she halted.
            if (sweepIndex >= sweep.Count) return End(DowsingOutcome.NotFound, "dowse.notfound", sweep.Count);
            return SweepWalk(sweep[sweepIndex].X, sweep[sweepIndex].Z);
        }
        return DowsingAction.Of(DowsingActionKind.None);
    }

    /// <summary>
    /// Plans probe legs from the given point and heading, sized by the last ring's distance, and walks to the first.
    /// </summary>
    private DowsingAction StartProbe(in DowsingFacts f, double x, double z, double hx, double hz, string key)
    {
        var from = rings[rings.Count - 1];
        // The legs are sized by the last ring's distance, whatever point and heading the caller
        // passes.
        probe = SilverDowsingRules.ProbeLegs(x, z, hx, hz, from.Distance);
        probeIndex = 0;
        waitSince = double.NaN;
        Enter(DowsingPhase.Probe, f.Now);
        // With no legs to walk the run ends as lost. The phase was already set to Probe, but End
        // overrides it with Done.
        if (probe.Count == 0) return End(DowsingOutcome.NotFound, "dowse.lost");
        // Re-probes pass an empty key, so only the first probe after a sweep reports the ring's
        // band.
        return key.Length > 0 ? Walk(probe[0].X, probe[0].Z, 0.6, false, key, Band(from.Distance))
                              : Walk(probe[0].X, probe[0].Z, 0.6);
    }

    /// <summary>
    /// Any band other than Medium or Near is reported as "far".
    /// </summary>
    private string Band(double d) =>
        SilverDowsingRules.Band(spec, d) switch
        {
            PingBand.Medium => "medium",
            PingBand.Near => "near",
            _ => "far",
        };

    /// <summary>
    /// The run's own running fix from the heard rings. Shared by Probe and Listen so the two cannot
    /// disagree about the point she walks to.
    /// </summary>
    private bool TryFix()
    {
        var f = SilverDowsingRules.Fix(rings);
        // A failed fix leaves the previous fix, its coordinates and its mirrored flag untouched.
        if (!f.Ok) return false;
        fix = f;
        fixX = f.X; fixZ = f.Z; fixMirrored = f.Mirrored;
        return true;
    }

    private DowsingAction Probe(in DowsingFacts f)
    {
        if (probeIndex < probe.Count)
        {
            var p = probe[probeIndex];
            if (double.IsNaN(waitSince))
            {
                // Each leg is walked until she arrives or is stuck. Only then does the wait begin.
                if (!f.Arrived && !f.Stuck) return Walk(p.X, p.Z, 0.6);
                waitSince = f.Now;
            }
            // She leaves a leg once a new ring comes after she arrived there, or once the listen
            // window has passed.
            if (lastRingTime > waitSince || f.Now - waitSince > listenWindow)
            {
                probeIndex++;
                waitSince = double.NaN;
            }
            if (probeIndex < probe.Count)
                return double.IsNaN(waitSince) ? Walk(probe[probeIndex].X, probe[probeIndex].Z, 0.6) : DowsingAction.Of(DowsingActionKind.None);
        }
        // A fix is tried only after every leg is done, and only with at least three rings.
        if (rings.Count >= 3 && TryFix())
        {
            Enter(DowsingPhase.Approach, f.Now);
            if (fixMirrored)
            {
                var step = SilverDowsingRules.MirrorStep(fix);
                return Walk(step.X, step.Z, 0.6);
            }
            return Walk(fixX, fixZ, 0.5, false, key: "dowse.fix", rings.Count);
        }
        // rounds is shared with Listen and never reset, so rounds spent listening count against
        // this limit of five too.
        if (++rounds > 5 || rings.Count == 0)
            return End(DowsingOutcome.NotFound, "dowse.lost");
        var last = rings[rings.Count - 1];
        // Each retry turns the probe heading by 2.1 radians per round. For example, round 1 gives
        // a heading of about (-0.50, 0.86).
        double a = rounds * 2.1;
        return StartProbe(f, last.X, last.Z, Math.Cos(a), Math.Sin(a), "");
    }

    private DowsingAction Approach(in DowsingFacts f)
    {
        // Being stuck counts as arriving. She starts listening where she is.
        if (f.Arrived || f.Stuck)
        {
            Enter(DowsingPhase.Listen, f.Now);
            listenSince = f.Now;
            return DowsingAction.Of(DowsingActionKind.None);
        }
        if (fixMirrored)
        {
            var step = SilverDowsingRules.MirrorStep(fix);
            return Walk(step.X, step.Z, 0.6);
        }
        return Walk(fixX, fixZ, 0.5);
    }

    private DowsingAction Listen(in DowsingFacts f)
    {
        bool fresh = lastRingTime > listenSince;
        if (fresh)
        {
            var ring = rings[rings.Count - 1];
            // She marks only on an unmirrored fix, with the last ring reading within 1.5 and
            // herself within 1.5 of the fix point.
            if (!fixMirrored && ring.Distance <= 1.5 &&
                SilverDowsingRules.Distance(f.X, f.Z, fixX, fixZ) <= 1.5)
            {
                // For example, a fix at (10, 0) with her at (11, 0) puts the mark at (10.5, 0).
                MarkX = (fixX + f.X) / 2.0;
                MarkZ = (fixZ + f.Z) / 2.0;
                Enter(DowsingPhase.Mark, f.Now);
                return Mark(f);
            }
            if (++rounds > 15) return End(DowsingOutcome.NotFound, "dowse.lost");
            // The old fix is kept so the new one can be compared with it. A move of more than 0.4,
            // or a mirrored fix, sends her to approach again.
            double px = fixX, pz = fixZ;
            if (TryFix() && (fixMirrored || SilverDowsingRules.Distance(px, pz, fixX, fixZ) > 0.4))
            {
                Enter(DowsingPhase.Approach, f.Now);
                if (!fixMirrored) return Walk(fixX, fixZ, 0.5);
                var step = SilverDowsingRules.MirrorStep(fix);
                return Walk(step.X, step.Z, 0.6);
            }
            // Otherwise she probes from where she stands, with her heading turned a quarter turn.
            // A heading of (1, 0) becomes (0, -1).
            return StartProbe(f, f.X, f.Z, f.HeadingZ, -f.HeadingX, "");
        }
        if (f.Now - listenSince > listenWindow)
        {
            if (++rounds > 15 || rings.Count == 0) return End(DowsingOutcome.NotFound, "dowse.lost");
            var last = rings[rings.Count - 1];
            // With no ring in the window, the probe starts from the last ring's position rather
            // than from her own.
            return StartProbe(f, last.X, last.Z, f.HeadingZ, -f.HeadingX, "");
        }
        return DowsingAction.Of(DowsingActionKind.None);
    }

    private DowsingAction Mark(in DowsingFacts f)
    {
        // The plan is rebuilt from the mark each time. All target heights start as NaN until
        // SurveyGround or Dig fills them.
        dig = SilverDowsingRules.DigPlan(MarkX, MarkZ, homeX, homeZ, digStep, maxDepth);
        targetY = new double[dig.Count];
        for (int i = 0; i < targetY.Length; i++) targetY[i] = double.NaN;
        digIndex = 0;
        strikesAtPoint = 0;
        Enter(DowsingPhase.Dig, f.Now);
        return new DowsingAction { Kind = DowsingActionKind.Mark, X = MarkX, Z = MarkZ, TextKey = "dowse.mark", Args = new object[] { rings.Count } };
    }

    /// <summary>Sets each point's target height from the ground under it, less the point's depth.</summary>
    public void SurveyGround(Func<double, double, double> groundAt)
    {
        // Works only on the plan Mark built, so calling it earlier does nothing. Non-finite ground
        // readings leave the NaN, and Dig then measures that point when she stands on it.
        if (groundAt == null) return;
        for (int i = 0; i < dig.Count; i++)
        {
            double g = groundAt(dig[i].X, dig[i].Z);
            if (double.IsNaN(g) || double.IsInfinity(g)) continue;
            targetY[i] = g - dig[i].Depth;
        }
    }

    private DowsingAction Dig(in DowsingFacts f)
    {
        // Striking the vein ends digging at once, whatever points are left.
        if (f.Strike == StrikeResult.Vein)
        {
            Enter(DowsingPhase.Mine, f.Now);
            return new DowsingAction { Kind = DowsingActionKind.StrikeVein, X = MarkX, Z = MarkZ, TextKey = "dowse.vein", Args = new object[] { DepthText() } };
        }
        if (f.Strike != StrikeResult.None) { strikesAtPoint++; digStrikes++; }
        // Being stuck makes the loop below give up on the current point right away.
        if (f.Stuck) strikesAtPoint = 6;
        while (digIndex < dig.Count)
        {
            var pt = dig[digIndex];
            // A point counts as reached only when the ground reading comes from within 0.05 of it
            // and is finite.
            bool atPoint = SilverDowsingRules.Distance(f.GroundX, f.GroundZ, pt.X, pt.Z) < 0.05 &&
                           !double.IsNaN(f.GroundAtTarget) && !double.IsInfinity(f.GroundAtTarget);
            if (atPoint && double.IsNaN(targetY[digIndex]))
                targetY[digIndex] = f.GroundAtTarget - pt.Depth;
            // The tolerance is the larger of 0.05 and a quarter step, which is 0.125 for the
            // default step of 0.5. For example, ground at 10 and a depth of 0.5 give a target of
            // 9.5, met once the ground reads 9.625 or lower.
            if (atPoint && f.GroundAtTarget <= targetY[digIndex] + Math.Max(0.05, digStep * 0.25))
            {
                digIndex++;
                strikesAtPoint = 0;
                continue;
            }
            // Six strikes at one point without reaching depth move her on to the next point.
            if (strikesAtPoint >= 6)
            {
                digIndex++;
                strikesAtPoint = 0;
                continue;
            }
            // 400 digging strikes in all stop the loop, and the run ends too deep.
            if (digStrikes >= 400) break;
            return new DowsingAction
            {
                Kind = DowsingActionKind.StrikeGround, X = pt.X, Z = pt.Z,
                StandX = pt.StandX, StandZ = pt.StandZ, Depth = pt.Depth, TargetY = targetY[digIndex],
                Stop = 0.4, TextKey = "", Args = Array.Empty<object>()
            };
        }
        return End(DowsingOutcome.TooDeep, "dowse.toodeep", DepthText());
    }

    private string DepthText()
    {
        double d = 0;
        // Takes the deepest point up to digIndex, clamped to the last point. An empty plan gives
        // "0", and a depth of 1.5 prints as "1.5".
        for (int i = 0; i <= Math.Min(digIndex, dig.Count - 1); i++) d = Math.Max(d, dig[i].Depth);
        return d.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private DowsingAction Mine(in DowsingFacts f)
    {
        // An empty vein or the strike cap moves her on to collecting in the same tick.
        if (f.VeinParts == 0 || mineStrikes >= MineStrikesMax)
        {
            Enter(DowsingPhase.Collect, f.Now);
            pickupTries = 0;
            return Collect(f);
        }
        // Only strikes reported back in the facts count toward the cap.
        if (f.Strike != StrikeResult.None) mineStrikes++;
        return new DowsingAction { Kind = DowsingActionKind.StrikeVein, X = MarkX, Z = MarkZ, TextKey = "", Args = Array.Empty<object>() };
    }

    private DowsingAction Collect(in DowsingFacts f)
    {
        int take = MountainResources.UnitsThatFit(f.Trip.FreeKilograms, 14f, f.OreOnGround);
        if (f.OreOnGround > 0 && take > 0)
        {
            // After 60 requests in one visit she stops picking up and carries whatever she holds.
            if (pickupTries++ < PickupTriesMax)
                return new DowsingAction { Kind = DowsingActionKind.Pickup, X = MarkX, Z = MarkZ, Units = take, Stop = 1.0, TextKey = "", Args = Array.Empty<object>() };
            // the ground still carries ore she will not reach; the run ends after she carries what she has
        }
        if (f.OreCarried > 0)
        {
            // Each departure with ore counts as one trip. The ore still on the ground is what she
            // will come back for.
            trips++;
            remembered = Math.Max(0, f.OreOnGround);
            Enter(DowsingPhase.Haul, f.Now);
            // The haul walk passes NoPortal as true, and the message reports both the ore carried
            // and the ore left.
            return Walk(homeX, homeZ, 2.0, true, "dowse.haul", f.OreCarried, f.OreOnGround);
        }
        if (f.OreOnGround <= 0)
            return Delivered > 0 ? End(DowsingOutcome.Delivered, "dowse.done", Delivered)
                                 : End(DowsingOutcome.NotFound, "dowse.empty");
        // Ore lies on the ground, yet none fits and she carries none, so she refuses as full.
        return End(DowsingOutcome.Refused, "dowse.refuse.full");
    }

    private DowsingAction Haul(in DowsingFacts f)
    {
        if (f.AtHome)
        {
            Enter(DowsingPhase.Deposit, f.Now);
            return new DowsingAction { Kind = DowsingActionKind.Deposit, Units = f.OreCarried, TextKey = "", Args = Array.Empty<object>() };
        }
        // Being stuck ends the haul only after 30 seconds in the phase; before that she keeps
        // walking home.
        if (f.Stuck && f.Now - phaseSince > 30) return End(DowsingOutcome.Interrupted, "dowse.nopath");
        return Walk(homeX, homeZ, 2.0, true);
    }

    /// <summary>
    /// Only the host's reports raise Delivered, and a count of zero or less is ignored.
    /// </summary>
    public void Deposited(int units)     { if (units > 0) Delivered += units; }

    private DowsingAction Deposit(in DowsingFacts f)
    {
        // Keep asking to deposit for a short window; ore still carried after it means there is no chest.
        if (f.OreCarried > 0 && f.Now - phaseSince < 20)
            return new DowsingAction { Kind = DowsingActionKind.Deposit, Units = f.OreCarried, TextKey = "", Args = Array.Empty<object>() };
        // After 20 seconds of asking, ore still in hand ends the run without a return trip.
        if (f.OreCarried > 0) return End(DowsingOutcome.Interrupted, "dowse.nochest");
        if (remembered > 0)
        {
            // The cap is checked only when ore remains, so the last allowed trip still finishes as
            // delivered.
            if (trips >= TripsMax) return End(DowsingOutcome.Delivered, "dowse.done.left", Delivered, remembered);
            Enter(DowsingPhase.Return, f.Now);
            return Walk(MarkX, MarkZ, 1.5, false, key: "dowse.return", remembered);
        }
        return End(DowsingOutcome.Delivered, "dowse.done", Delivered);
    }

    private DowsingAction Return(in DowsingFacts f)
    {
        // Arrival runs Collect in the same tick with a fresh pickup budget.
        if (f.Arrived)
        {
            pickupTries = 0;
            Enter(DowsingPhase.Collect, f.Now);
            return Collect(f);
        }
        // As in Haul, being stuck ends the return only after 30 seconds in the phase.
        if (f.Stuck && f.Now - phaseSince > 30) return End(DowsingOutcome.Interrupted, "dowse.nopath");
        return Walk(MarkX, MarkZ, 1.5);
    }
}
