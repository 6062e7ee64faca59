using System;
using System.Collections.Generic;

// Ore dowsing arithmetic: ping periods, vein fixes, sweep points and dig
// strikes, computed without any game objects.
namespace Altarex.Valheim.LivingCompanion.Core
{
/// Range and ping period limits of a finder.
public struct FinderSpec
{
    public float Range;
    public float CloseSeconds;
    public float DistantSeconds;
    public static FinderSpec Stock => new FinderSpec
    {
        Range = 20f, CloseSeconds = 1f, DistantSeconds = 5f
    };
    /// <summary>
    /// The 0.05 s gap keeps the period span positive, and DistanceOf divides by it.
    /// </summary>
    public bool Valid =>
        Range > 0.5f && Range < 1000f &&
        CloseSeconds > 0f &&
        DistantSeconds > CloseSeconds + 0.05f &&
        DistantSeconds < 120f;
}

public readonly struct PingRing
{
    public readonly double X;
    public readonly double Z;
    public readonly double Distance;
    public readonly double Error;
    public PingRing(double x, double z, double distance, double error)
    {
        X = x;
        Z = z;
        Distance = distance;
        Error = error;
    }
}

public readonly struct VeinFix
{
    public readonly bool Ok;
    public readonly double X;
    public readonly double Z;
    public readonly double Rms;
    public readonly bool Mirrored;
    public readonly double AltX;
    public readonly double AltZ;
    public readonly int Used;
    public VeinFix(
        bool ok, double x, double z, double rms, bool mirrored,
        double altX, double altZ, int used)
    {
        Ok = ok;
        X = x;
        Z = z;
        Rms = rms;
        Mirrored = mirrored;
        AltX = altX;
        AltZ = altZ;
        Used = used;
    }
    public static VeinFix None =>
        new VeinFix(false, 0, 0, double.PositiveInfinity, false, 0, 0, 0);
}

public readonly struct SweepPoint
{
    public readonly double X;
    public readonly double Z;
    public SweepPoint(double x, double z)
    {
        X = x;
        Z = z;
    }
}

public readonly struct DigStrike
{
    public readonly double X;
    public readonly double Z;
    public readonly double StandX;
    public readonly double StandZ;
    public readonly double Depth;
    public readonly int Layer;
    public readonly bool Ramp;
    public DigStrike(
        double x, double z, double standX, double standZ,
        double depth, int layer, bool ramp)
    {
        X = x;
        Z = z;
        StandX = standX;
        StandZ = standZ;
        Depth = depth;
        Layer = layer;
        Ramp = ramp;
    }
}

public static class SilverDowsingRules
{
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// Horizontal distance as a fraction of Range, clamped to 0..1.
    public static double Fraction(in FinderSpec s, double distanceXZ) =>
        Math.Max(0, Math.Min(1, distanceXZ / s.Range));

    /// Ping period interpolated linearly between close and distant seconds.
    public static double Period(in FinderSpec s, double distanceXZ) =>
        s.CloseSeconds + (s.DistantSeconds - s.CloseSeconds) * Fraction(s, distanceXZ);

    /// Speed class of the ping: under a fifth of Range is near, under three
    /// fifths medium, else far.
    public static PingBand Band(in FinderSpec s, double distanceXZ)
    {
        // With Range 20, a distance of 5 gives 0.25, which is Medium.
        float f = (float)Fraction(s, distanceXZ);
        return f < 0.2f ? PingBand.Near : f < 0.6f ? PingBand.Medium : PingBand.Far;
    }

    /// Invert one observed ping period, allowing up to one frame of delay.
    /// A range of s.Range or greater proves only a lower bound, so the result
    /// is false and no distance is known.
    public static bool DistanceOf(
        in FinderSpec s, double period, double frame,
        out double distance, out double error)
    {
        distance = error = 0;
        if (!s.Valid || !Finite(period) || !Finite(frame) ||
            frame < 0 || frame > 0.25)
        {
            return false;
        }
        double span = s.DistantSeconds - s.CloseSeconds;
        // Accepts Close..Distant+frame with 1e-6 of slack. Anything outside cannot come from this
        // finder.
        if (period < s.CloseSeconds - 0.000001 ||
            period > s.DistantSeconds + frame + 0.000001)
        {
            return false;
        }
        // early assumes no delay and late a full frame. Stock, period 3.1, frame 0.1: early 10.5,
        // late 10, distance 10.25, error 0.3.
        double early = Math.Max(0, Math.Min(s.Range, ((period - s.CloseSeconds) / span) * s.Range));
        double late = Math.Max(0, Math.Min(s.Range, ((period - frame - s.CloseSeconds) / span) * s.Range));
        distance = (early + late) / 2;
        error = (early - late) / 2 + 0.05;
        // False when the no-delay bound is clamped to Range. distance and error are still written.
        return early < s.Range - 0.000001;
    }

