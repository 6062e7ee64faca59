/*
 * Holds a rectangular lattice of terrain heights sampled from a caller's height function, and
 * answers flatness questions about it over an area. For chooses a spacing that keeps the sample
 * count within TerraformRules.MaxSamples, then fills every cell in row order. Each statistic walks
 * the cells and counts only those that Include accepts: known heights whose position lies inside
 * the area. Cells that are never set stay NaN, so gaps in the terrain drop out of every result
 * instead of skewing it.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// Terrain samples supplied by the caller, kept in a pure structure for everything downstream.
    public sealed class HeightGrid
    {
        public readonly float X0;
        public readonly float Z0;
        public readonly float Spacing;
        public readonly int Width;
        public readonly int Depth;
        /// NaN is "unknown".
        public readonly float[] H;

        public HeightGrid(float x0, float z0, float spacing, int width, int depth)
        {
            // Rejects a non-positive spacing, an empty side or more than MaxSamples cells; the
            // exception names width whichever check failed.
            if (spacing <= 0f || width < 1 || depth < 1 || (long)width * depth > TerraformRules.MaxSamples)
                throw new ArgumentOutOfRangeException(nameof(width));
            X0 = x0; Z0 = z0; Spacing = spacing; Width = width; Depth = depth;
            // Row-major storage: cell (ix, iz) lives at iz * Width + ix, the index that At and Set
            // share, so callers must keep 0 <= ix < Width and 0 <= iz < Depth.
            H = new float[width * depth];
            for (int i = 0; i < H.Length; ++i) H[i] = float.NaN;
        }

        public float X(int ix) { return X0 + ix * Spacing; }
        public float Z(int iz) { return Z0 + iz * Spacing; }
        public float At(int ix, int iz) { return H[iz * Width + ix]; }
        public void Set(int ix, int iz, float h) { H[iz * Width + ix] = h; }

        /// NaN and infinity never reach a median or a reachability sum.
        public static bool Known(float h) { return !float.IsNaN(h) && !float.IsInfinity(h); }

        /// The sample count is bounded rather than the spacing forced coarse, so a wide area cannot
        /// silently flatten to a couple of metres.
        public static HeightGrid For(TerraformArea area, float spacing, Func<float, float, float> height)
        {
            // Example with both half-extents 10: spacing 0.25 gives 81 x 81 = 6561 cells, and
            // growing by 1.25 each pass gives 65 x 65, 53 x 53 and 42 x 42 = 1764 cells, before
            // 0.61 gives 34 x 34 = 1156, which fits.
            float sp = Math.Max(spacing, 0.25f);
            int w, d;
            while (true)
            {
                w = (int)Math.Ceiling(2f * area.HalfX / sp) + 1;
                d = (int)Math.Ceiling(2f * area.HalfZ / sp) + 1;
                if ((long)w * d <= TerraformRules.MaxSamples) break;
                sp *= 1.25f;
            }
            var g = new HeightGrid(area.MinX, area.MinZ, sp, w, d);
            for (int iz = 0; iz < d; ++iz)
            {
                for (int ix = 0; ix < w; ++ix)
                    g.Set(ix, iz, height(g.X(ix), g.Z(iz)));
            }
            return g;
        }

        /// A known sample outside the area is never counted.
        public bool Include(int ix, int iz, TerraformArea area)
        {
            // The 0.001 tolerance keeps samples that fall exactly on the boundary.
            return Known(At(ix, iz)) && area.Contains(X(ix), Z(iz), 0.001f);
        }

        public int KnownCount(TerraformArea area)
        {
            int n = 0;
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
                if (Include(ix, iz, area)) n++;
            return n;
        }

        /// The middle one of the known samples, or NaN when none is known.
        public float Median(TerraformArea area)
        {
            var vs = new List<float>();
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
                if (Include(ix, iz, area)) vs.Add(At(ix, iz));
            if (vs.Count == 0) return float.NaN;
            vs.Sort();
            int n = vs.Count;
            if (n % 2 == 1) return vs[n / 2];
            // With an even count the two middle values are averaged, so the heights 1, 2, 4 and 7
            // give 3.
            return (vs[n / 2 - 1] + vs[n / 2]) * 0.5f;
        }

        /// 0 when no sample qualifies.
        public float Range(TerraformArea area)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
            {
                if (!Include(ix, iz, area)) continue;
                float h = At(ix, iz);
                if (h < lo) lo = h;
                if (h > hi) hi = h;
            }
            // With no qualifying sample, lo stays at MaxValue and hi at MinValue, so hi < lo
            // selects 0.
            return hi < lo ? 0f : hi - lo;
        }

        /// Scored only where both samples of a pair are known and inside.
        public float MaxGradient(TerraformArea area)
        {
            float best = 0f;
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
            {
                if (!Include(ix, iz, area)) continue;
                float here = At(ix, iz);
                // Forward differences toward +x and +z; a missing or excluded neighbour adds 0 on
                // that axis. For example, a rise of 0.3 over a spacing of 0.5 is a slope of 0.6.
                float gx = ix + 1 < Width && Include(ix + 1, iz, area) ? (At(ix + 1, iz) - here) / Spacing : 0f;
                float gz = iz + 1 < Depth && Include(ix, iz + 1, area) ? (At(ix, iz + 1) - here) / Spacing : 0f;
                float g = (float)Math.Sqrt(gx * gx + gz * gz);
                if (g > best) best = g;
            }
            return best;
        }

        public float MaxDeviation(TerraformArea area, float target)
        {
            float best = 0f;
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
            {
                if (!Include(ix, iz, area)) continue;
                float d = Math.Abs(At(ix, iz) - target);
                if (d > best) best = d;
            }
            return best;
        }

        public int Unreachable(TerraformArea area, float target)
        {
            int n = 0;
            for (int iz = 0; iz < Depth; ++iz)
            for (int ix = 0; ix < Width; ++ix)
                if (Include(ix, iz, area) && Math.Abs(At(ix, iz) - target) > TerraformRules.PassReach)
                    n++;
            return n;
        }

        public float LocalDeviation(TerraformArea area, float x, float z, float radius, float target)
        {
            float best = 0f;
            // Scans the square window of cells around the cell nearest (x, z) and then keeps only
            // the cells within the circle. With radius 1.2 and spacing 0.5, span is 3, a 7 x 7
            // window. The loops clamp to the grid, so a centre off the grid scans only the part of
            // the window that overlaps it.
            int span = (int)Math.Ceiling(radius / Spacing);
            int cx = (int)Math.Round((x - X0) / Spacing);
            int cz = (int)Math.Round((z - Z0) / Spacing);
            for (int iz = Math.Max(0, cz - span); iz <= Math.Min(Depth - 1, cz + span); ++iz)
            for (int ix = Math.Max(0, cx - span); ix <= Math.Min(Width - 1, cx + span); ++ix)
            {
                if (!Include(ix, iz, area)) continue;
                float dx = X(ix) - x, dz = Z(iz) - z;
                if (dx * dx + dz * dz > radius * radius) continue;
                float d = Math.Abs(At(ix, iz) - target);
                if (d > best) best = d;
            }
            return best;
        }
    }
}
