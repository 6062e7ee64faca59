using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The zones a far companion keeps loaded: its own zone first, then the ring of the decision's
/// radius around it, nearest first. A shrinking ring keeps the wider set for a short hold so one
/// narrowing pass does not drop objects that the next pass would want back.
/// </summary>
public sealed class ActiveWorldSectorRing
{
    /// <summary>Edge of one world zone in metres; zone 0 spans -32..32.</summary>
    public const float ZoneSize = 64f;

    private readonly List<int> xs = new(25);
    private readonly List<int> zs = new(25);
    private int radius = -1;
    private double holdUntil = double.NegativeInfinity;

    public int Count => xs.Count;
    public int OwnX { get; private set; }
    public int OwnZ { get; private set; }
    public int X(int index) => xs[index];
    public int Z(int index) => zs[index];

    public static int ZoneOf(float coordinate) => (int)Math.Floor((coordinate + ZoneSize / 2f) / ZoneSize);

    /// <summary>
    /// Rebuilds the set around the zone of (x, z). When <paramref name="hold"/> is set (the ring
    /// just shrank) and the companion is still in the same zone, the wider set stays for
    /// <paramref name="holdSeconds"/> before it narrows.
    /// </summary>
    public void Update(double now, float x, float z, int ringRadius, double holdSeconds, bool hold)
    {
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return;
        int ownX = ZoneOf(x), ownZ = ZoneOf(z);
        if (ringRadius < 0) ringRadius = 0;
        bool sameZone = Count > 0 && ownX == OwnX && ownZ == OwnZ;
        if (hold && sameZone && ringRadius < radius) holdUntil = now + holdSeconds;
        if (sameZone && ringRadius < radius && now < holdUntil) return;
        if (sameZone && ringRadius == radius) return;
        OwnX = ownX;
        OwnZ = ownZ;
        radius = ringRadius;
        xs.Clear();
        zs.Clear();
        for (int step = 0; step <= ringRadius; step++)
        {
            for (int dx = -step; dx <= step; dx++)
            {
                for (int dz = -step; dz <= step; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != step) continue;
                    xs.Add(ownX + dx);
                    zs.Add(ownZ + dz);
                }
            }
        }
    }

    public void Clear()
    {
        xs.Clear();
        zs.Clear();
        radius = -1;
        holdUntil = double.NegativeInfinity;
    }
}
