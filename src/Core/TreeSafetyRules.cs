namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;

// Where the keeper may work a tree from: outside the cone a felled body falls
// into along the strike's heading, and outside the path a log rolls down on
// a slope.
public static class TreeSafetyRules
{
    // Half of the opening angle of the fall cone.
    public const float HalfAngleDegrees = 30f;

    // How wide a body is thrown even at very short range.
    public const float MinHalfWidth = 1.6f;

    // Slack along the heading that counts as inside the body: a few steps.
    public const float LengthMargin = 2.5f;

    // Used when the measured height is missing or senseless.
    public const float DefaultLength = 16f;

    // The smallest and largest fall length the height can translate to.
    public const float MinLength = 4f;
    public const float MaxLength = 40f;

    // How steep the slope must be before a log is taken to roll, and the
    // largest margin a roll ever adds.
    public const float RollMinSlopeDegrees = 6f;
    public const float RollMaxMargin = 12f;

    // How far below the tree's own ground a place may sit and still count as
    // level with it.
    public const float LevelTolerance = 0.15f;

    // A safe spot is kept this far clear of the cone rather than standing on
    // its edge.
    public const float BodyRadius = 0.4f;

    // The direction a felled body travels: from the strike toward the stump.
    // Undefined when they coincide.
    public static bool FallDirection(float attackerX, float attackerZ,
        float hitX, float hitZ, out float dirX, out float dirZ)
    {
        dirX = dirZ = 0f;
        // A non-finite input gives no direction rather than a NaN one.
        if (!Fin(attackerX) || !Fin(attackerZ) || !Fin(hitX) || !Fin(hitZ)) return false;
        var vx = hitX - attackerX;
        var vz = hitZ - attackerZ;
        var len = (float)System.Math.Sqrt(vx * vx + vz * vz);
        // Closer than a millimetre the heading is too unstable to use.
        if (len < 0.001f) return false;
        dirX = vx / len;
        dirZ = vz / len;
        return true;
    }

    // The body's length from the stump's measured height and the prefab's
    // scale, clamped between MinLength and MaxLength.
    public static float FallLength(float measuredHeight, float scale)
    {
        if (!Fin(measuredHeight) || measuredHeight <= 0f) return DefaultLength;
        // A scale at or below 0.1, or non-finite, counts as 1. Example: height 8 at scale 1.5
        // gives 12; height 50 is capped at 40.
        var s = Fin(scale) && scale > 0.1f ? scale : 1f;
        var length = measuredHeight * s;
        return length < MinLength ? MinLength : length > MaxLength ? MaxLength : length;
    }

    // How far past the start a rolled log can carry on a slope of the given
    // drop; zero on a slope the log does not roll on at all.
    public static float RollMargin(float slopeDegrees)
    {
        if (!Fin(slopeDegrees) || slopeDegrees < RollMinSlopeDegrees) return 0f;
        // Two metres at the threshold, growing with the slope up to the cap.
        var m = 2f + 0.8f * (slopeDegrees - RollMinSlopeDegrees);
        return m > RollMaxMargin ? RollMaxMargin : m;
    }

    // The slope as the angle from level of the drop over the horizontal run;
    // zero when the read is undefined.
    public static float SlopeDegrees(float rise, float run)
    {
        // A near-zero run reads as level ground, so no roll follows from it.
        if (!Fin(rise) || !Fin(run) || run <= 0.0001f) return 0f;
        // The rise is taken as absolute, so uphill and downhill reads give the same angle.
        // Example: rise 1 over run 1 is 45 degrees.
        return (float)(System.Math.Atan2(System.Math.Abs(rise), run) * 180.0 / System.Math.PI);
    }

    // Whether a point, widened by its own radius, lies inside the fall cone.
    public static bool InFallCone(
        float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        float px, float pz, float pointRadius)
    {
        return InFallCone(stumpX, stumpZ, dirX, dirZ, length, px, pz, pointRadius,
            HalfAngleDegrees);
    }

