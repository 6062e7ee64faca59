/*
 * Assigns ordered plot spots to requested crops in runs. Valid requests are sorted by growth time
 * and then rotated by the cycle number. Spots are filled crop after crop, switching when a crop
 * runs out or its run reaches the group size, and each run gets its own block index. Counts left
 * over when the spots run out are reported as unplaced.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FarmCropRequest
    {
        public FarmSeedDef Def = new FarmSeedDef();
        public int Count;
    }

    public readonly struct FarmAssignment
    {
        public readonly FarmPoint Spot;
        public readonly string Sapling;
        /// <summary>Group index; increments whenever the crop changes or a group is full.</summary>
        public readonly int Block;
        public FarmAssignment(FarmPoint spot, string sapling, int block)
        {
            Spot = spot;
            Sapling = sapling;
            Block = block;
        }
    }

    public sealed class FarmCropPlanResult
    {
        public readonly System.Collections.Generic.List<FarmAssignment> Assignments =
            new System.Collections.Generic.List<FarmAssignment>();
        /// <summary>
        /// Keyed by sapling name; only crops that still have units left appear here.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, int> Unplaced =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
    }

    public static class FarmCropPlan
    {
        public static FarmCropPlanResult Plan(System.Collections.Generic.IReadOnlyList<FarmPoint> spots,
                                              System.Collections.Generic.IReadOnlyList<FarmCropRequest> requests,
                                              int groupSize, int cycle)
        {
            var result = new FarmCropPlanResult();
            int active = FarmLayout.EffectiveGroupSize(groupSize);
            // Sorted by shortest maximum growth time first. A zero or negative time sorts last,
            // and ties fall back to ordinal sapling order.
            var crops = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(requests, r => r != null && r.Def != null && r.Def.Valid && r.Count > 0),
                    r => r.Def.GrowTimeMax > 0f ? r.Def.GrowTimeMax : float.MaxValue),
                r => r.Def.Sapling, System.StringComparer.Ordinal));
            if (crops.Count == 0) return result;

            // Explicit modular rotation.
            int offset = ((cycle % crops.Count) + crops.Count) % crops.Count;
            crops = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Skip(crops, offset), System.Linq.Enumerable.Take(crops, offset)));
            int[] remaining = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(crops, c => c.Count));
            int idx = 0, run = 0, block = 0;
            foreach (FarmPoint spot in spots)
            {
                if (System.Linq.Enumerable.All(remaining, n => n <= 0)) break;
                // Searches forward from the current crop, wrapping round. The current crop is
                // tested last, so after a full run another crop with units left is chosen first.
                if (remaining[idx] <= 0 || run >= active)
                {
                    int next = idx; bool found = false;
                    for (int step = 1; step <= crops.Count; step++)
                    {
                        int candidate = (idx + step) % crops.Count;
                        if (remaining[candidate] > 0) { next = candidate; found = true; break; }
                    }
                    if (!found) break;
                    // A new block starts when the crop changes, and also when the same crop
                    // continues after a full run. Example with an effective group size of 2 and
                    // crops A=3, B=1: A,A go in block 0, B in block 1, and A in block 2.
                    if (next != idx || run >= active) { block++; run = 0; }
                    idx = next;
                }
                result.Assignments.Add(new FarmAssignment(spot, crops[idx].Def.Sapling, block));
                remaining[idx]--;
                run++;
            }
            for (int i = 0; i < crops.Count; i++)
                if (remaining[i] > 0) result.Unplaced[crops[i].Def.Sapling] = remaining[i];
            return result;
        }
    }
}
