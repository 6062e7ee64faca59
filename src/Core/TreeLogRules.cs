namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;

/// <summary>
/// Rules for logs already on the ground: where to stand to work one, who must be clear of it, and
/// the order logs are worked in. Inputs are parallel lists and plain floats, and results are
/// indices into them.
/// </summary>
public static class TreeLogRules
{
    public const float BelowTolerance = 0.5f;

    // How close a person must get to the log's path before the keeper
    // pauses for them, on top of the log's own radius.
    public const float PersonMargin = 0.8f;

    public const float EndMargin = 1f;

    // How far ahead of the log the fall line is walked when looking for people.
    public const float PushReach = 2.5f;

    /// <summary>
    /// Bounds the log radius PersonInZone works with; a non-finite radius counts as MinRadius.
    /// </summary>
    public const float MinRadius = 0.3f;
    public const float MaxRadius = 2f;

    private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    // A rolled log keeps rolling downhill until it comes to rest, so a
    // position is unsafe while it lies along that run rather than only
    // beside the start piece.
    public static bool InRollPath(float logX, float logZ, float axisX, float axisZ,
        float halfLength, float downX, float downZ, float slopeDegrees,
        float standX, float standZ)
    {
        // slopeDegrees is not checked here because RollMargin already turns a non-finite slope
        // into zero.
        if (!Fin(logX) || !Fin(logZ) || !Fin(axisX) || !Fin(axisZ) || !Fin(halfLength)
            || !Fin(downX) || !Fin(downZ) || !Fin(standX) || !Fin(standZ)) return false;
        // A log on a slope too shallow to roll has no strip.
        var margin = TreeSafetyRules.RollMargin(slopeDegrees);
        // Written as !(margin > 0) so a NaN margin also means no strip.
        if (!(margin > 0f)) return false;
        var offX = standX - logX;
        var offZ = standZ - logZ;
        // Distance along the run, clamped to the log's own length: a point off
        // to the side and only past the tip end is nearest the tip, not on the
        // axis outside it.
        var along = offX * axisX + offZ * axisZ;
        // A negative half-length shrinks the log to its centre point.
        var half = System.Math.Max(0f, halfLength);
        if (along < -half) along = -half;
        else if (along > half) along = half;
        var nearX = offX - axisX * along;
        var nearZ = offZ - axisZ * along;
        // Too far off the axis to be caught, or on its uphill side.
        if ((float)System.Math.Sqrt(nearX * nearX + nearZ * nearZ) > margin + 1.6f + 0.4f) return false;
        // The offset must lie more than 0.5 along the down vector, so a point right on the axis
        // line or just beside it is not counted as in the path.
        return nearX * downX + nearZ * downZ > 0.5f;
    }

    // Stands a log may be worked from: usable, finite and off the roll path,
    // level ones first, then the least turn from the current bearing, ties
    // in input order, so the answer never flips between calls on the same inputs.
    public static List<int> OrderStands(
        float logX, float logZ, float axisX, float axisZ, float halfLength,
        float logGround, float downX, float downZ, float slopeDegrees,
        float currentBearing,
        IReadOnlyList<float> standX, IReadOnlyList<float> standZ,
        IReadOnlyList<float> ground, IReadOnlyList<bool> usable)
    {
        var order = new List<int>();
        if (standX == null || standZ == null || ground == null || usable == null) return order;
        if (!Fin(logX) || !Fin(logZ) || !Fin(logGround) || !Fin(currentBearing)) return order;
        // Only the indices all four lists share are read; extra entries in a longer list are
        // ignored.
        var n = System.Math.Min(System.Math.Min(standX.Count, standZ.Count),
            System.Math.Min(ground.Count, usable.Count));
        for (var i = 0; i < n; i++)
        {
            if (!usable[i] || !Fin(standX[i]) || !Fin(standZ[i]) || !Fin(ground[i])) continue;
            if (InRollPath(logX, logZ, axisX, axisZ, halfLength, downX, downZ,
                slopeDegrees, standX[i], standZ[i])) continue;
            order.Add(i);
        }
        // Only finite entries reach the sort, so no comparison here sees NaN.
        order.Sort((a, b) =>
        {
            var ca = Class(ground[a], logGround).CompareTo(Class(ground[b], logGround));
            if (ca != 0) return ca;
            var da = Turn(
                TreeSafetyRules.BearingOf(logX, logZ, standX[a], standZ[a]), currentBearing)
                .CompareTo(Turn(
                TreeSafetyRules.BearingOf(logX, logZ, standX[b], standZ[b]), currentBearing));
            return da != 0 ? da : a.CompareTo(b);
        });
        return order;
    }

