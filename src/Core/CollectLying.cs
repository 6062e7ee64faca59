namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How many lying units are within reach of one collect pass, and
/// which group is nearest.</summary>
public readonly struct LyingRead
{
    /// <summary>Units of all groups within the area.</summary>
    public int Units { get; }

    /// <summary>Ledger id of the nearest group.</summary>
    public long NearestId { get; }

    /// <summary>Nearest group's position.</summary>
    public float NearestX { get; }

    /// <summary>Nearest group's position.</summary>
    public float NearestZ { get; }

    /// <summary>Any units within reach.</summary>
    public bool Any => Units > 0;

    /// <summary>Builds a read.</summary>
    public LyingRead(int units, long nearestId, float nearestX, float nearestZ)
    {
        Units = units;
        NearestId = nearestId;
        NearestX = nearestX;
        NearestZ = nearestZ;
    }
}

/// <summary>What one collect pass needs to know about the items lying on the
/// floor: how many count at all, and which one is nearest.</summary>
public static class CollectLyingRules
{
    /// <summary>How far from the spout a lying item counts, on the level.</summary>
    public const float Area = 6f;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Groups within the area are summed. Nearest = smallest distance
    /// from the body, ties to the lowest id so two equally near groups read the
    /// same every pass. Without a usable body position the distance is measured
    /// from the spout.</summary>
    /// <param name="spoutX">Spout X.</param>
    /// <param name="spoutZ">Spout Z.</param>
    /// <param name="bodyX">Body X (NaN: no usable body position).</param>
    /// <param name="bodyZ">Body Z.</param>
    /// <param name="items">Every lying group, unfiltered.</param>
    public static LyingRead Read(System.Collections.Generic.IReadOnlyList<LyingItem>? items, float spoutX, float spoutZ,
        float bodyX, float bodyZ)
    {
        // A null list or an unusable spout position gives the default read: zero units, Any false.
        if (items == null || !Finite(spoutX) || !Finite(spoutZ)) return default;
        var useBody = Finite(bodyX) && Finite(bodyZ);
        long units = 0, nearestId = 0;
        var any = false;
        var nearest = double.MaxValue;
        var nearestX = spoutX;
        var nearestZ = spoutZ;
        foreach (var it in items)
        {
            // Empty stacks and groups with a non-finite position are never counted and can never
            // be picked as nearest.
            if (it.Stack < 1 || !Finite(it.X) || !Finite(it.Z)) continue;
            double spoutD = System.Math.Sqrt((double)(it.X - spoutX) * (it.X - spoutX)
                                             + (double)(it.Z - spoutZ) * (it.Z - spoutZ));
            // The area is always measured from the spout, even when the nearest group is chosen by
            // distance from the body.
            if (spoutD > Area) continue;
            units += it.Stack;
            double pick = useBody
                ? System.Math.Sqrt((double)(it.X - bodyX) * (it.X - bodyX) + (double)(it.Z - bodyZ) * (it.Z - bodyZ))
                : spoutD;
            // The first counted group always wins. A tie goes to the lower id, so the pick does
            // not depend on list order.
            if (!any || pick < nearest || (pick == nearest && it.Id < nearestId))
            {
                any = true; nearest = pick; nearestId = it.Id; nearestX = it.X; nearestZ = it.Z;
            }
        }
        // Example: stacks of 3 and 5 within 6 of the spout and one of 4 at 7 give Units 8.
        return any ? new LyingRead((int)System.Math.Min(units, int.MaxValue), nearestId, nearestX, nearestZ) : default;
    }
}