    /// Horizontal reach of a Range sphere with a six meter height term. At or
    /// below six meters of Range the reach is half Range instead.
    public static double Reach(in FinderSpec s)
    {
        const double height = 6;
        // For Range 20 this gives √(400−36) ≈ 19.08.
        return s.Range > height ? Math.Sqrt(s.Range * s.Range - height * height) : s.Range * 0.5;
    }

    /// Weighted least-squares fix of the point whose distances best match at
    /// least three rings. Ring centers spread less than a meter give None.
    /// Nearly collinear centers give two mirror candidates; the better one is
    /// returned first and the fix is Mirrored when they cannot be told apart.
    public static VeinFix Fix(IReadOnlyList<PingRing> rings)
    {
        if (rings == null)
            return VeinFix.None;
        List<PingRing> use = new List<PingRing>();
        foreach (PingRing r in rings)
        {
            if (Finite(r.X) && Finite(r.Z) && Finite(r.Distance) && r.Distance >= 0)
                use.Add(r);
        }
        // Fewer than three usable rings cannot fix a point in the plane.
        if (use.Count < 3)
            return VeinFix.None;

        double cx = 0, cz = 0;
        foreach (PingRing r in use) { cx += r.X; cz += r.Z; }
        cx /= use.Count; cz /= use.Count;
        double sxx = 0, szz = 0, sxz = 0;
        foreach (PingRing r in use)
        {
            double x = r.X - cx, z = r.Z - cz;
            sxx += x * x; szz += z * z; sxz += x * z;
        }
        sxx /= use.Count; szz /= use.Count; sxz /= use.Count;
        double trace = sxx + szz;
        // Eigenvalues of the center covariance. eig0 is the spread along the main axis, measured
        // in m².
        double disc = Math.Sqrt(Math.Max(0, trace * trace / 4 - (sxx * szz - sxz * sxz)));
        double eig0 = trace / 2 + disc;
        if (Math.Sqrt(Math.Max(0, eig0)) < 1.0)
            return VeinFix.None;
        double vx, vz;
        if (Math.Abs(sxz) > 1e-12)
        {
            // Eigenvector for eig0. When sxz is zero the axes already are the eigenvectors.
            vx = eig0 - szz; vz = sxz;
        }
        else if (sxx >= szz)
        {
            vx = 1; vz = 0;
        }
        else
        {
            vx = 0; vz = 1;
        }
        double len = Math.Sqrt(vx * vx + vz * vz);
        vx /= len;
        vz /= len;
        double px = -vz, pz = vx;
        // Under 0.5 m of spread across the main axis, the centers act as a line and cannot tell
        // its two sides apart.
        bool mirror = Math.Sqrt(Math.Max(0, trace / 2 - disc)) < 0.5;
        double dist;

        double x0 = 0, z0 = 0, x1 = 0, z1 = 0;
        if (mirror)
        {
            // Centers lie almost on one line: fit the offset along that line
            // and the squared distance from it, giving two mirrored points.
            double sa = 0, sb = 0, sc = 0, sy = 0, sz = 0;
            foreach (PingRing r in use)
            {
                double u = (r.X - cx) * vx + (r.Z - cz) * vz;
                // Weight 4 at zero error and 2 at 0.5 m error.
                double w = 1 / (0.25 + r.Error * r.Error);
                // With q the offset along the line and s2 = q²+h², d² − u² = −2u·q + s2, which is
                // linear in q and s2.
                double y = r.Distance * r.Distance - u * u;
                double a = -2 * u;
                sa += w * a * a;
                sb += w * a;
                sc += w;
                sy += w * a * y;
                sz += w * y;
            }
            double det = sa * sc - sb * sb;
            if (Math.Abs(det) < 1e-9)
                return VeinFix.None;
            double q = (sy * sc - sz * sb) / det;
            double s2 = (sa * sz - sb * sy) / det;
            // h is the distance off the line. A negative s2−q² is clamped, so both candidates fall
            // on the line.
            double r0 = Math.Sqrt(Math.Max(0, s2 - q * q));
            x0 = cx + q * vx + r0 * px; z0 = cz + q * vz + r0 * pz;
            x1 = cx + q * vx - r0 * px; z1 = cz + q * vz - r0 * pz;
            // Polish both candidates against the ring distances.
            Refine(use, ref x0, ref z0);
            Refine(use, ref x1, ref z1);
            double r0rms = Rms(use, x0, z0), r1rms = Rms(use, x1, z1);
            // Ambiguous only if the candidates are over 1.5 m apart and their RMS values differ by
            // less than 0.25.
            bool ambiguous = Math.Abs(r0) > 0.75 && Math.Abs(r0rms - r1rms) < 0.25;
            if (!ambiguous && r1rms < r0rms)
            {
                double tx = x0; x0 = x1; x1 = tx;
                double tz = z0; z0 = z1; z1 = tz;
            }
            dist = Math.Min(r0rms, r1rms);
            // The fix is Ok when the better RMS is at most 1.5 m.
            return new VeinFix(dist <= 1.5, x0, z0, dist, ambiguous, x1, z1, use.Count);
        }
        else
        {
            // Subtracting the mean of x²+z²−d² cancels the unknown point's own x²+z², leaving a
            // linear system.
            double kt = 0;
            foreach (PingRing r in use)
                kt += r.X * r.X + r.Z * r.Z - r.Distance * r.Distance;
            kt /= use.Count;
            double aa = 0, ab = 0, bb = 0, ay = 0, bz = 0;
            foreach (PingRing r in use)
            {
                double w = 1 / (0.25 + r.Error * r.Error);
                double a = 2 * (r.X - cx), b = 2 * (r.Z - cz);
                double y = r.X * r.X + r.Z * r.Z - r.Distance * r.Distance - kt;
                aa += w * a * a; ab += w * a * b; bb += w * b * b;
                ay += w * a * y; bz += w * b * y;
            }
            double det = aa * bb - ab * ab;
            if (Math.Abs(det) < 1e-9)
                return VeinFix.None;
            x0 = (ay * bb - bz * ab) / det; z0 = (aa * bz - ab * ay) / det;
        }
        Refine(use, ref x0, ref z0);
        dist = Rms(use, x0, z0);
        return Finite(x0) && Finite(z0)
            ? new VeinFix(dist <= 1.5, x0, z0, dist, false, 0, 0, use.Count)
            : VeinFix.None;
    }

