/*
 * Plans where to raise terrain along a straight corridor between two points. It reads a HeightGrid
 * and measures, for cells whose height is known and which lie within a half-width of the segment,
 * how far each sits below a target elevation. RimTarget derives a default target from the lower of
 * the heights nearest the two endpoints. Nodes samples points along the line, scores each by its
 * local deficit, and returns the deepest ones first, up to a cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class TerraformFillOrder
{
    public FarmPoint From;
    public FarmPoint To;
    public bool StopAtNight;
    public float Target = float.NaN;
    public int MaxOps = 12;
    public float Tolerance = 0.15f;
    public bool LevelFinish = true;
}

/// <summary>Pure elevation-only decomposition. Nodes are finite elevation points (x,z), never drawn lines or actions.</summary>
public static class TerraformFillPlanner
{
    /// <summary>
    /// Returns the axis-aligned box that covers the segment plus halfWidth on every side. For
    /// example, points (0,0) and (10,4) with halfWidth 1.5 give center (5,2) and half-extents (6.5,
    /// 3.5).
    /// </summary>
    public static TerraformArea Corridor(FarmPoint from, FarmPoint to, float halfWidth)
        => new TerraformArea((from.X + to.X) / 2f, (from.Z + to.Z) / 2f,
            Math.Abs(from.X - to.X) / 2f + halfWidth, Math.Abs(from.Z - to.Z) / 2f + halfWidth, false);

    public static float SegmentDistance(float x, float z, FarmPoint a, FarmPoint b)
    {
        var vx = b.X - a.X;
        var vz = b.Z - a.Z;
        var length2 = vx * vx + vz * vz;
        // A segment shorter than about 0.001 is treated as the point a. Otherwise the projection
        // is clamped to [0,1], so the distance is measured to the nearest endpoint once past
        // either end.
        var t = length2 < 0.000001f
            ? 0f
            : Math.Max(0f, Math.Min(1f, ((x - a.X) * vx + (z - a.Z) * vz) / length2));
        var dx = a.X + vx * t - x;
        var dz = a.Z + vz * t - z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static float Depth(HeightGrid grid, FarmPoint a, FarmPoint b, float halfWidth, float target)
    {
        // Starting at 0 means cells at or above the target add nothing, and a grid with no known
        // cells in the corridor reports zero fill.
        float deepest = 0f;
        for (int depth = 0; depth < grid.Depth; depth++)
        for (int width = 0; width < grid.Width; width++)
        {
            var e = grid.At(width, depth);
            if (!HeightGrid.Known(e)) continue;
            // The 0.001 slack keeps cells lying exactly on the corridor edge despite float
            // rounding.
            if (SegmentDistance(grid.X(width), grid.Z(depth), a, b) > halfWidth + 0.001f) continue;
            var fill = target - e;
            if (fill > deepest) deepest = fill;
        }
        return deepest;
    }

    public static float LocalDeficit(HeightGrid grid, FarmPoint a, FarmPoint b, float halfWidth, float x, float z, float radius, float target)
    {
        float deepest = 0f;
        var r2 = radius * radius;
        for (int depth = 0; depth < grid.Depth; depth++)
        for (int width = 0; width < grid.Width; width++)
        {
            var e = grid.At(width, depth);
            if (!HeightGrid.Known(e)) continue;
            var hx = grid.X(width);
            var hz = grid.Z(depth);
            var dx = hx - x;
            var dz = hz - z;
            // A cell must lie both within the radius of (x,z) and inside the corridor to count.
            if (dx * dx + dz * dz > r2) continue;
            if (SegmentDistance(hx, hz, a, b) > halfWidth + 0.001f) continue;
            var fill = target - e;
            if (fill > deepest) deepest = fill;
        }
        return deepest;
    }

    public static float NearestKnown(HeightGrid grid, float x, float z)
    {
        float result = float.NaN;
        float best = float.MaxValue;
        for (int depth = 0; depth < grid.Depth; depth++)
        for (int width = 0; width < grid.Width; width++)
        {
            var e = grid.At(width, depth);
            if (!HeightGrid.Known(e)) continue;
            var dx = grid.X(width) - x;
            var dz = grid.Z(depth) - z;
            var d = dx * dx + dz * dz;
            // Ties keep the first cell in depth-then-width scan order. NaN is returned when the
            // grid has no known cell.
            if (d >= best) continue;
            best = d;
            result = e;
        }
        return result;
    }

    public static float RimTarget(HeightGrid grid, FarmPoint a, FarmPoint b)
    {
        var at = NearestKnown(grid, a.X, a.Z);
        var bt = NearestKnown(grid, b.X, b.Z);
        // If only one end has a known neighbor, that height is used. If neither does, the result
        // is NaN.
        if (float.IsNaN(at)) return bt;
        if (float.IsNaN(bt)) return at;
        return Math.Min(at, bt);
    }

    public static List<FarmPoint> Nodes(HeightGrid grid, TerraformFillOrder order, float target, float threshold, float step, float opRadius, int maxNodes)
    {
        var nodes = new List<FarmPoint>();
        if (maxNodes < 1 || step <= 0.1f) return nodes;
        // The sampling radius is opRadius clamped to [0.75·step, 1.2·step]. For example, step 2
        // and opRadius 4 give Max(1.5, Min(4, 2.4)) = 2.4.
        var radius = Math.Max(step * 0.75f, Math.Min(opRadius, step * 1.2f));
        var scored = new List<(FarmPoint P, float D, int I)>();
        var ordered = TerraformPlanner.Line(order.From, order.To, step, 64);
        for (int i = 0; i < ordered.Count; i++)
        {
            // The corridor half-width is fixed at 1.5 here, whatever halfWidth other callers use.
            var d = LocalDeficit(grid, order.From, order.To, 1.5f, ordered[i].X, ordered[i].Z, radius, target);
            if (d > threshold) scored.Add((ordered[i], d, i));
        }
        // Deeper deficits come first, and equal deficits keep their order along the line. Only
        // samples strictly above the threshold were scored.
        foreach (var item in scored.OrderByDescending(s => s.D).ThenBy(s => s.I))
        {
            if (nodes.Count >= maxNodes) break;
            nodes.Add(item.P);
        }
        return nodes;
    }

    /// <summary>
    /// The step is 70% of the tool's raise radius clamped to [1.2, 3]. A radius of 2 gives 1.4, and
    /// a radius of 5 gives 3.5, which clamps to 3.
    /// </summary>
    public static float RaiseStep(TerraformToolFacts facts) => Math.Max(1.2f, Math.Min(3f, facts.RaiseRadius * 0.7f));
}
