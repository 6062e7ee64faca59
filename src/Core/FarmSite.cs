/*
 * Builds visible farm markers and a square fence plan from a farm center and radius. Markers
 * groups the FarmLayout.Rows point grid into rows by Z. It then emits four corner markers and
 * per-row start markers, capped at MaximumMarkers. Fence sizes a square in CellMeters cells and
 * faces its entrance toward the from point.
 */
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Viljelyalueen näkyvät merkit ja aidan portin suunta.
/// </summary>
public static class FarmSite
{
    public const int MaximumMarkers = 12;
    public const float FenceMargin = 1f;
    public static float CellMeters => 2f;

    /// <summary>
    /// Kulmamerkit lasketaan riittävän täysien rivien ääripisteistä, ja jokaiselle riville lisätään
    /// rivimerkki sen läntisimpään pisteeseen, kunnes merkkejä on enintään <see cref="MaximumMarkers"/>.
    /// </summary>
    public static System.Collections.Generic.List<FarmMarker> Markers(FarmPoint center, float radius, float spacing)
    {
        var markers = new System.Collections.Generic.List<FarmMarker>();
        var points = FarmLayout.Rows(center, radius, spacing, center, System.Array.Empty<FarmPoint>());
        if (points.Count == 0) return markers;
        var rows = new System.Collections.Generic.List<System.Collections.Generic.List<FarmPoint>>();
        foreach (var point in points)
        {
            // A new row starts whenever Z differs from the current row's first point by more than
            // 0.001, so points sharing a Z must arrive consecutively or one line splits into
            // several rows.
            if (rows.Count == 0 || System.Math.Abs(rows[rows.Count - 1][0].Z - point.Z) > 0.001f)
                rows.Add(new System.Collections.Generic.List<FarmPoint>());
            rows[rows.Count - 1].Add(point);
        }
        // Rows shorter than both the longest row and four points are dropped: a longest row of 7
        // keeps rows of 4 or more, while a longest row of 3 keeps rows of 3.
        int minimum = System.Math.Min(4, rows.Max(r => r.Count));
        var full = rows.Where(r => r.Count >= minimum).OrderBy(r => r[0].Z).ToList();
        if (full.Count == 0) return markers;
        float west = full.Min(r => r.Min(p => p.X));
        float east = full.Max(r => r.Max(p => p.X));
        float north = full[0][0].Z;
        float south = full[full.Count - 1][0].Z;
        markers.Add(new FarmMarker(FarmMarkerKind.Corner, west, north, 0));
        markers.Add(new FarmMarker(FarmMarkerKind.Corner, east, north, 1));
        markers.Add(new FarmMarker(FarmMarkerKind.Corner, east, south, 2));
        markers.Add(new FarmMarker(FarmMarkerKind.Corner, west, south, 3));
        // The corners take four of the twelve slots, so at most eight row markers follow, numbered
        // from 1 in ascending Z order.
        for (int row = 0; row < full.Count && markers.Count < MaximumMarkers; row++)
            markers.Add(new FarmMarker(FarmMarkerKind.RowStart, full[row].Min(p => p.X), full[row][0].Z, row + 1));
        return markers;
    }

    public static FarmFencePlan Fence(FarmPoint center, float radius, FarmPoint from)
    {
        var plan = new FarmFencePlan();
        if (!center.Finite || !FarmRules.ValidRadius(radius)) return plan;
        // Example: radius 5 gives ceil(12 / 2) = 6 cells, and an even count below 12 is raised to
        // 7, giving 14 meters with Complete true. Radius 12 gives 13, clamped to 12 with Complete
        // false.
        int exact = (int)System.Math.Ceiling((radius * 2 + FenceMargin * 2) / CellMeters);
        int count = System.Math.Max(2, System.Math.Min(MaximumMarkers, exact % 2 == 0 && exact < MaximumMarkers ? exact + 1 : exact));
        plan.Complete = exact <= MaximumMarkers;
        float size = count * CellMeters;
        plan.WidthMeters = plan.DepthMeters = size;
        plan.SouthWestX = center.X - size / 2;
        plan.SouthWestZ = center.Z - size / 2;
        float dx = from.Finite ? from.X - center.X : 0, dz = from.Finite ? from.Z - center.Z : 0;
        // The larger axis offset wins and ties go to North/South; a non-finite from gives zero
        // offsets and therefore a South entrance.
        var side = System.Math.Abs(dx) > System.Math.Abs(dz) ? (dx > 0 ? ArchSide.East : ArchSide.West) : (dz > 0 ? ArchSide.North : ArchSide.South);
        plan.Spec = new ArchSpec { Kind = ArchKind.Fence, Axis = count, Cross = count, Entrance = side, WithInterior = false, WithExterior = false };
        return plan;
    }
}