    private static void Refine(List<PingRing> use, ref double x, ref double z)
    {
        // Gauss-Newton on the ring distances. Each pass moves at most 5 m, and the loop stops
        // after 12 passes or a step under 0.0001.
        for (int pass = 0; pass < 12; pass++)
        {
            double sxx = 0, sxz = 0, szz = 0, bx = 0, bz = 0;
            foreach (PingRing r in use)
            {
                double dx = x - r.X, dz = z - r.Z;
                double d = Math.Sqrt(dx * dx + dz * dz);
                // A point on a ring center has no distance gradient, so that ring is skipped.
                if (d < 1e-6)
                    continue;
                double w = 1 / (0.25 + r.Error * r.Error);
                double e = d - r.Distance;
                double gx = dx / d, gz = dz / d;
                sxx += w * gx * gx; sxz += w * gx * gz; szz += w * gz * gz;
                bx += w * gx * e; bz += w * gz * e;
            }
            double det = sxx * szz - sxz * sxz;
            if (Math.Abs(det) < 1e-9)
                return;
            double sx = (bx * szz - bz * sxz) / det;
            double sz = (sxx * bz - sxz * bx) / det;
            double n = Math.Sqrt(sx * sx + sz * sz);
            if (n > 5)
            {
                sx *= 5 / n; sz *= 5 / n;
            }
            x = x - sx;
            z = z - sz;
            if (n < 0.0001)
                return;
        }
    }

    public static double Rms(
        IReadOnlyList<PingRing> rings, double x, double z)
    {
        if (rings == null || rings.Count == 0)
            return double.PositiveInfinity;
        double s = 0;
        foreach (PingRing r in rings)
        {
            double dx = x - r.X, dz = z - r.Z;
            double e = Math.Sqrt(dx * dx + dz * dz) - r.Distance;
            s += e * e;
        }
        // Unweighted, over every ring given, including ones Fix would filter out.
        return Math.Sqrt(s / rings.Count);
    }

