using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>An axis aligned box in quarters. Min inclusive on all axes, max exclusive.</summary>
    public readonly struct ArchBox
    {
        /// <summary>
        /// Max is exclusive, so a box from 0 to 8 on an axis covers eight quarters and a neighbour
        /// starting at 8 only abuts it.
        /// </summary>
        public readonly int X0, Y0, Z0, X1, Y1, Z1;

        public ArchBox(int x0, int y0, int z0, int x1, int y1, int z1) => (X0, Y0, Z0, X1, Y1, Z1) = (x0, y0, z0, x1, y1, z1);

        /// <summary>
        /// Clashes caps its tolerance at the smaller of these sizes minus one: with tolerance 3
        /// against a box 2 quarters thick, any penetration above 1 clashes.
        /// </summary>
        public int SizeX => X1 - X0;
        public int SizeY => Y1 - Y0;
        public int SizeZ => Z1 - Z0;

        /// <summary>Penetration on each axis, positive when the ranges overlap.</summary>
        public int PenetrationX(ArchBox o) => Math.Min(X1, o.X1) - Math.Max(X0, o.X0);
        /// <summary>
        /// Penetration is zero when the ranges just touch and negative by the gap when apart: 0..8
        /// against 10..12 gives -2.
        /// </summary>
        public int PenetrationY(ArchBox o) => Math.Min(Y1, o.Y1) - Math.Max(Y0, o.Y0);
        public int PenetrationZ(ArchBox o) => Math.Min(Z1, o.Z1) - Math.Max(Z0, o.Z0);

        /// <summary>Open volume overlap beyond the tolerance on each axis; touching or abutting never counts.</summary>
        public bool Overlaps(ArchBox o, int tolerance)
            => PenetrationX(o) > tolerance && PenetrationY(o) > tolerance && PenetrationZ(o) > tolerance;

        /// <summary>Genuine intersection tolerant of seam geometry. The tolerance is capped one quarter below the smaller size so a full size stack always trips.</summary>
        public bool Clashes(ArchBox o, int tolerance)
            => PenetrationX(o) > System.Math.Min(tolerance, System.Math.Min(SizeX, o.SizeX) - 1)
            && PenetrationY(o) > System.Math.Min(tolerance, System.Math.Min(SizeY, o.SizeY) - 1)
            && PenetrationZ(o) > System.Math.Min(tolerance, System.Math.Min(SizeZ, o.SizeZ) - 1);

        /// <summary>Plan overlap only: height is ignored.</summary>
        public bool PlanOverlaps(ArchBox o) => PenetrationX(o) > 0 && PenetrationZ(o) > 0;

        public override string ToString() => "[" + X0 + "," + Y0 + "," + Z0 + " .. " + X1 + "," + Y1 + "," + Z1 + "]";
    }
}
