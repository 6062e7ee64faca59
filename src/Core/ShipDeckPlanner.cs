/*
 * Keeps up to 256 standable deck points on an integer grid. Each point has ship-local coordinates,
 * a blocked flag, a rim flag and a distance to the rim, and the class answers where an NPC should
 * board, stand or step off. Callers fill it with Clear then Add, may block areas with Exclude, and
 * then query. Rim flags and distances are rebuilt lazily by EnsureEdges the first time a query
 * needs them after the cell set changed. Cells are addressed by insertion index, which the choose
 * and nearest methods return and which TryGet, IsEdge and ShipBoardAnchor.Update take.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A map of a ship's standable surface, in ship-local coordinates, on a grid of cells.
    /// No game types: unit testable.</summary>
    public sealed class ShipDeckPlanner
    {
        /// <summary>
        /// Parallel arrays indexed by insertion order. Only the first Count entries are meaningful;
        /// Clear just resets Count and leaves older values to be overwritten by later Add calls.
        /// </summary>
        private readonly float[] x = new float[256];
        private readonly float[] y = new float[256];
        private readonly float[] z = new float[256];
        private readonly int[] ix = new int[256];
        private readonly int[] iz = new int[256];
        private readonly bool[] blocked = new bool[256];
        private readonly bool[] edge = new bool[256];
        private readonly float[] edgeDistance = new float[256];
        // cell lookup by packed grid key
        private readonly Dictionary<long, int> cells = new Dictionary<long, int>(256);

        /// <summary>Standable cells recorded.</summary>
        public int Count { get; private set; }
        /// <summary>Cells dropped because they were duplicates, invalid, or the plan was full.</summary>
        public int Refused { get; private set; }
        /// <summary>Prefer cells at least this far from any open edge when choosing a hold point.</summary>
        public float EdgeMargin { get; set; } = 0.6f;

        /// <summary>Starts an empty plan.</summary>
        public void Clear()
        {
            Count = 0;
            Refused = 0;
            cells.Clear();
            // Marks the rim data stale so the next query rebuilds it for the new, empty cell set.
            edgesCurrent = false;
        }

        private static long Key(int a, int b)
        {
            // Puts a in the high 32 bits and b, zero-extended through uint, in the low 32 bits, so
            // every pair gets a distinct key. For example, Key(1, -1) is 0x1FFFFFFFF and Key(0,
            // -1) is 0xFFFFFFFF.
            return (((long)a) << 32) ^ (uint)b;
        }

        /// <summary>Records one standable point (ship-local). Returns false when it is already there, invalid or the plan is full.</summary>
        public bool Add(int cellX, int cellZ, float localX, float localY, float localZ, float normalY, bool isBlocked)
        {
            // Every refused call increments Refused, whatever the reason. A repeated grid
            // coordinate is refused even when its position differs, so the first sample of a cell
            // wins.
            if (Count >= 256 || cells.ContainsKey(Key(cellX, cellZ)) ||
                !ShipPassengerRules.Finite(localX) || !ShipPassengerRules.Finite(localY) ||
                !ShipPassengerRules.Finite(localZ) || !ShipPassengerRules.Finite(normalY))
            {
                Refused++;
                return false;
            }
            // A stored cell takes the next free index. A steep one is stored but blocked, so it
            // still counts as present for the rim test.
            int i = Count;
            Count++;
            ix[i] = cellX;
            iz[i] = cellZ;
            x[i] = localX;
            y[i] = localY;
            z[i] = localZ;
            // a steep face is not walkable deck
            blocked[i] = isBlocked || normalY < 0.7f;
            cells[Key(cellX, cellZ)] = i;
            // Adding a cell can turn a neighbour from rim into interior, so the rim data must be
            // recomputed.
            edgesCurrent = false;
            return true;
        }

        /// <summary>Blocks every cell within the radius horizontally</summary>
        public void Exclude(float centerX, float centerZ, float radius)
        {
            // Invalid or non-positive input is ignored. Blocking never changes which cells exist,
            // so the rim data stays valid and edgesCurrent is left alone.
            if (!ShipPassengerRules.Finite(centerX) || !ShipPassengerRules.Finite(centerZ) ||
                !ShipPassengerRules.Finite(radius) || radius <= 0f)
            {
                return;
            }
            float r2 = radius * radius;
            for (int i = 0; i < Count; i++)
            {
                float dx = x[i] - centerX;
                float dz = z[i] - centerZ;
                // The test compares squared distances, and a cell exactly on the radius is blocked
                // too.
                if (dx * dx + dz * dz <= r2)
                {
                    blocked[i] = true;
                }
            }
        }

        /// <summary>
        /// True while edge and edgeDistance match the current cell set. EnsureEdges sets it; Clear
        /// and Add clear it.
        /// </summary>
        private bool edgesCurrent;

        /// <summary>Marks which cells touch the open rim (a 4-neighbour cell is missing) and how far each cell is from
        /// the nearest rim cell. Computed lazily: Clear and Add invalidate it.</summary>
        private void EnsureEdges()
        {
            if (edgesCurrent)
            {
                return;
            }
            for (int i = 0; i < Count; i++)
            {
                // A blocked cell still counts as a present neighbour here, so only absent grid
                // cells make a rim. NearestBoundary adds blocked neighbours separately.
                edge[i] = !cells.ContainsKey(Key(ix[i] + 1, iz[i])) || !cells.ContainsKey(Key(ix[i] - 1, iz[i]))
                    || !cells.ContainsKey(Key(ix[i], iz[i] + 1)) || !cells.ContainsKey(Key(ix[i], iz[i] - 1));
            }
            // A brute-force scan over all rim cells for each interior cell, at most 256 by 256
            // pairs. It compares squared distances and takes one square root at the end.
            for (int i = 0; i < Count; i++)
            {
                if (edge[i])
                {
                    edgeDistance[i] = 0f;
                    continue;
                }
                float best = float.MaxValue;
                for (int j = 0; j < Count; j++)
                {
                    if (edge[j])
                    {
                        float ex = x[i] - x[j];
                        float ez = z[i] - z[j];
                        float d = ex * ex + ez * ez;
                        if (d < best)
                        {
                            best = d;
                        }
                    }
                }
                edgeDistance[i] = best == float.MaxValue ? float.MaxValue : (float)Math.Sqrt(best);
            }
            edgesCurrent = true;
        }

        /// <summary>Whether the cell at index touches the open rim</summary>
        public bool IsEdge(int index)
        {
            EnsureEdges();
            return index >= 0 && index < Count && edge[index];
        }

        /// <summary>Whether the cell at index is blocked</summary>
        public bool IsBlocked(int index)
        {
            return index >= 0 && index < Count && blocked[index];
        }

        /// <summary>Horizontal distance from the cell to the nearest open rim cell</summary>
        public float EdgeDistance(int index)
        {
            EnsureEdges();
            // An out-of-range index gives NaN rather than a distance, so any comparison the caller
            // makes with it is false.
            return index < 0 || index >= Count ? float.NaN : edgeDistance[index];
        }

        /// <summary>Reads one cell. Returns false when there is no such cell.</summary>
        public bool TryGet(int index, out float localX, out float localY, out float localZ)
        {
            if (index < 0 || index >= Count)
            {
                // On failure the outputs are NaN, so a caller that ignores the return value gets
                // values that fail every comparison.
                localX = localY = localZ = float.NaN;
                return false;
            }
            localX = x[index]; localY = y[index]; localZ = z[index];
            return true;
        }

        /// <summary>Unblocked cells at least 0.6 m from any open rim</summary>
        public int UsableCount()
        {
            EnsureEdges();
            int n = 0;
            for (int i = 0; i < Count; i++)
            {
                // Rim cells have distance 0, so they are never counted as usable.
                if (!blocked[i] && edgeDistance[i] >= 0.6f)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Where an NPC follows a commander: the point 1.75 m behind him and 1 m to his right,
        /// recomputed from the commander's heading. Pure: commander position and forward direction in, offset out.
        /// Returns false when the forward direction is too small to define a heading.</summary>
        public static bool FollowOffset(float commanderX, float commanderZ, float forwardX, float forwardZ,
            out float offsetX, out float offsetZ)
        {
            // The outputs are NaN on every false return.
            offsetX = offsetZ = float.NaN;
            if (!ShipPassengerRules.Finite(commanderX) || !ShipPassengerRules.Finite(commanderZ)
                || !ShipPassengerRules.Finite(forwardX) || !ShipPassengerRules.Finite(forwardZ))
            {
                return false;
            }
            float horizontal = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            if (horizontal < 0.001f)
            {
                return false;
            }
            // Normalising makes the offset independent of the forward vector's length: (0, 1) and
            // (0, 5) give the same result.
            float nx = forwardX / horizontal;
            float nz = forwardZ / horizontal;
            // To the right of the heading: (nz, -nx) once forward is horizontal.
            float rx = nz;
            float rz = -nx;
            // Example: a commander at (0, 0) with forward (0, 1) gives right (1, 0) and offset (1,
            // -1.75).
            offsetX = commanderX - nx * 1.75f + rx * 1f;
            offsetZ = commanderZ - nz * 1.75f + rz * 1f;
            return true;
        }

        /// <summary>Where a walking NPC should board: an unblocked cell within reachable height, nearest to him,
        /// with rim cells counted 1.5 m closer. Returns the cell index, or -1 when the plan has no such cell.</summary>
        public int ChooseBoardingPoint(float npcX, float npcZ, float npcY)
        {
            if (!ShipPassengerRules.Finite(npcX) || !ShipPassengerRules.Finite(npcZ) || !ShipPassengerRules.Finite(npcY))
            {
                return -1;
            }
            EnsureEdges();
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                // Blocked cells are skipped, as are cells whose height above the NPC fails
                // ShipPassengerRules.HeightReachable; the rim flag only adjusts the distance.
                if (blocked[i] || !ShipPassengerRules.HeightReachable(y[i] - npcY))
                {
                    continue;
                }
                float dx = x[i] - npcX;
                float dz = z[i] - npcZ;
                // Example: an interior cell 2 m away scores 2 and a rim cell 3 m away scores 1.5,
                // so the rim cell wins. The score can go negative.
                float effective = (float)Math.Sqrt(dx * dx + dz * dz) - (edge[i] ? 1.5f : 0f);
                const float equalGain = 0.0001f;
                // A later cell must beat the best by more than 0.0001, so near-ties go to the
                // lower index.
                if (effective < bestDistance - equalGain)
                {
                    bestDistance = effective;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Where a passenger holds position: the unblocked cell nearest the desired point, preferring cells kept
        /// off the hull edge and clear of the commander; ties go to the cell nearest the NPC. Returns the cell index,
        /// -1 if there is none. <paramref name="previous"/> is the hysteresis memory: the previous cell stays unless
        /// the new one is clearly better.</summary>
        public int ChooseHoldPoint(float desiredX, float desiredZ, float npcX, float npcZ,
            float commanderX, float commanderZ, int previous)
        {
            if (!ShipPassengerRules.Finite(desiredX) || !ShipPassengerRules.Finite(desiredZ))
            {
                return -1;
            }
            EnsureEdges();
            // Without a valid NPC position, ties are not broken by NPC distance. Without a valid
            // commander position, the commander rule is off.
            bool haveNpc = ShipPassengerRules.Finite(npcX) && ShipPassengerRules.Finite(npcZ);
            bool haveOwner = ShipPassengerRules.Finite(commanderX) && ShipPassengerRules.Finite(commanderZ);
            // Prefer a cell off the edge and clear of the commander, then relax one rule at a time
            float bestDistance;
            // Pass 1 requires both EdgeMargin and 0.9 m from the commander, pass 2 drops the
            // margin, and pass 3 drops both. bestDistance comes from whichever pass succeeded, so
            // -1 only comes back when every cell is blocked or the plan is empty.
            int chosen = Pick(desiredX, desiredZ, npcX, npcZ, haveNpc, commanderX, commanderZ, haveOwner,
                true, true, out bestDistance);
            if (chosen < 0)
            {
                chosen = Pick(desiredX, desiredZ, npcX, npcZ, haveNpc, commanderX, commanderZ, haveOwner,
                    false, true, out bestDistance);
            }
            if (chosen < 0)
            {
                chosen = Pick(desiredX, desiredZ, npcX, npcZ, haveNpc, commanderX, commanderZ, haveOwner,
                    false, false, out bestDistance);
            }
            if (chosen < 0)
            {
                return -1;
            }
            // Hysteresis: keep the previous cell unless the chosen one beats it by 0.6 m, or the commander is near it
            if (previous >= 0 && previous < Count && previous != chosen && !blocked[previous])
            {
                // The previous cell must sit at least EdgeMargin from the rim, unless the new
                // choice is itself a rim cell.
                bool previousSafe = edgeDistance[previous] >= EdgeMargin || (chosen >= 0 && edge[chosen]);
                bool commanderNotNear = !haveOwner || Distance(previous, commanderX, commanderZ) >= 0.9f;
                // Example: with the chosen cell 1.0 m from the desired point, a previous cell 1.5
                // m away is kept and one 1.7 m away is replaced.
                if (previousSafe && commanderNotNear && Distance(previous, desiredX, desiredZ) <= bestDistance + 0.6f)
                {
                    return previous;
                }
            }
            return chosen;
        }

        /// <summary>
        /// One filtered nearest-cell scan, used by each pass of ChooseHoldPoint. It reads
        /// edgeDistance, so EnsureEdges must have run first.
        /// </summary>
        private int Pick(float desiredX, float desiredZ, float npcX, float npcZ, bool haveNpc,
            float commanderX, float commanderZ, bool haveOwner, bool requireMargin, bool keepCommanderClear,
            out float bestDistance)
        {
            int best = -1;
            bestDistance = float.MaxValue;
            float bestTie = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                if (blocked[i] || (requireMargin && edgeDistance[i] < EdgeMargin))
                {
                    continue;
                }
                if (keepCommanderClear && haveOwner && Distance(i, commanderX, commanderZ) < 0.9f)
                {
                    continue;
                }
                float d = Distance(i, desiredX, desiredZ);
                float tie = haveNpc ? Distance(i, npcX, npcZ) : 0f;
                // Distances within 0.0001 count as equal and are then decided by distance to the
                // NPC. Without an NPC every tie value is 0, so the lower index keeps its place.
                if (d < bestDistance - 0.0001f || (Math.Abs(d - bestDistance) <= 0.0001f && tie < bestTie))
                {
                    best = i;
                    bestDistance = d;
                    bestTie = tie;
                }
            }
            return best;
        }

        /// <summary>
        /// The distance is horizontal only; the cell's Y coordinate is ignored.
        /// </summary>
        private float Distance(int i, float px, float pz)
        {
            float dx = x[i] - px;
            float dz = z[i] - pz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Nearest unblocked cell that touches the open rim</summary>
        public int NearestRim(float px, float pz)
        {
            if (!ShipPassengerRules.Finite(px) || !ShipPassengerRules.Finite(pz))
            {
                return -1;
            }
            EnsureEdges();
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                // Only unblocked rim cells qualify, so -1 also comes back when every rim cell is
                // blocked.
                if (blocked[i] || !edge[i])
                {
                    continue;
                }
                float d = Distance(i, px, pz);
                if (d < bestDistance - 0.0001f)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>Nearest unblocked cell that touches the open rim or a blocked cell</summary>
        public int NearestBoundary(float px, float pz)
        {
            if (!ShipPassengerRules.Finite(px) || !ShipPassengerRules.Finite(pz))
            {
                return -1;
            }
            EnsureEdges();
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                if (blocked[i])
                {
                    continue;
                }
                // A cell counts as boundary when it is on the rim, or when one of its four grid
                // neighbours exists and is blocked, for example beside an area marked by Exclude.
                bool boundary = edge[i] || BlockedAt(ix[i] + 1, iz[i]) || BlockedAt(ix[i] - 1, iz[i])
                    || BlockedAt(ix[i], iz[i] + 1) || BlockedAt(ix[i], iz[i] - 1);
                if (!boundary)
                {
                    continue;
                }
                float d = Distance(i, px, pz);
                if (d < bestDistance - 0.0001f)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            return best;
        }

        private bool BlockedAt(int cellX, int cellZ)
        {
            int other;
            // An absent neighbour gives false here; absent cells are covered by the rim flag
            // instead.
            return cells.TryGetValue(Key(cellX, cellZ), out other) && blocked[other];
        }
    }
}