    // The same test with a given half-opening; an out-of-range angle falls
    // back to HalfAngleDegrees.
    public static bool InFallCone(
        float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        float px, float pz, float pointRadius, float halfAngleDegrees)
    {
        if (!(Fin(stumpX) && Fin(stumpZ) && Fin(dirX) && Fin(dirZ)
            && Fin(length) && Fin(px) && Fin(pz) && Fin(pointRadius))) return false;
        // Anything outside (0, 80] uses the 30 degree default; near 90 the tangent would blow up.
        if (!Fin(halfAngleDegrees) || halfAngleDegrees <= 0f || halfAngleDegrees > 80f)
            halfAngleDegrees = HalfAngleDegrees;
        var ox = px - stumpX;
        var oz = pz - stumpZ;
        // Along the heading, and how far off the heading line it sits.
        var along = ox * dirX + oz * dirZ;
        // The cross product is the perpendicular distance only for a unit direction, as
        // FallDirection gives.
        var across = System.Math.Abs(ox * dirZ - oz * dirX);
        // A point may sit up to its radius behind the stump, or up to LengthMargin plus its radius
        // past the tip.
        if (along < -pointRadius || along > length + LengthMargin + pointRadius) return false;
        // Example: 10 metres out at 30 degrees the half-width is about 5.77; within about 2.77
        // metres of the stump MinHalfWidth of 1.6 governs instead.
        var wedge = along > 0f
            ? along * (float)System.Math.Tan(halfAngleDegrees * System.Math.PI / 180.0)
            : 0f;
        return across <= System.Math.Max(MinHalfWidth, wedge) + pointRadius;
    }

    // Whether a point lies inside the area a rolled log covers on its way
    // downhill.
    public static bool InRollPath(
        float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        float downX, float downZ, float slopeDegrees,
        float px, float pz, float pointRadius)
    {
        var margin = RollMargin(slopeDegrees);
        // !(margin > 0) also rejects a NaN margin.
        if (!(margin > 0f) || !(Fin(stumpX) && Fin(stumpZ) && Fin(dirX) && Fin(dirZ)
            && Fin(length) && Fin(downX) && Fin(downZ)
            && Fin(px) && Fin(pz) && Fin(pointRadius))) return false;
        var ox = px - stumpX;
        var oz = pz - stumpZ;
        // The nearest place on the full log, not on its start: where the point
        // lies off to one side, the log passes over it from further down.
        var along = ox * dirX + oz * dirZ;
        // Clamped to 0..length, so past either end the distance is taken from that end of the log.
        if (along < 0f) along = 0f;
        else if (along > length) along = length;
        var ax = stumpX + dirX * along;
        var az = stumpZ + dirZ * along;
        var nearX = px - ax;
        var nearZ = pz - az;
        // Example: at 10 degrees with BodyRadius the strip reaches 5.2 + 1.6 + 0.4 = 7.2 metres.
        if ((float)System.Math.Sqrt(nearX * nearX + nearZ * nearZ) > margin + MinHalfWidth + pointRadius)
            return false;
        // Only the downhill side, not the upward side.
        return nearX * downX + nearZ * downZ > 0f;
    }

    public static TreeStandVerdict AssessPoint(
        float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        float downX, float downZ, float slopeDegrees,
        float px, float pz)
    {
        // The down vector and slope are left to InRollPath, which treats non-finite ones as no
        // roll.
        if (!Fin(stumpX) || !Fin(stumpZ) || !Fin(dirX) || !Fin(dirZ)
            || !Fin(px) || !Fin(pz) || !Fin(length)) return TreeStandVerdict.Degenerate;
        // The cone is tested first, so a point in both reports InFallCone.
        if (InFallCone(stumpX, stumpZ, dirX, dirZ, length, px, pz, BodyRadius))
            return TreeStandVerdict.InFallCone;
        if (InRollPath(stumpX, stumpZ, dirX, dirZ, length, downX, downZ, slopeDegrees,
            px, pz, BodyRadius))
            return TreeStandVerdict.InRollPath;
        return TreeStandVerdict.Safe;
    }

    // Compass bearing of a point from the stump, degrees in 0..360 with 0 at
    // north and increasing clockwise.
    public static float BearingOf(float stumpX, float stumpZ, float px, float pz)
    {
        if (!Fin(stumpX) || !Fin(stumpZ) || !Fin(px) || !Fin(pz)) return 0f;
        // Atan2(x, z) puts 0 along +Z and 90 along +X.
        var b = System.Math.Atan2(px - stumpX, pz - stumpZ) * 180.0 / System.Math.PI;
        return (float)(b < 0 ? b + 360.0 : b);
    }

    // The same ordering with no characters to keep clear of.
    public static List<int> OrderStands(
        float stumpX, float stumpZ, float stumpGround,
        float length, float downX, float downZ, float slopeDegrees,
        float currentBearing,
        IReadOnlyList<float> standX, IReadOnlyList<float> standZ,
        IReadOnlyList<float> ground, IReadOnlyList<bool> usable,
        bool baseProtect,
        IReadOnlyList<float> pieceX, IReadOnlyList<float> pieceZ,
        IReadOnlyList<float> pieceRadius,
        out TreeStandRefusal refusal)
    {
        return OrderStands(stumpX, stumpZ, stumpGround, length, downX, downZ,
            slopeDegrees, currentBearing, standX, standZ, ground, usable,
            baseProtect, pieceX, pieceZ, pieceRadius, null, null, out refusal);
    }

