/*
 * Holds the two value types that terraform planning reads: what one tool can do to terrain, and
 * the footprint it acts within. TerraformToolFacts reduces its enabled verbs to a widest radius
 * and a height-only radius, and Valid accepts a tool only on that widest radius and a non-empty
 * prefab. TerraformArea describes an axis-aligned rectangle or ellipse by centre and half-extents.
 * It tests points, reports its area and can scale itself down to an area cap.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What one terrain tool does: which height verbs it has and their radii.
    public sealed class TerraformToolFacts
    {
        public string Prefab = "";

        public TerraformOpKind Kind;

        public bool Level;
        public bool Raise;
        public bool Smooth;
        public bool PaintCleared;

        public float LevelRadius;
        public float LevelOffset;
        public float RaiseRadius;
        public float SmoothRadius;
        public float SmoothPower;
        public float PaintRadius;
        public string PaintType = "";
        public float RaiseDelta;
        public float RaisePower;
        public bool Square;
        public float ExtraPlacementDistance;
        public bool SpawnsItems;

        /// <summary>
        /// Counts a verb's radius only when that verb is enabled, paint included. With no verb
        /// enabled the result is 0, which fails Valid.
        /// </summary>
        public float Radius
        {
            get
            {
                var widest = 0f;
                if (Level && LevelRadius > widest) { widest = LevelRadius; }
                if (Raise && RaiseRadius > widest) { widest = RaiseRadius; }
                if (Smooth && SmoothRadius > widest) { widest = SmoothRadius; }
                if (PaintCleared && PaintRadius > widest) { widest = PaintRadius; }
                return widest;
            }
        }

        // Vertex spacing, from the height verbs only; the paint radius is
        // excluded.
        public float HeightRadius
        {
            get { return Math.Max(Level ? LevelRadius : 0f, Math.Max(Raise ? RaiseRadius : 0f, Smooth ? SmoothRadius : 0f)); }
        }

        /// <summary>
        /// Paint alone does not count as shaping the terrain.
        /// </summary>
        public bool ShapesTerrain
        {
            get { return Level || Raise || Smooth; }
        }

        public bool Valid
        {
            // Requires the widest radius to lie above 0.4 and at most 12. For example, a level
            // radius of 0.3 alone fails, while 2.0 passes.
            get { return !float.IsNaN(Radius) && !float.IsInfinity(Radius) && Radius > 0.4f && Radius <= 12f && Prefab.Length > 0; }
        }
    }

    // A finite footprint to survey, plan and terraform inside.
    public readonly struct TerraformArea
    {
        public readonly float CX;
        public readonly float CZ;

        public readonly float HalfX;
        public readonly float HalfZ;

        /// <summary>
        /// When true, the half-extents are the semi-axes of an ellipse, and a disc is the case
        /// where they are equal.
        /// </summary>
        public readonly bool Circle;

        public TerraformArea(float cx, float cz, float halfX, float halfZ, bool circle)
        {
            CX = cx;
            CZ = cz;
            HalfX = halfX;
            HalfZ = halfZ;
            Circle = circle;
        }

        /// <summary>
        /// The side is the full edge length, so each half-extent is half of it.
        /// </summary>
        public static TerraformArea Square(float cx, float cz, float side)
        {
            return new TerraformArea(cx, cz, side / 2, side / 2, false);
        }

        public static TerraformArea Disc(float cx, float cz, float radius)
        {
            return new TerraformArea(cx, cz, radius, radius, true);
        }

        /// <summary>
        /// Rejects NaN or infinite values and any half-extent that is zero or negative.
        /// </summary>
        public bool Finite
        {
            get { return IsFinite(CX) && IsFinite(CZ) && IsFinite(HalfX) && IsFinite(HalfZ) && HalfX > 0 && HalfZ > 0; }
        }

        /// <summary>
        /// For example, half-extents 2 and 3 give 24 for a rectangle, and a disc of radius 2 gives
        /// about 12.57.
        /// </summary>
        public float Size
        {
            get { return Circle ? (float)(Math.PI * HalfX * HalfZ) : 4f * HalfX * HalfZ; }
        }

        /// <summary>
        /// The margin widens both half-extents. For example, for a disc of radius 2 at the origin,
        /// the point (2, 1) gives 1 + 0.25 &gt; 1 and is outside, but with margin 1 it gives about
        /// 0.56 and is inside.
        /// </summary>
        public bool Contains(float x, float z, float margin = 0)
        {
            var dx = Math.Abs(x - CX);
            var dz = Math.Abs(z - CZ);
            if (!Circle)
            {
                return dx <= HalfX + margin && dz <= HalfZ + margin;
            }

            var nx = dx / (HalfX + margin);
            var nz = dz / (HalfZ + margin);
            return nx * nx + nz * nz <= 1f;
        }

        /// <summary>
        /// Scales both halves by sqrt(maxArea / size), which keeps the centre and aspect. For
        /// example, a 10 by 10 square clamped to 25 scales by 0.5 to 5 by 5. A non-positive size
        /// returns unchanged, with shrunk set to false.
        /// </summary>
        public TerraformArea Clamp(float maxArea, out bool shrunk)
        {
            shrunk = false;
            var size = Size;
            if (size <= maxArea || size <= 0)
            {
                return this;
            }

            var s = (float)Math.Sqrt(maxArea / size);
            shrunk = true;
            return new TerraformArea(CX, CZ, HalfX * s, HalfZ * s, Circle);
        }

        /// <summary>
        /// These four edges form the bounding box, and for an ellipse they bound it rather than
        /// trace it.
        /// </summary>
        public float MinX
        {
            get { return CX - HalfX; }
        }

        public float MaxX
        {
            get { return CX + HalfX; }
        }

        public float MinZ
        {
            get { return CZ - HalfZ; }
        }

        public float MaxZ
        {
            get { return CZ + HalfZ; }
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