    /// Square spiral of sweep points around the start, turned to the heading.
    /// It stops once the covered square plus the sweep reach spans the radius
    /// (at most 192 m) or after 64 points.
    public static List<SweepPoint> Sweep(
        double startX, double startZ, in FinderSpec s,
        double radius = 192, double headingX = 1, double headingZ = 0)
    {
        List<SweepPoint> output = new List<SweepPoint>();
        if (!Finite(startX) || !Finite(startZ) || !s.Valid)
            return output;
        // A non-finite radius uses 192.
        radius = Finite(radius) ? Math.Max(0, Math.Min(192, radius)) : 192;
        const int maxPoints = 64;
        double spacing = LaneSpacing(s);
        double reach = SweepReach(s, 4);
        double headingLength = Math.Sqrt(headingX * headingX + headingZ * headingZ);
        double hx = headingLength > 0.000001 && Finite(headingLength) ? headingX / headingLength : 1;
        double hz = headingLength > 0.000001 && Finite(headingLength) ? headingZ / headingLength : 0;
        double x = 0, z = 0, dx = 1, dz = 0;
        double minX = 0, maxX = 0, minZ = 0, maxZ = 0;
        for (int i = 1; output.Count < maxPoints; i++)
        {
            // Smallest half-width covered on any side of the start.
            double coverage = Math.Min(Math.Min(-minX, maxX), Math.Min(-minZ, maxZ));
            if (coverage - spacing + reach >= radius)
                break;
            // Integer division gives legs of 1, 1, 2, 2, 3, 3 … spacings, turning left 90° after
            // each point.
            double step = ((i + 1) / 2) * spacing;
            x += dx * step;
            z += dz * step;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            // Local +X maps onto the heading. A zero or non-finite heading uses world +X.
            output.Add(new SweepPoint(
                startX + x * hx - z * hz,
                startZ + x * hz + z * hx));
            double old = dx;
            dx = -dz;
            dz = old;
        }
        return output;
    }

    /// Reach left after moving at the given speed for half the distant period
    /// plus half a second, never below a fifth of the nominal reach.
    public static double SweepReach(in FinderSpec s, double speed = 4)
    {
        double nominal = Reach(s);
        if (!Finite(speed) || speed <= 0)
            return nominal;
        // Stock at speed 4: moved 12, reach √(364−144) ≈ 14.83.
        double moved = speed * (s.DistantSeconds + 1) / 2;
        return Math.Max(nominal * 0.2, Math.Sqrt(Math.Max(0, nominal * nominal - moved * moved)));
    }

    /// <summary>
    /// Stock spacing is 2·14.83·0.9 ≈ 26.7 m.
    /// </summary>
    public static double LaneSpacing(in FinderSpec s) => Math.Max(
        4,
        2 * SweepReach(s) * 0.9);

    /// Three probe points along and beside the heading, stepped by 35% of the
    /// first distance, clamped to 3..6 m.
    public static List<SweepPoint> ProbeLegs(
        double x, double z, double headingX, double headingZ, double firstDistance)
    {
        List<SweepPoint> output = new List<SweepPoint>();
        if (!Finite(x) || !Finite(z))
            return output;
        double length = Math.Sqrt(headingX * headingX + headingZ * headingZ);
        double hx = length > 0.000001 && Finite(length) ? headingX / length : 1;
        double hz = length > 0.000001 && Finite(length) ? headingZ / length : 0;
        // A first distance of 10 gives 3.5, 30 gives 6 and 4 gives 3. A non-finite value uses 6.
        double step = Finite(firstDistance)
            ? Math.Max(
                3,
                Math.Min(6, firstDistance * 0.35))
            : 6;
        double cx = x + hx * step, cz = z + hz * step;
        output.Add(new SweepPoint(cx, cz));
        // Left is the heading turned 90°. The three points are ahead, ahead-left and left.
        output.Add(new SweepPoint(cx - hz * step, cz + hx * step));
        output.Add(new SweepPoint(x - hz * step, z + hx * step));
        return output;
    }

    /// <summary>
    /// Three quarters of the way from the alternate toward the primary candidate.
    /// </summary>
    public static SweepPoint MirrorStep(in VeinFix fix) => new SweepPoint(
        (fix.X + fix.AltX) / 2 + (fix.X - fix.AltX) * 0.25,
        (fix.Z + fix.AltZ) / 2 + (fix.Z - fix.AltZ) * 0.25);