    // Stand candidates best-first for working a tree, with the reason there
    // are none recorded instead of guessed at. Indices into the parallel
    // arrays, so the caller keeps its own objects. On equal level and turn
    // the order is input order, so the sort reads the same way on every call.
    //
    // A stand is refused if it lies in the cone or the roll path, if base
    // protection is on and the fall or roll would reach a base piece, or if a
    // character is in the fall zone.
    public static List<int> OrderStands(
        float stumpX, float stumpZ, float stumpGround,
        float length, float downX, float downZ, float slopeDegrees,
        float currentBearing,
        IReadOnlyList<float> standX, IReadOnlyList<float> standZ,
        IReadOnlyList<float> ground, IReadOnlyList<bool> usable,
        bool baseProtect,
        IReadOnlyList<float> pieceX, IReadOnlyList<float> pieceZ,
        IReadOnlyList<float> pieceRadius,
        IReadOnlyList<float> characterX, IReadOnlyList<float> characterZ,
        out TreeStandRefusal refusal)
    {
        var point = new List<int>();
        refusal = TreeStandRefusal.None;
        if (standX == null || standZ == null || ground == null || usable == null
            || !Fin(stumpX) || !Fin(stumpZ) || !Fin(stumpGround) || !Fin(length)
            || !Fin(currentBearing))
        {
            refusal = TreeStandRefusal.Degenerate;
            return point;
        }
        var n = System.Math.Min(
            System.Math.Min(standX.Count, standZ.Count),
            System.Math.Min(ground.Count, usable.Count));
        // seen counts usable, finite stands; baseHit and personHit count stands rejected for each
        // cause. Together they pick the refusal.
        int seen = 0, baseHit = 0, personHit = 0;
        for (var i = 0; i < n; i++)
        {
            if (!usable[i] || !Fin(standX[i]) || !Fin(standZ[i]) || !Fin(ground[i])) continue;
            seen++;
            // Each stand gets its own heading, from the stand through the stump, so it is judged
            // against the cone its own strike would produce.
            if (!FallDirection(standX[i], standZ[i], stumpX, stumpZ, out var dx, out var dz))
                continue;
            // On its own heading the stand lies behind the stump, so the cone only rejects it
            // within BodyRadius of the stump; the roll strip can still reject it.
            if (AssessPoint(stumpX, stumpZ, dx, dz, length, downX, downZ,
                    slopeDegrees, standX[i], standZ[i]) != TreeStandVerdict.Safe)
                continue;
            // Base checks come before the people check, so a stand failing both counts as baseHit.
            if (baseProtect)
            {
                if (BaseInCone(stumpX, stumpZ, dx, dz, length,
                        pieceX, pieceZ, pieceRadius) ||
                    BaseInRoll(stumpX, stumpZ, dx, dz, length, downX, downZ, slopeDegrees,
                        pieceX, pieceZ, pieceRadius))
                { baseHit++; continue; }
            }
            if (TreeCharacterRules.FirstInZone(stumpX, stumpZ, dx, dz, length,
                    characterX, characterZ) >= 0)
            { personHit++; continue; }
            point.Add(i);
        }
        // Precedence when nothing survives: no usable stand, then base protection, then occupied.
        // Stands lost only to the cone, the roll path or a missing heading report NoCandidate.
        if (point.Count == 0)
            refusal = seen == 0 ? TreeStandRefusal.NoSafeStand
                : baseHit > 0 ? TreeStandRefusal.BaseInEveryCone
                : personHit > 0 ? TreeStandRefusal.CharacterInEveryCone
                : TreeStandRefusal.NoSafeStand;
        // refusal stays None whenever at least one stand survives.
        point.Sort((a, b) =>
        {
            var cls = LevelClass(ground[a], stumpGround).CompareTo(LevelClass(ground[b], stumpGround));
            if (cls != 0) return cls;
            var da = Turn(BearingOf(stumpX, stumpZ, standX[a], standZ[a]), currentBearing)
                .CompareTo(Turn(BearingOf(stumpX, stumpZ, standX[b], standZ[b]), currentBearing));
            return da != 0 ? da : a.CompareTo(b);
        });
        return point;
    }