    // How close a point is to a log's axis segment, which reaches halfLength
    // to each side of the centre. Without a usable axis it is the distance to
    // the centre.
    public static float DistanceToAxis(float cx, float cz, float axisX, float axisZ, float halfLength,
        float px, float pz)
    {
        if (!(Fin(cx) && Fin(cz) && Fin(px) && Fin(pz))) return float.PositiveInfinity;
        var offX = px - cx;
        var offZ = pz - cz;
        var len = Fin(axisX) && Fin(axisZ) ? (float)System.Math.Sqrt(axisX * axisX + axisZ * axisZ) : 0f;
        // A zero or non-finite axis has no direction, so the log is measured as a point.
        if (!(len > 0.001f))
            return (float)System.Math.Sqrt(offX * offX + offZ * offZ);
        var ux = axisX / len;
        var uz = axisZ / len;
        var h = Fin(halfLength) && halfLength > 0f ? halfLength : 0f;
        // Example: axis (1, 0), half-length 2, offset (5, 1): along clamps to 2, leaving (3, 1), a
        // distance of about 3.16.
        var along = offX * ux + offZ * uz;
        if (along < -h) along = -h;
        else if (along > h) along = h;
        var nearX = offX - ux * along;
        var nearZ = offZ - uz * along;
        return (float)System.Math.Sqrt(nearX * nearX + nearZ * nearZ);
    }

    // Whether a point is close enough to the log that it could catch whoever
    // is there: beside the log itself, beside the log pushed ahead along the
    // strike's fall line, or in the downhill roll strip.
    public static bool PersonInZone(float logX, float logZ, float axisX, float axisZ,
        float halfLength, float radius,
        float downX, float downZ, float slopeDegrees,
        float strikeX, float strikeZ,
        float px, float pz)
    {
        if (!Fin(logX) || !Fin(logZ) || !Fin(px) || !Fin(pz)) return false;
        // Clamped to MinRadius..MaxRadius. Example: radius 0.5 gives a reach of 1.9.
        var r = !Fin(radius) || radius < MinRadius ? MinRadius : radius > MaxRadius ? MaxRadius : radius;
        var h = Fin(halfLength) && halfLength > 0f ? halfLength : 0f;
        // The log's radius, the person margin and a little more.
        var stripReach = r + PersonMargin + 0.6f;
        // The segment is stretched one metre past each end, so someone just off the tip is still
        // caught.
        if (DistanceToAxis(logX, logZ, axisX, axisZ, h + 1f, px, pz) <= stripReach) return true;
        // The log pushed ahead along the fall line, in three steps.
        if (TreeSafetyRules.FallDirection(strikeX, strikeZ, logX, logZ, out var dx, out var dz))
            for (var k = 1; k <= 3; k++)
            {
                // Steps of about 0.83, 1.67 and 2.5 metres. When the strike and the log share a
                // position there is no fall line and these steps are skipped.
                var d = PushReach * k / 3f;
                if (DistanceToAxis(logX + dx * d, logZ + dz * d, axisX, axisZ, h + 1f, px, pz)
                    <= stripReach) return true;
            }
        // The downhill roll along the axis.
        if (InRollPath(logX, logZ, axisX, axisZ, h, downX, downZ, slopeDegrees, px, pz))
            return true;
        return false;
    }