    /// Strikes for each depth layer: the vein, behind it, both sides and in
    /// front, each 1.4 m away, then a ramp of shallower strikes outward.
    /// At most 400 strikes are returned.
    public static List<DigStrike> DigPlan(
        double veinX, double veinZ, double outX, double outZ,
        double step = 0.5,
        double maxDepth = 4)
    {
        List<DigStrike> output = new List<DigStrike>();
        if (!Finite(veinX) || !Finite(veinZ))
            return output;
        // Step ends up in 0.1..2, and maxDepth in (0, 7.5] with 4 as the default.
        if (!Finite(step) || step < 0.1)
            step = 0.5;
        step = Math.Min(step, 2);
        if (!Finite(maxDepth) || maxDepth <= 0)
            maxDepth = 4;
        maxDepth = Math.Min(maxDepth, 7.5);
        double ox = outX - veinX, oz = outZ - veinZ;
        double olen = Math.Sqrt(ox * ox + oz * oz);
        // If the out point sits on the vein, outward defaults to +X.
        double outward_x = Finite(olen) && olen > 0.001 ? ox / olen : 1;
        double outward_z = Finite(olen) && olen > 0.001 ? oz / olen : 0;
        double lx = -outward_z, lz = outward_x;
        // The epsilon keeps exact multiples from adding a layer, so 4 / 0.5 gives 8 layers.
        int layers = (int)Math.Ceiling(
            maxDepth / step - 1e-9);
        // The cap is checked only per layer, so the last layer can overrun and is trimmed below.
        for (int layer = 1; layer <= layers && output.Count < 400; layer++)
        {
            // The last layer is capped. maxDepth 1.2 with step 0.5 gives 0.5, 1.0 and 1.2.
            double depth = Math.Min(maxDepth, layer * step);
            Add(output, veinX, veinZ, outward_x, outward_z, depth, layer, false);
            Add(output, veinX - outward_x * 1.4, veinZ - outward_z * 1.4, outward_x, outward_z, depth, layer, false);
            Add(output, veinX + lx * 1.4, veinZ + lz * 1.4, outward_x, outward_z, depth, layer, false);
            Add(output, veinX - lx * 1.4, veinZ - lz * 1.4, outward_x, outward_z, depth, layer, false);
            Add(output, veinX + outward_x * 1.4, veinZ + outward_z * 1.4, outward_x, outward_z, depth, layer, false);
            // Ramp strikes outward, 1.2 m apart and 0.7 m shallower per meter,
            // until they would be shallower than half a step.
            for (int round = 1; ; round++)
            {
                double margin = 1.4 + round * 1.2;
                // Each round is 0.84 m shallower. At depth 2.0 and step 0.5 that gives 1.16 and
                // 0.32, then stops.
                double ramped_depth = depth - (margin - 1.4) * 0.7;
                if (ramped_depth < step * 0.5 - 1e-9)
                    break;
                Add(output, veinX + outward_x * margin, veinZ + outward_z * margin, outward_x, outward_z, Math.Round(ramped_depth, 3), layer, true);
            }
        }
        if (output.Count > 400)
            output.RemoveRange(400, output.Count - 400);
        return output;
    }

    private static void Add(
        List<DigStrike> list, double x, double z,
        double ox, double oz, double depth, int layer, bool ramp)
    {
        // Stand 1.4 m outward of the strike point.
        list.Add(new DigStrike(
            x, z, x + ox * 1.4, z + oz * 1.4, depth, layer, ramp));
    }

    // True once the ground has come down to the target depth, within a
    // tolerance of a quarter step (at least 5 cm).
    public static bool Reached(
        double originalY, double groundY, double depth, double step) =>
        Finite(originalY) && Finite(groundY) &&
        groundY <= originalY - depth + Math.Max(0.05, step * 0.25);

    public static double Distance(
        double ax, double az, double bx, double bz)
    {
        double dx = ax - bx, dz = az - bz;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}

public struct DowsingAction
{
    public DowsingActionKind Kind;
    public double X;
    public double Z;
    public double StandX;
    public double StandZ;
    public double Depth;
    public double TargetY;
    public double Stop;
    public double Speed;
    public bool NoPortal;
    public int Units;
    public string TextKey;
    public object[] Args;
    /// <summary>
    /// Args is never null from Of, so callers can read it without a null check.
    /// </summary>
    public static DowsingAction Of(DowsingActionKind kind) =>
        new DowsingAction { Kind = kind, TextKey = "", Args = Array.Empty<object>() };
}

}