    /// <summary>
    /// Places to back off to after a strike, judged against the one actual fall heading rather than
    /// one per candidate; level first, then nearest to the NPC, then input order.
    /// </summary>
    public static List<int> OrderRetreats(
        float stumpX, float stumpZ, float stumpGround,
        float dirX, float dirZ, float length, float downX, float downZ, float slopeDegrees,
        float npcX, float npcZ,
        IReadOnlyList<float> candX, IReadOnlyList<float> candZ,
        IReadOnlyList<float> ground, IReadOnlyList<bool> usable)
    {
        var point = new List<int>();
        if (candX == null || candZ == null || ground == null || usable == null
            || !Fin(stumpX) || !Fin(stumpZ) || !Fin(stumpGround) || !Fin(npcX) || !Fin(npcZ))
            return point;
        var n = System.Math.Min(
            System.Math.Min(candX.Count, candZ.Count),
            System.Math.Min(ground.Count, usable.Count));
        for (var i = 0; i < n; i++)
        {
            if (!usable[i] || !Fin(candX[i]) || !Fin(candZ[i]) || !Fin(ground[i])) continue;
                // Non-finite dirX, dirZ or length make every verdict Degenerate, so the result is
                // empty.
                if (AssessPoint(stumpX, stumpZ, dirX, dirZ,
                    length, downX, downZ, slopeDegrees, candX[i], candZ[i])
                == TreeStandVerdict.Safe)
                point.Add(i);
        }
        point.Sort((a, b) =>
        {
            var cls = LevelClass(ground[a], stumpGround).CompareTo(LevelClass(ground[b], stumpGround));
            if (cls != 0) return cls;
            // Squared distances keep the order without a square root.
            var da = (candX[a] - npcX) * (candX[a] - npcX) + (candZ[a] - npcZ) * (candZ[a] - npcZ);
            var db = (candX[b] - npcX) * (candX[b] - npcX) + (candZ[b] - npcZ) * (candZ[b] - npcZ);
            var d = da.CompareTo(db);
            return d != 0 ? d : a.CompareTo(b);
        });
        return point;
    }

    private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Lower than the stump by more than 0.15 metres ranks after level ground.
    /// </summary>
    private static int LevelClass(float ground, float stumpGround)
        => ground < stumpGround - LevelTolerance ? 1 : 0;

    // Both in 0..360, as BearingOf reads them.
    private static float Turn(float a, float b)
    {
        // The sign of % follows a - b; Abs and the fold give the shorter way round, 0..180.
        var d = System.Math.Abs(((a - b) % 360f));
        return d > 180f ? 360f - d : d;
    }

    // Whether any base piece lies in the fall cone for this heading. A piece
    // without a usable radius counts as half a metre.
    public static bool BaseInCone(float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        IReadOnlyList<float> pieceX, IReadOnlyList<float> pieceZ, IReadOnlyList<float> pieceRadius)
    {
        if (pieceX == null || pieceZ == null) return false;
        var n = System.Math.Min(pieceX.Count, pieceZ.Count);
        for (var i = 0; i < n; i++)
        {
            var radius = pieceRadius != null && i < pieceRadius.Count
                && Fin(pieceRadius[i]) && pieceRadius[i] > 0f
                ? pieceRadius[i] : 0.5f;
            if (InFallCone(stumpX, stumpZ, dirX, dirZ, length,
                    pieceX[i], pieceZ[i], radius))
                return true;
        }
        return false;
    }

    // Whether any base piece lies in the roll path for this heading.
    public static bool BaseInRoll(float stumpX, float stumpZ,
        float dirX, float dirZ, float length,
        float downX, float downZ, float slopeDegrees,
        IReadOnlyList<float> pieceX, IReadOnlyList<float> pieceZ,
        IReadOnlyList<float> pieceRadius)
    {
        if (pieceX == null || pieceZ == null) return false;
        // No roll on this slope means no piece can be reached, so the list is not walked.
        if (!(RollMargin(slopeDegrees) > 0f)) return false;
        var n = System.Math.Min(pieceX.Count, pieceZ.Count);
        for (var i = 0; i < n; i++)
        {
            var radius = pieceRadius != null && i < pieceRadius.Count
                && Fin(pieceRadius[i]) && pieceRadius[i] > 0f
                ? pieceRadius[i] : 0.5f;
            if (InRollPath(stumpX, stumpZ, dirX, dirZ, length, downX, downZ, slopeDegrees,
                pieceX[i], pieceZ[i], radius))
                return true;
        }
        return false;
    }
}
