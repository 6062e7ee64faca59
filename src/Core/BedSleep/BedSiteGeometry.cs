namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;

// Probe sizes for checking a bed site inside a home: the floor under it and
// the free space beside it where a body steps in.
public static class BedSiteGeometry {
    public const float FloorProbeStartMetres = 1.4f;
    public const float FloorProbeLengthMetres = 3.2f;
    public const float StepWidthMetres = 0.7f;
    public const float StepLowMetres = 0.3f;
    public const float StepHighMetres = 1.6f;
    public const float MinimumSideMetres = 0.6f;
    public const float DoorClearMetres = 1.6f;
    public const float FloorLevelToleranceMetres = 0.5f;

    /// <summary>
    /// Non-finite heights never count as on the floor; otherwise the floor may differ by up to 0.5
    /// m either way.
    /// </summary>
    public static bool OnHomeFloor(float floorY, float homeY)
        => !float.IsNaN(floorY) && !float.IsInfinity(floorY) && !float.IsNaN(homeY) && !float.IsInfinity(homeY)
           && Math.Abs(floorY - homeY) <= FloorLevelToleranceMetres;

    // The box beside the bed on one of its four sides (0/1 along X, 2/3 along Z),
    // relative to the bed's centre and its half extents.
    public static StepSlab Slab(int side, float fullX, float fullZ) {
        // Negative sides wrap, so -1 becomes 3. Even sides lie on the positive axis and odd sides
        // on the negative one.
        side = ((side % 4) + 4) % 4;
        var half = StepWidthMetres / 2f;
        var halfX = Math.Max(0.3f, fullX);
        var halfZ = Math.Max(0.3f, fullZ);
        var sign = (side & 1) == 0 ? 1f : -1f;
        // A centre of 0.95 with a half height of 0.65 spans 0.3 to 1.6 m, matching the step low
        // and high.
        var slab = new StepSlab { CenterHeight = 0.95000005f, HalfHeight = 0.65f };
        if (side < 2) {
            // The slab starts just past the bed: fullX 1.0 puts its centre at 1.35, where 0.35 is
            // half the step width.
            slab.OffsetX = sign * (halfX + half);
            slab.HalfX = half;
            slab.HalfZ = halfZ;
        } else {
            slab.OffsetZ = sign * (halfZ + half);
            slab.HalfX = halfX;
            slab.HalfZ = half;
        }
        return slab;
    }

    public struct StepSlab {
        public float OffsetX;
        public float OffsetZ;
        public float HalfX;
        public float HalfZ;
        public float CenterHeight;
        public float HalfHeight;
    }
}
