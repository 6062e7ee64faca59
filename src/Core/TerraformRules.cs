/*
 * Turns raw measurements and tool facts into bounded terraform work. TerraformRules holds the
 * operator limits and their clamps, the refusal gate for a spot, and the sizes of areas and steps.
 * TerraformPlanner turns an area or a set of points into an ordered, capped list of nodes to
 * visit. TerraformSite builds a footprint area, reads a HeightGrid into a TerraformSitePlan with a
 * median target and a feasibility verdict, and wraps the result in a TerraformOrder. The small
 * structs carry the facts and results that other code passes in and out.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// A safety gate in a fixed order: ground, no-build, the area ward, the water surface, an
    /// existing construction, and the commander's own post.
    public static class TerraformRules
    {
        public const float MinSide = 3f;
        public const float MinArea = 16f;
        public const float MaxArea = 400f;
        public const float DefaultArea = 144f;
        public const float MinSlope = 0.05f;
        public const float MaxSlope = 0.7f;
        public const float DefaultSlope = 0.3f;
        public const int MinSteps = 8;
        public const int MaxSteps = 400;
        public const int DefaultSteps = 160;
        /// The largest height difference from the target that still counts as reachable.
        public const float PassReach = 1f;
        public const int MaxSamples = 1600;

        public static TerraformRefusal SpotRefusal(TerraformSpotFacts f)
        {
            // The first failing check decides which refusal is reported, so a spot that is both
            // warded and in water reports Ward.
            if (!f.Ground) return TerraformRefusal.NoGround;
            if (f.NoBuild) return TerraformRefusal.NoBuild;
            if (f.Ward) return TerraformRefusal.Ward;
            if (f.Water) return TerraformRefusal.Water;
            if (f.Piece) return TerraformRefusal.Piece;
            if (f.Commander) return TerraformRefusal.Commander;
            return TerraformRefusal.None;
        }

        public static bool ValidMaxArea(float v) { return !float.IsNaN(v) && v >= MinArea && v <= MaxArea; }
        /// <summary>
        /// A NaN setting falls back to its default instead of passing through the clamp.
        /// </summary>
        public static float ClampMaxArea(float v) { return float.IsNaN(v) ? DefaultArea : Math.Max(MinArea, Math.Min(MaxArea, v)); }
        public static int ClampMaxSteps(int v) { return Math.Max(MinSteps, Math.Min(MaxSteps, v)); }
        public static float ClampSlope(float v) { return float.IsNaN(v) ? DefaultSlope : Math.Max(MinSlope, Math.Min(MaxSlope, v)); }

        /// The spoken side decides the shape and the operator's clamp decides the size, so the same
        /// side stays a square of known measurements whatever the bound.
        public static TerraformArea OrderArea(float cx, float cz, float spokenSide, float maxArea, out bool shrunk)
        {
            // The cap becomes a square side: a maxArea of 144 gives 12, and anything under MinArea
            // is treated as 16, which gives 4.
            float side = (float)Math.Sqrt(Math.Max(MinArea, maxArea));
            float want = spokenSide <= 0f || float.IsNaN(spokenSide) ? 8f : spokenSide;
            // Only the cap raises shrunk. With side 12, a spoken 20 gives a 12 m square and shrunk
            // is true. A spoken 2 is raised to MinSide, 3, and shrunk stays false.
            shrunk = want > side;
            want = Math.Max(MinSide, Math.Min(side, want));
            return TerraformArea.Square(cx, cz, want);
        }

        public static bool NeedsLeveling(HeightGrid grid, TerraformArea area, float slopeLimit)
        {
            // The small margin keeps a gradient that sits exactly at the limit from triggering
            // leveling.
            return grid.MaxGradient(area) > slopeLimit + 0.001f;
        }

        /// The operation's own reach with its own overlap, clamped to a range per kind.
        public static float StepFor(TerraformOpKind kind, TerraformToolFacts facts)
        {
            // Till uses the paint radius once PaintCleared is set. Level prefers a positive
            // HeightRadius. Every other kind uses Radius, and a missing or non-positive value
            // falls back to 2.
            float reach = kind == TerraformOpKind.Till
                ? (facts.PaintCleared ? facts.PaintRadius : facts.Radius)
                : kind == TerraformOpKind.Level ? (facts.HeightRadius > 0f ? facts.HeightRadius : facts.Radius) : facts.Radius;
            if (float.IsNaN(reach) || reach <= 0f) reach = 2f;
            float overlap = kind == TerraformOpKind.Till ? reach * 1.2f : kind == TerraformOpKind.Level ? reach * 0.6f : reach * 0.9f;
            float lo = kind == TerraformOpKind.Till ? 1.5f : 1f;
            float hi = kind == TerraformOpKind.Till ? 3.5f : kind == TerraformOpKind.Level ? 3f : 2.5f;
            // Example: Level with HeightRadius 4 gives 4 * 0.6 = 2.4, which lies inside [1, 3].
            // Till with radius 2 gives 2.4, which lies inside [1.5, 3.5].
            return Math.Max(lo, Math.Min(hi, overlap));
        }

        public static int LatticeCount(TerraformArea area, float step)
        {
            // Starting from the centre with no node cap counts every lattice point that Lattice
            // would produce.
            return TerraformPlanner.Lattice(area, step, new FarmPoint(area.CX, 0f, area.CZ), int.MaxValue).Count;
        }
    }

    public static class TerraformPlanner
    {
        /// Boustrophedon centres covering every point of a finite area at centre-to-centre spacing
        /// <paramref name="step"/>, never beyond <paramref name="margin"/> outside it.
        public static List<FarmPoint> Lattice(TerraformArea area, float step, FarmPoint from, int maxNodes, float margin = 0f)
        {
            var res = new List<FarmPoint>();
            if (!area.Finite || step <= 0.1f) return res;
            // Half-counts of steps each side of the centre. With HalfX 4, step 2 and no margin, hx
            // is 2, giving columns at -4, -2, 0, 2 and 4.
            int hx = (int)Math.Floor((area.HalfX + margin) / step);
            int hz = (int)Math.Floor((area.HalfZ + margin) / step);
            var rows = new List<List<FarmPoint>>();
            for (int k = -hz; k <= hz; ++k)
            {
                var row = new List<FarmPoint>();
                float z = area.CZ + k * step;
                for (int i = -hx; i <= hx; ++i)
                {
                    float x = area.CX + i * step;
                    // Points outside the area plus margin are dropped, and any row left empty is
                    // skipped, so rows[0][0] exists below.
                    if (!area.Contains(x, z, margin + 0.001f)) continue;
                    row.Add(new FarmPoint(x, 0f, z));
                }
                if (row.Count > 0) rows.Add(row);
            }
            if (rows.Count == 0) return res;

            // The walk begins on the end row closer to from in Z. A non-finite from leaves
            // firstLine false, which reverses the rows.
            bool firstLine = from.Finite && Math.Abs(from.Z - rows[0][0].Z) <= Math.Abs(from.Z - rows[rows.Count - 1][0].Z);
            if (!firstLine) rows.Reverse();
            bool boolFlat = from.Finite && Math.Abs(from.X - rows[0][0].X) <= Math.Abs(from.X - rows[0][rows[0].Count > 0 ? rows[0].Count - 1 : 0].X);
            for (int k = 0; k < rows.Count; ++k)
            {
                // Row 0 runs from the end of the row that is nearer to from in X, and each later
                // row runs the other way, so consecutive nodes stay one step apart.
                bool forward = (k % 2 == 0) == boolFlat;
                var row = rows[k];
                if (!forward) row = new List<FarmPoint>(System.Linq.Enumerable.Reverse(row));
                foreach (var p in row)
                {
                    // The cap cuts the walk in visiting order, keeping the part nearest the start.
                    if (res.Count >= maxNodes) return res;
                    res.Add(p);
                }
            }
            return res;
        }

        /// Only where the operation cannot already reach the target, so a flat field is a no-op.
        public static List<FarmPoint> LevelNodes(HeightGrid grid, TerraformArea area, float target,
                                                 float tolerance, float step, float opRadius, FarmPoint from, int maxNodes)
        {
            // The half-step margin lets centres sit just outside the area so its edges are
            // reached. LocalDeviation still counts only samples inside the area.
            var lattice = Lattice(area, step, from, int.MaxValue, step * 0.5f);
            var res = new List<FarmPoint>();
            // The judging radius is opRadius clamped to [0.75, 1.2] steps: step 2 with opRadius 3
            // gives 2.4, and opRadius 1 gives 1.5.
            float reach = Math.Max(step * 0.75f, Math.Min(opRadius, step * 1.2f));
            foreach (var c in lattice)
            {
                if (res.Count >= maxNodes) break;
                // Lattice order is kept, so the surviving nodes follow the same back-and-forth
                // walk.
                if (grid.LocalDeviation(area, c.X, c.Z, reach, target) > tolerance) res.Add(c);
            }
            return res;
        }

        public static List<FarmPoint> Cover(IReadOnlyList<FarmPoint> targets, float coverRadius,
                                            bool keepClear, FarmPoint clearOf, float clearRadius, int maxNodes)
        {
            var res = new List<FarmPoint>();
            // A little inside the reach, so a node covers what it says it covers.
            float reach = Math.Max(0.5f, coverRadius * 0.85f);
            foreach (var t in targets)
            {
                if (!t.Finite) continue;
                bool covered = false;
                // Greedy, in input order: a target within reach of an already chosen node, as
                // measured by Flat, adds nothing. Otherwise the target itself becomes a node.
                foreach (var n in res) if (n.Flat(t) <= reach) { covered = true; break; }
                if (covered) continue;
                if (keepClear && clearOf.Finite && t.Flat(clearOf) < clearRadius) continue;
                // The cap is checked only once a new node is needed, so targets that are already
                // covered are still skipped after the list is full.
                if (res.Count >= maxNodes) break;
                res.Add(t);
            }
            return res;
        }

        public static List<FarmPoint> Line(FarmPoint a, FarmPoint b, float step, int maxNodes)
        {
            var res = new List<FarmPoint>();
            if (!a.Finite || !b.Finite || step <= 0.1f) return res;
            float len = a.Flat(b);
            // The segments number ceil(len / step), at least one, giving n + 1 evenly spaced
            // points that include both ends. A length of 5 with step 2 gives 4 points 1.67 apart,
            // and equal endpoints give two identical points.
            int n = Math.Max(1, (int)Math.Ceiling(len / step));
            for (int k = 0; k <= n && res.Count < maxNodes; ++k)
            {
                float t = k / (float)n;
                res.Add(new FarmPoint(a.X + (b.X - a.X) * t, 0f, a.Z + (b.Z - a.Z) * t));
            }
            return res;
        }
    }

    /// What is known about the ground being levelled, measured over the area alone: the target is
    /// the median height, and the deviation and unreachable count are measured against it.
    public sealed class TerraformSitePlan
    {
        /// <summary>
        /// Set only once enough samples are known. With fewer than four, Known stays false, Reason
        /// is ZoneNotLoaded, and every measurement keeps its default.
        /// </summary>
        public bool NeedsLevel;
        public bool Feasible;
        public bool Known;
        public float Target;
        public float MaxGradient;
        public float Range;
        public float Deviation;
        public int Unreachable;
        public int Samples;
        public TerraformRefusal Reason;
    }

    public static class TerraformSite
    {
        /// The structure's footprint plus the margin, clamped to <paramref name="maxArea"/>.
        public static TerraformArea Footprint(float cx, float cz, float width, float depth, float margin, float maxArea, out bool shrunk)
        {
            // Each half-extent is half the size plus the margin, at least 0.5: width 6, depth 4
            // and margin 1 give half-extents 4 and 3, an 8 by 6 area of 48.
            var raw = new TerraformArea(cx, cz, Math.Max(0.5f, width / 2f + margin), Math.Max(0.5f, depth / 2f + margin), false);
            return raw.Clamp(Math.Max(TerraformRules.MinArea, maxArea), out shrunk);
        }

        public static TerraformSitePlan Plan(HeightGrid grid, TerraformArea area, float slopeLimit)
        {
            var p = new TerraformSitePlan();
            p.Samples = grid.KnownCount(area);
            if (p.Samples < 4) { p.Reason = TerraformRefusal.ZoneNotLoaded; return p; }
            p.Known = true;
            p.MaxGradient = grid.MaxGradient(area);
            p.Range = grid.Range(area);
            // The median, not the mean, so a few spikes or pits do not drag the target height.
            p.Target = grid.Median(area);
            p.Deviation = grid.MaxDeviation(area, p.Target);
            p.Unreachable = grid.Unreachable(area, p.Target);
            // Allow up to a quarter of the area to be out of reach rather than refusing a field
            // that is otherwise fine.
            p.NeedsLevel = p.MaxGradient > slopeLimit || (p.Deviation > 0.25f && p.Range > 0.5f);
            // Example: with 40 samples, 10 unreachable passes because 40 <= 40, while 11 fails
            // because 44 > 40. NeedsLevel is still computed when the plan is infeasible.
            p.Feasible = p.Unreachable * 4 <= p.Samples;
            if (!p.Feasible) p.Reason = TerraformRefusal.TooSteep;
            return p;
        }

        public static TerraformOrder Order(TerraformArea area, FarmPoint origin, bool needsReturn, float slopeLimit, int maxSteps)
        {
            // LevelFirst, Targets, KeepClear and the path points are left at their defaults in an
            // order built here.
            return new TerraformOrder { Kind = TerraformOpKind.Level, Area = area, Origin = origin,
                NeedsReturn = needsReturn, SlopeLimit = slopeLimit, MaxSteps = maxSteps };
        }
    }

    public readonly struct TerraformNpcFacts
    {
        public readonly FarmPoint Position;
        public readonly bool Dead;
        public readonly bool Danger;
        public readonly bool Locked;
        public readonly bool OwnerOk;
        public readonly bool Night;
        public TerraformNpcFacts(FarmPoint position, bool dead, bool danger, bool locked, bool ownerOk, bool night)
        {
            Position = position; Dead = dead; Danger = danger; Locked = locked; OwnerOk = ownerOk; Night = night;
        }
    }

    public readonly struct TerraformPlaceResult
    {
        public readonly TerraformPlaceState State;
        public readonly TerraformRefusal Reason;
        public TerraformPlaceResult(TerraformPlaceState state, TerraformRefusal reason) { State = state; Reason = reason; }
        public static TerraformPlaceResult Placed() { return new TerraformPlaceResult(TerraformPlaceState.Placed, TerraformRefusal.None); }
        public static TerraformPlaceResult Refused(TerraformRefusal reason) { return new TerraformPlaceResult(TerraformPlaceState.Refused, reason); }
        public static TerraformPlaceResult Fault(TerraformRefusal reason) { return new TerraformPlaceResult(TerraformPlaceState.Fault, reason); }
    }

    /// One task's whole intent: what kind of work, over what, and its bounds.
    public sealed class TerraformOrder
    {
        /// <summary>
        /// A new order defaults to leveling with the default slope and step limits, so an
        /// initializer needs to set only what differs.
        /// </summary>
        public TerraformOpKind Kind = TerraformOpKind.Level;
        public TerraformArea Area;
        public FarmPoint Origin;
        public bool NeedsReturn;
        public bool LevelFirst;
        public IReadOnlyList<FarmPoint> Targets;
        public bool KeepClear;
        public FarmPoint ClearOf;
        public float SlopeLimit = TerraformRules.DefaultSlope;
        public int MaxSteps = TerraformRules.DefaultSteps;
        public bool StopAtNight;
        public FarmPoint PathFrom;
        public FarmPoint PathTo;
    }
}