    // The first person, in list order, who is within the log's zone; -1 when
    // nobody is.
    public static int FirstPersonInZone(float logX, float logZ, float axisX, float axisZ,
        float halfLength, float radius,
        float downX, float downZ, float slopeDegrees,
        float strikeX, float strikeZ,
        IReadOnlyList<float> x, IReadOnlyList<float> z)
    {
        // Null lists mean nobody to check.
        if (x == null || z == null) return -1;
        var n = System.Math.Min(x.Count, z.Count);
        for (var i = 0; i < n; i++)
            if (PersonInZone(logX, logZ, axisX, axisZ, halfLength, radius,
                        downX, downZ, slopeDegrees, strikeX, strikeZ, x[i], z[i]))
                return i;
        return -1;
    }

    // The same ordering, leaving out every stand whose strike would put a
    // person in the log's zone.
    public static List<int> OrderStands(float logX, float logZ, float axisX, float axisZ,
        float halfLength, float logGround, float downX, float downZ, float slopeDegrees,
        float currentBearing,
        IReadOnlyList<float> standX, IReadOnlyList<float> standZ,
        IReadOnlyList<float> ground, IReadOnlyList<bool> usable,
        float radius,
        IReadOnlyList<float> personX, IReadOnlyList<float> personZ)
    {
        // The people test runs after the usual filtering and sorting, so the stands that survive
        // keep their order.
        var order = OrderStands(logX, logZ, axisX, axisZ, halfLength, logGround,
            downX, downZ, slopeDegrees, currentBearing,
            standX, standZ, ground, usable);
        // With no people lists there is nothing to exclude.
        if (personX == null || personZ == null || order.Count == 0) return order;
        // Each stand is taken as the strike point, so the push is tested along the line from that
        // stand through the log.
        order.RemoveAll(i =>
            FirstPersonInZone(logX, logZ, axisX, axisZ, halfLength, radius,
                downX, downZ, slopeDegrees, standX[i], standZ[i],
                personX, personZ) >= 0);
        return order;
    }

    /// <summary>
    /// Ground lower than the log by more than LevelTolerance ranks 1. Written with ! so a NaN
    /// ground would also rank lower.
    /// </summary>
    private static int Class(float ground, float logGround)
        => !(ground >= logGround - TreeSafetyRules.LevelTolerance) ? 1 : 0;

    // Both in 0..360, as in TreeSafetyRules.Turn.
    private static float Turn(float a, float b)
    {
        // Example: 350 against 10 gives 340, folded to a 20 degree turn.
        var d = System.Math.Abs(((a - b) % 360f));
        return d > 180f ? 360f - d : d;
    }

    // The order logs are worked in: pieces still moving are skipped; on a
    // slope steep enough to roll, lower pieces come first, otherwise the
    // nearest, ties by id.
    public static List<int> WorkOrder(float slopeDegrees,
        IReadOnlyList<float> ground, IReadOnlyList<float> distance,
        IReadOnlyList<int> id, IReadOnlyList<bool> moving)
    {
        var order = new List<int>();
        // moving may be null; it is not required here.
        if (ground == null || distance == null || id == null) return order;
        var n = System.Math.Min(System.Math.Min(ground.Count, distance.Count), id.Count);
        for (var i = 0; i < n; i++)
        {
            // A missing or short moving list means those pieces count as still.
            if (moving != null && i < moving.Count && moving[i]) continue;
            if (!Fin(ground[i]) || !Fin(distance[i])) continue;
            order.Add(i);
        }
        // Below RollMinSlopeDegrees, or with no finite slope, height plays no part.
        var steep = Fin(slopeDegrees) && slopeDegrees >= TreeSafetyRules.RollMinSlopeDegrees;
        order.Sort((a, b) =>
        {
            if (steep)
            {
                var cls = System.Math.Floor(ground[a] / 0.15f).CompareTo(System.Math.Floor(ground[b] / 0.15f));
                // Heights in the same 0.15 metre band count as one level and fall through to
                // distance, then id.
                if (cls != 0) return cls;
            }
            var c = distance[a].CompareTo(distance[b]);
            return c != 0 ? c : id[a].CompareTo(id[b]);
        });
        return order;
    }
}
