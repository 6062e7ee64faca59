using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Aligns a grid relative blueprint to a chosen site. The blueprint centre lands on the site, the grid turns by the yaw and rises by the site level. This is the only place coordinates become world space, so the code beneath it can be tested as plain numbers.</summary>
    public readonly struct ArchSiteFrame
    {
        public readonly float OriginX, OriginY, OriginZ;
        /// <summary>Turn of the blueprint grid, in degrees clockwise seen from above.</summary>
        public readonly float YawDegrees;

        public ArchSiteFrame(float x, float y, float z, float yawDegrees) => (OriginX, OriginY, OriginZ, YawDegrees) = (x, y, z, yawDegrees);

        public void ToWorld(ArchBlueprint blueprint, int xq, int yq, int zq, out float wx, out float wy, out float wz)
            => ToWorld(blueprint.CenterXQ, blueprint.CenterZQ, xq, yq, zq, out wx, out wy, out wz);

        /// <summary>Against an explicit centre, for one piece of a two part blueprint.</summary>
        public void ToWorld(int centerXQ, int centerZQ, int xq, int yq, int zq, out float wx, out float wy, out float wz)
        {
            // Yaw is clockwise from above: at 90 degrees a 1 m step east lands 1 m toward negative
            // z, matching a quarter turn of ArchGrid.Rotate.
            double yaw = YawDegrees * System.Math.PI / 180.0;
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            float dx = (xq - centerXQ) * ArchGrid.MetresPerQ;
            float dz = (zq - centerZQ) * ArchGrid.MetresPerQ;
            wx = OriginX + dx * (float)cos + dz * (float)sin;
            wz = OriginZ - dx * (float)sin + dz * (float)cos;
            // Height is never turned by the yaw; quarters only scale to metres above the site.
            wy = OriginY + yq * ArchGrid.MetresPerQ;
        }

        public void ToLocal(ArchBlueprint blueprint, float wx, float wz, out int xq, out int zq)
            => ToLocal(blueprint.CenterXQ, blueprint.CenterZQ, wx, wz, out xq, out zq);

        /// <summary>The inverse of ToWorld on the plan, for recovering a piece from a point read back out of the world.</summary>
        public void ToLocal(int centerXQ, int centerZQ, float wx, float wz, out int xq, out int zq)
        {
            double yaw = YawDegrees * System.Math.PI / 180.0;
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            float gx = wx - OriginX, gz = wz - OriginZ;
            // Applies the transpose of ToWorld's rotation, which undoes it.
            float dx = gx * (float)cos - gz * (float)sin;
            float dz = gx * (float)sin + gz * (float)cos;
            // Rounding snaps to the nearest quarter, so a point less than 0.125 m off the grid
            // still returns its quarter.
            xq = centerXQ + ArchGrid.Round(dx);
            zq = centerZQ + ArchGrid.Round(dz);
        }

        /// <summary>Yaw for a piece once the grid has turned.</summary>
        public float PieceYaw(int quarterTurns)
        {
            // Result is in [0, 360): yaw 0 with -1 turn gives 270.
            return ((YawDegrees + quarterTurns * 90f) % 360f + 360f) % 360f;
        }
    }

    /// <summary>One piece after alignment, as the shell placer consumes it.</summary>
    public sealed class ArchWorldPiece
    {
        public int Index;
        public string Prefab = "";
        public ArchRole Role;
        public ArchStage Stage;
        public int Level;
        public float X, Y, Z, Yaw;
        public string Group = "";
    }
}
