/*
 * Keeps a bounded grid memory of a dungeon, built up from position reports and used to choose
 * where a companion should go next. Each position falls into a 3-unit column and a 3.5-unit level,
 * which Pack squeezes into one long key, and each Cell carries flags for walkable, blocked,
 * visited, excluded, door, locked and doorway. Reveal, RevealDoor, Visit and the exclusion methods
 * change those flags, and every change runs Recompute on the cell and its neighbours, which keeps
 * the frontier set up to date. The frontier holds unvisited walkable cells that either border an
 * unknown column or are unvisited doors. The choosers rank frontier or unvisited cells by a cheap
 * straight-line score, keep the best four, and then price those four with the caller's PathCost.
 * TryRoute runs a shortest-path search over known passable cells only. The candidate lists, route
 * tables and heap are fields reused by every call, so these searches leave their contents behind
 * in place of fresh allocations.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// All growth of the map is capped at 4096 cells. Reveal, RevealDoor and ImportVisited stop
    /// adding cells at that point, and the first two also set Truncated.
    /// </summary>
    public sealed class DungeonMap
    {
        public const int LevelBits = 12;
        public const int CoordBits = 21;
        /// <summary>
        /// Offsets that shift signed coordinates into the unsigned bit fields. 1048576 is 2^20, so
        /// a 21-bit field holds columns from -1048576 to 1048575, and the 12-bit level field holds
        /// levels from -512 to 3583.
        /// </summary>
        const int LevelOffset = 512;
        const int CoordOffset = 1048576;
        /// <summary>
        /// Score multiplier for the caller's current target (StickyKey). A 30% discount keeps the
        /// current target until another option is clearly better.
        /// </summary>
        const float StickyAdvantage = 0.7f;
        const float DoorCost = 2f;
        const float HeadingBonus = 3f;
        const float VerticalCost = 1.5f;
        /// <summary>
        /// Each recorded failure raises a cell's score by 25%, so a cell with two failures scores
        /// 1.5 times its distance. TryChoke reuses this weight for the group-distance term.
        /// </summary>
        const float FailureWeight = 0.25f;
        /// <summary>
        /// The number of top-ranked candidates that InsertSorted keeps and that the choosers pass
        /// to PathCost.
        /// </summary>
        const int PathProbes = 4;
        public const int MaxPathPrices = 8;
        /// <summary>
        /// The PathCost budget left for one TryChooseFrontier call, shared across its recursive
        /// retries.
        /// </summary>
        int pricesLeft;
        /// <summary>
        /// TryRoute multiplies the step cost into any unvisited cell other than the goal by this,
        /// so routes stay on ground the companion has already walked.
        /// </summary>
        public const float RouteSeenCost = 3f;

        [Flags]
        private enum F : byte
        {
            Walk = 1,
            Block = 2,
            Visited = 4,
            Excluded = 8,
            Door = 16,
            Locked = 32,
            Doorway = 64
        }

        /// <summary>
        /// The X, Y and Z fields hold the sampled world position, not the column centre. Cells
        /// loaded by ImportVisited are the exception and sit at the column centre. Fails counts
        /// failed path probes and stops at 255.
        /// </summary>
        private sealed class Cell
        {
            public long Key;
            public int Cx, Cz, Level;
            public float X, Y, Z;
            public float NormalX, NormalZ; // outward direction at a doorway; zero unknown
            public F Flags;
            public byte Fails;
        }

        /// <summary>
        /// A circle on the horizontal plane to keep away from until the timer passes Until.
        /// IsDangerous drops expired entries.
        /// </summary>
        private sealed class Danger
        {
            public float X, Z, Radius;
            public double Until; // world gametimer
        }

        private readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        /// <summary>
        /// Keys of the cells that Recompute currently rates as worth exploring. Cells are only
        /// added here by Recompute, and Visit, MarkFailure, Exclude, RevealDoor and Recompute
        /// remove them.
        /// </summary>
        private readonly HashSet<long> frontier = new HashSet<long>();
        private readonly List<Danger> dangers = new List<Danger>();
        /// <summary>
        /// These two lists are kept in step. Index i of candidateScores is the score of
        /// candidates[i], sorted ascending, with at most PathProbes entries.
        /// </summary>
        readonly List<Cell> candidates = new List<Cell>(64);
        readonly List<float> candidateScores = new List<float>(64);
        /// <summary>
        /// Dijkstra scratch space for TryRoute. It holds the best known cost to each key and the
        /// predecessor of each key.
        /// </summary>
        readonly Dictionary<long, float> routeCost = new Dictionary<long, float>();
        readonly Dictionary<long, long> routePrev = new Dictionary<long, long>();
        /// <summary>
        /// Binary min-heap of (cost, key) pairs ordered by cost. Outdated entries are not removed
        /// here. TryRoute skips them when they are popped.
        /// </summary>
        readonly List<KeyValuePair<float, long>> routeHeap = new List<KeyValuePair<float, long>>();
        readonly List<Cell> routePath = new List<Cell>(128);

        public int Count { get { return cells.Count; } }
        public int FrontierCount { get { return frontier.Count; } }
        /// <summary>
        /// VisitedCount and Discovered only ever rise. Discovered counts cells created by Reveal or
        /// RevealDoor, or a larger value passed to RestoreCounters. VisitedCount also counts cells
        /// added by ImportVisited.
        /// </summary>
        public int VisitedCount { get; private set; }
        public int Discovered { get; private set; }
        public bool Truncated { get; private set; }
        public int FailedProbes { get; private set; }
        public int ExcludedFrontiers { get; private set; }
        public int LockedDoors { get; private set; }

        /// <summary>
        /// Floors to 3-unit columns, so negative values round down. For example, -0.5 gives -1 and
        /// 7.2 gives 2.
        /// </summary>
        public static int CellOf(float v) { return (int)Math.Floor(v / 3f); }
        /// <summary>
        /// Rounds to the nearest 3.5-unit level. For example, y = 5.0 gives floor(1.43 + 0.5) = 1,
        /// and y = 5.4 gives floor(1.54 + 0.5) = 2.
        /// </summary>
        public static int LevelOf(float y) { return (int)Math.Floor((y / 3.5f) + 0.5f); }

        public static long KeyOf(float x, float y, float z)
        {
            return Pack(CellOf(x), CellOf(z), LevelOf(y));
        }

        /// <summary>
        /// The key uses bits 42-53 for the level, bits 21-41 for cx and bits 0-20 for cz, so a key
        /// built here is never negative. Values outside a field's range are masked, so they wrap
        /// onto another cell's key.
        /// </summary>
        public static long Pack(int cx, int cz, int level)
        {
            // For example, level 0 becomes 512, and cx = cz = 0 become 1048576 in each coordinate
            // field.
            long l = (long)(level + LevelOffset) & 4095;
            long a = (long)(cx + CoordOffset) & 2097151;
            long b = (long)(cz + CoordOffset) & 2097151;
            return (l << 42) | (a << CoordBits) | b;
        }

        /// <summary>
        /// The exact inverse of Pack for any key whose top ten bits are zero.
        /// </summary>
        public static void Unpack(long key, out int cx, out int cz, out int level)
        {
            cz = (int)(key & 2097151) - CoordOffset;
            cx = (int)((key >> CoordBits) & 2097151) - CoordOffset;
            level = (int)((key >> 42) & 4095) - LevelOffset;
        }

        /// Only keys produced by KeyOf/Pack from a real position are valid; reject anything else.
        public static bool ValidKey(long key)
        {
            // Negative keys have the sign bit set, which Pack never produces.
            if (key < 0) return false;
            int cx, cz, l;
            Unpack(key, out cx, out cz, out l);
            // The round trip rejects any key with bits set above bit 53. The range checks then
            // limit columns to fewer than 20000 from the origin on each axis and levels to above
            // -400.
            return Pack(cx, cz, l) == key && Math.Abs(cx) < 20000 && Math.Abs(cz) < 20000 && l > -400 && l < 3600;
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// Returns true when this position was not known before.
        public bool Reveal(float x, float y, float z, DungeonCellKind kind)
        {
            // A NaN or infinite coordinate would produce an undefined cell index through the floor
            // and cast, so such reports are ignored.
            if (!Finite(x) || !Finite(y) || !Finite(z)) return false;
            long k = KeyOf(x, y, z);
            Cell c;
            bool isNew = !cells.TryGetValue(k, out c);
            if (isNew)
            {
                // At the cap, a report for a new position is dropped, but reports for known cells
                // still update them.
                if (cells.Count >= 4096) { Truncated = true; return false; }
                c = new Cell();
                c.Key = k;
                c.Cx = CellOf(x);
                c.Cz = CellOf(z);
                c.Level = LevelOf(y);
                c.X = x;
                c.Y = y;
                c.Z = z;
                cells.Add(k, c);
                Discovered++;
            }
            // The flags before this report, compared at the end to decide whether neighbours need
            // recomputing.
            F before = c.Flags;
            if (kind == DungeonCellKind.Walkable)
            {
                // Walk wins over Block, except on a locked door. That state is changed only by
                // RevealDoor.
                if ((c.Flags & F.Locked) == 0) c.Flags = (F)((int)(c.Flags | F.Walk) & ~(int)F.Block);
                // The stored position moves to the first walkable sample, so routes and targets
                // aim at a spot that was reported as standable.
                if (isNew || (before & F.Walk) == 0) { c.X = x; c.Y = y; c.Z = z; }
            }
            else
            {
                // A blocked report never overturns a cell that is already walkable. Conflicting
                // reports for one column therefore settle on walkable.
                if ((c.Flags & F.Walk) == 0) c.Flags |= F.Block;
            }
            // A new cell can change whether its neighbours have unknown sides, so Refresh updates
            // the neighbours too, not only the cell.
            if (isNew || c.Flags != before) Refresh(c);
            return isNew;
        }

        /// <summary>
        /// Creates cells the same way Reveal does, then sets the door state. Locked and Stuck doors
        /// become blocked. Closed doors stay walkable with the Door flag. Any other state makes the
        /// cell a plain walkable cell.
        /// </summary>
        public void RevealDoor(float x, float y, float z, DungeonDoorState state, float normalX = 0, float normalZ = 0)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z)) return;
            long k = KeyOf(x, y, z);
            Cell c;
            bool isNew = !cells.TryGetValue(k, out c);
            if (isNew)
            {
                if (cells.Count >= 4096) { Truncated = true; return; }
                c = new Cell();
                c.Key = k;
                c.Cx = CellOf(x);
                c.Cz = CellOf(z);
                c.Level = LevelOf(y);
                c.X = x;
                c.Y = y;
                c.Z = z;
                cells.Add(k, c);
                Discovered++;
            }
            F before = c.Flags;
            // Doorway is set on every door report and never cleared. TryChoke and IsChoke use it
            // even after the door opens.
            c.Flags |= F.Doorway;
            // A zero or non-finite normal leaves any earlier normal in place.
            if (Finite(normalX) && Finite(normalZ) && (normalX != 0 || normalZ != 0)) { c.NormalX = normalX; c.NormalZ = normalZ; }
            // LockedDoors is counted once per cell as it turns locked. The frontier entry is
            // dropped at once, since a cell without Walk can no longer qualify.
            if (state == DungeonDoorState.Locked || state == DungeonDoorState.Stuck)
            {
                if ((c.Flags & F.Locked) == 0) LockedDoors++;
                c.Flags = (F)((int)(c.Flags | F.Door | F.Locked | F.Block) & ~(int)F.Walk);
                frontier.Remove(k);
            }
            else
            {
                // Unlocking reverses the count, and the check on LockedDoors keeps it from going
                // below zero.
                if ((c.Flags & F.Locked) != 0 && LockedDoors > 0) LockedDoors--;
                // A closed door keeps Door, so Recompute keeps it on the frontier until visited
                // and Choose adds DoorCost. An open door loses Door and counts as ordinary floor.
                c.Flags = state == DungeonDoorState.Closed
                    ? (F)((int)(c.Flags | F.Door | F.Walk) & ~((int)F.Block | (int)F.Locked))
                    : (F)((int)(c.Flags | F.Walk) & ~((int)F.Block | (int)F.Door | (int)F.Locked));
            }
            if (isNew || c.Flags != before) Refresh(c);
        }

        /// Mark walkable cells within radius horizontally and one level vertically as done.
        public void Visit(float x, float y, float z, float radius = 2.1f)
        {
            // Standing on an unknown cell reveals it as walkable first, so the companion's own
            // position always enters the map.
            if (!Finite(x) || !Finite(y) || !Finite(z)) return;
            if (!cells.ContainsKey(KeyOf(x, y, z))) Reveal(x, y, z, DungeonCellKind.Walkable);
            int cx = CellOf(x);
            int cz = CellOf(z);
            int cl = LevelOf(y);
            // With the default radius of 2.1 the span is ceil(0.7) = 1. That searches 3x3 columns
            // on three levels, 27 lookups, and the distance check below trims the corners.
            int span = (int)Math.Ceiling(radius / 3f);
            for (int dx = -span; dx <= span; dx++)
            for (int dz = -span; dz <= span; dz++)
            for (int dl = -1; dl <= 1; dl++)
            {
                Cell c;
                if (!cells.TryGetValue(Pack(cx + dx, cz + dz, cl + dl), out c)) continue;
                if ((c.Flags & F.Walk) == 0 || (c.Flags & F.Visited) != 0) continue;
                float ex = c.X - x, ez = c.Z - z;
                if (ex * ex + ez * ez > radius * radius) continue;
                // 3.15 units is 0.9 of a level, so only cells close in height count as stood on.
                if (Math.Abs(c.Y - y) > 3.15f) continue;
                // A doorway is a goal in its own right until the companion stands inside it.
                if ((c.Flags & F.Door) != 0 && ex * ex + ez * ez > 0.81f) continue;
                // Marking a cell as visited removes it from the frontier for good, since Recompute
                // rejects visited cells. The neighbours are recomputed because their frontier
                // status can depend on this cell.
                c.Flags |= F.Visited;
                VisitedCount++;
                frontier.Remove(c.Key);
                RefreshNeighbours(c);
            }
        }

        /// <summary>
        /// A cell can exist with neither Walk nor Block, for example an unlocked door that was
        /// never reported walkable. Such a cell counts as unknown here.
        /// </summary>
        public bool IsKnown(float x, float y, float z)
        {
            Cell c;
            return cells.TryGetValue(KeyOf(x, y, z), out c) && (c.Flags & (F.Walk | F.Block)) != 0;
        }

        public bool IsVisited(float x, float y, float z)
        {
            Cell c;
            return cells.TryGetValue(KeyOf(x, y, z), out c) && (c.Flags & F.Visited) != 0;
        }

        public bool IsWalkable(float x, float y, float z)
        {
            Cell c;
            return cells.TryGetValue(KeyOf(x, y, z), out c) && (c.Flags & F.Walk) != 0;
        }

        public bool IsBlocked(float x, float y, float z)
        {
            Cell c;
            return cells.TryGetValue(KeyOf(x, y, z), out c) && (c.Flags & F.Block) != 0;
        }

        public bool IsFrontier(long key) { return frontier.Contains(key); }

        /// Carry throughput across a relaunch without weakening the 4096-cell limit.
        public void RestoreCounters(int discovered)
        {
            // Only raises the count, so a smaller stored value never lowers progress made in this
            // session. No cells are created.
            if (discovered > Discovered) Discovered = discovered;
        }

        public bool IsExcluded(float x, float y, float z)
        {
            Cell c;
            return cells.TryGetValue(KeyOf(x, y, z), out c) && (c.Flags & F.Excluded) != 0;
        }

        /// <summary>
        /// The first failure only raises the cell's score through Fails. The second excludes the
        /// cell and takes it off the frontier. Unknown keys are ignored.
        /// </summary>
        public void MarkFailure(long key)
        {
            Cell c;
            if (!cells.TryGetValue(key, out c)) return;
            if (c.Fails < 255) c.Fails++;
            if (c.Fails >= 2 && (c.Flags & F.Excluded) == 0)
            {
                c.Flags |= F.Excluded;
                frontier.Remove(key);
                ExcludedFrontiers++;
            }
        }

        /// <summary>
        /// Excludes at once, whatever the failure count. ExcludedFrontiers rises only the first
        /// time a cell is excluded.
        /// </summary>
        public void Exclude(long key)
        {
            Cell c;
            if (!cells.TryGetValue(key, out c)) return;
            if ((c.Flags & F.Excluded) == 0) ExcludedFrontiers++;
            c.Flags |= F.Excluded;
            frontier.Remove(key);
        }

        /// Remember where a useless dead end sent the companion. Bounded and short-lived, so a
        /// bad day does not poison the whole site.
        public void AddDanger(float x, float z, float radius, double until)
        {
            // The negated comparison also rejects a NaN radius.
            if (!Finite(x) || !Finite(z) || !(radius > 0)) return;
            foreach (Danger d in dangers)
            {
                float ex = d.X - x, ez = d.Z - z;
                // A point within 2 units (2 squared is 4) of an existing zone extends that zone's
                // expiry and radius, and no new entry is added.
                if (ex * ex + ez * ez < 4f)
                {
                    d.Until = Math.Max(d.Until, until);
                    d.Radius = Math.Max(d.Radius, radius);
                    return;
                }
            }
            // Only 32 zones are kept. The oldest entry, at index 0, is dropped to make room.
            if (dangers.Count >= 32) dangers.RemoveAt(0);
            dangers.Add(new Danger { X = x, Z = z, Radius = radius, Until = until });
        }

        public bool IsDangerous(float x, float z, double now)
        {
            // Walks the list backwards so that RemoveAt on an expired entry does not skip the next
            // one. The scan returns at the first match, so entries after that point are not pruned
            // on this call.
            for (int i = dangers.Count - 1; i >= 0; i--)
            {
                Danger d = dangers[i];
                if (d.Until < now) { dangers.RemoveAt(i); continue; }
                float ex = d.X - x, ez = d.Z - z;
                if (ex * ex + ez * ez <= d.Radius * d.Radius) return true;
            }
            return false;
        }

        public int DangerCount { get { return dangers.Count; } }

        /// <summary>
        /// The number of frontier cells whose position lies outside every live danger circle at
        /// time now.
        /// </summary>
        public int SafeFrontierCount(double now)
        {
            int n = 0;
            foreach (long key in frontier)
            {
                Cell c;
                if (cells.TryGetValue(key, out c) && !IsDangerous(c.X, c.Z, now)) n++;
            }
            return n;
        }

        /// Pick the nearest reachable frontier. pathCost must be a real distance along our own
        /// memory.
        public bool TryChooseFrontier(in DungeonFrontierQuery q, out DungeonFrontier best)
        {
            // Resets the PathCost budget to MaxPathPrices. Choose and its retries then call
            // PathCost at most eight times in total for this request.
            pricesLeft = MaxPathPrices;
            return Choose(in q, out best);
        }

        bool Choose(in DungeonFrontierQuery q, out DungeonFrontier best)
        {
            best = default(DungeonFrontier);
            // The first pass ranks every eligible frontier cell by a cheap score, and InsertSorted
            // keeps only the best PathProbes of them.
            if (frontier.Count == 0) return false;
            candidates.Clear();
            candidateScores.Clear();
            foreach (long key in frontier)
            {
                Cell c;
                if (!cells.TryGetValue(key, out c)) continue;
                // Blocked and excluded cells are skipped even if they are still in the frontier
                // set.
                if ((c.Flags & (F.Block | F.Excluded)) != 0) continue;
                if (IsDangerous(c.X, c.Z, q.Now)) continue;
                float ex = c.X - q.FromX, ez = c.Z - q.FromZ;
                // Example with the companion 6 units away on the same height: the score starts at
                // 6. One failure makes it 6 x 1.25 = 7.5, and a closed door adds DoorCost for 9.5.
                float score = (float)Math.Sqrt(ex * ex + ez * ez) + VerticalCost * Math.Abs(c.Y - q.FromY);
                score *= 1f + FailureWeight * c.Fails;
                if ((c.Flags & F.Door) != 0) score += DoorCost;
                // Cells in front of the heading get a bonus. A cell straight ahead (dot 1) loses
                // 3, making the example 6.5. Cells more than 60 degrees off (dot 0.5 or less), and
                // cells closer than 0.5 units, get nothing.
                if (q.HeadingX != 0 || q.HeadingZ != 0)
                {
                    float dist = (float)Math.Sqrt(ex * ex + ez * ez);
                    if (dist > 0.5f)
                    {
                        float dot = (ex * q.HeadingX + ez * q.HeadingZ) / dist;
                        if (dot > 0.5f) score -= HeadingBonus * dot;
                    }
                }
                // The sticky discount comes last. The example then becomes 6.5 x 0.7 = 4.55.
                if (c.Key == q.StickyKey) score *= StickyAdvantage;
                InsertSorted(c, score);
            }
            if (candidates.Count == 0) return false;

            // Pay PathCost only for the few best candidates, never once per frontier.
            int limit = q.PathCost != null ? Math.Min(PathProbes, candidates.Count) : 1;
            // Without PathCost, only the top candidate is considered and its cheap score is final.
            // With PathCost, up to four candidates are priced and the cheap score is replaced by
            // the path cost.
            float bestScore = float.PositiveInfinity;
            Cell bestCell = null;
            bool broken = false;
            for (int i = 0; i < limit; i++)
            {
                Cell c = candidates[i];
                float score = candidateScores[i];
                // Once the budget is spent, the remaining candidates keep their cheap scores and
                // still compete.
                if (q.PathCost != null && pricesLeft > 0)
                {
                    pricesLeft--;
                    float menu = q.PathCost(new DungeonPoint(c.X, c.Y, c.Z));
                    // A negative or NaN price means no path. The cell gains a failure (and is
                    // excluded on the second), and the loop moves on to the next candidate.
                    if (menu < 0f || float.IsNaN(menu))
                    {
                        MarkFailure(c.Key);
                        FailedProbes++;
                        broken = true;
                        continue;
                    }
                    // Rebuilt from the path cost with the same failure factor and door penalty.
                    // The heading bonus is not applied, so after pricing the cell's direction no
                    // longer matters.
                    score = menu * (1f + FailureWeight * c.Fails) + ((c.Flags & F.Door) != 0 ? DoorCost : 0f);
                    if (c.Key == q.StickyKey) score *= StickyAdvantage;
                }
                // Equal scores go to the lower key, so the choice does not depend on the order of
                // the hash set.
                if (score < bestScore || (score == bestScore && bestCell != null && c.Key < bestCell.Key))
                {
                    bestScore = score;
                    bestCell = c;
                }
            }
            // If every probed candidate failed, the ranking runs again. The failed cells now carry
            // higher scores or are excluded, so different cells may come first. Each retry has
            // spent at least one price, so the recursion ends within the budget of eight.
            if (bestCell == null) return broken && pricesLeft > 0 && Choose(in q, out best);

            best = new DungeonFrontier
            {
                Key = bestCell.Key,
                X = bestCell.X,
                Y = bestCell.Y,
                Z = bestCell.Z,
                NormalX = bestCell.NormalX,
                NormalZ = bestCell.NormalZ,
                Score = bestScore,
                Door = (bestCell.Flags & F.Door) != 0,
                Valid = true
            };
            return true;
        }

        /// Nearest walkable cell that has not been visited yet.
        public bool TryChooseVantage(in DungeonFrontierQuery q, out DungeonFrontier best)
        {
            // Ranks unvisited walkable cells in the whole map, not just the frontier. This gives a
            // place to stand when no frontier is usable.
            best = default(DungeonFrontier);
            candidates.Clear();
            candidateScores.Clear();
            foreach (KeyValuePair<long, Cell> pair in cells)
            {
                Cell c = pair.Value;
                if ((c.Flags & F.Walk) == 0) continue;
                // Doors and locked cells are never vantage points, even when walkable.
                if ((c.Flags & (F.Block | F.Visited | F.Excluded | F.Door | F.Locked)) != 0) continue;
                if (IsDangerous(c.X, c.Z, q.Now)) continue;
                float ex = c.X - q.FromX, ez = c.Z - q.FromZ;
                float dist = (float)Math.Sqrt(ex * ex + ez * ez);
                // Never the ground underfoot: standing on a cell is what Visit is for.
                if (dist < 2.3f && Math.Abs(c.Y - q.FromY) < 3.15f) continue;
                float score = dist + VerticalCost * Math.Abs(c.Y - q.FromY);
                if (c.Key == q.StickyKey) score *= StickyAdvantage;
                InsertSorted(c, score);
            }
            // Same shortlist as Choose. Math.Min(1, ...) covers an empty list. This method does
            // not use the pricesLeft budget, so every shortlisted candidate is priced.
            int limit = q.PathCost != null ? Math.Min(PathProbes, candidates.Count) : Math.Min(1, candidates.Count);
            float bestScore = float.PositiveInfinity;
            Cell bestCell = null;
            for (int i = 0; i < limit; i++)
            {
                Cell c = candidates[i];
                float score = candidateScores[i];
                if (q.PathCost != null)
                {
                    float menu = q.PathCost(new DungeonPoint(c.X, c.Y, c.Z));
                    // A failed price excludes the cell at once without counting it. There is no
                    // retry, so the method can return false while other cells remain.
                    if (menu < 0f || float.IsNaN(menu)) { c.Flags |= F.Excluded; continue; }
                    score = menu;
                    if (c.Key == q.StickyKey) score *= StickyAdvantage;
                }
                if (score < bestScore) { bestScore = score; bestCell = c; }
            }
            if (bestCell == null) return false;
            best = new DungeonFrontier
            {
                Key = bestCell.Key, X = bestCell.X, Y = bestCell.Y, Z = bestCell.Z,
                Score = bestScore, Valid = true
            };
            return true;
        }

        /// <summary>
        /// True while the cell is walkable and not blocked, visited, excluded or locked. Unlike
        /// TryChooseVantage, the Door flag is not checked here.
        /// </summary>
        public bool IsVantage(long key)
        {
            Cell c;
            return cells.TryGetValue(key, out c) && (c.Flags & F.Walk) != 0
                && (c.Flags & (F.Block | F.Visited | F.Excluded | F.Locked)) == 0;
        }

        /// <summary>
        /// Sets Excluded without recomputing, so TryChooseVantage and IsVantage stop accepting the
        /// cell.
        /// </summary>
        public void DropVantage(long key)
        {
            Cell c;
            if (cells.TryGetValue(key, out c)) c.Flags |= F.Excluded;
        }

        /// <summary>
        /// The rule TryRoute, Anchor, TryChoke and TrySearchPoint use for a cell that can be stood
        /// on.
        /// </summary>
        static bool Passable(Cell c) { return (c.Flags & F.Walk) != 0 && (c.Flags & (F.Block | F.Locked)) == 0; }

        /// <summary>
        /// Ties a world point to the map. It returns its own cell if that cell is passable, else
        /// the nearest passable cell among the 27 surrounding columns and levels, else null.
        /// </summary>
        Cell Anchor(float x, float y, float z)
        {
            Cell c;
            if (cells.TryGetValue(KeyOf(x, y, z), out c) && Passable(c)) return c;
            int cx = CellOf(x), cz = CellOf(z), cl = LevelOf(y);
            Cell best = null;
            float bestD = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            for (int dl = -1; dl <= 1; dl++)
            {
                Cell o;
                if (!cells.TryGetValue(Pack(cx + dx, cz + dz, cl + dl), out o) || !Passable(o)) continue;
                float ex = o.X - x, ez = o.Z - z;
                // Squared horizontal distance plus plain height difference, so a cell 1 unit
                // across and 2 units up scores 1 + 2 = 3.
                float d = ex * ex + ez * ez + Math.Abs(o.Y - y);
                if (d < bestD) { bestD = d; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Sift-up on a binary heap stored in the list. The parent of index i is (i - 1) / 2.
        /// </summary>
        void HeapPush(float cost, long key)
        {
            routeHeap.Add(new KeyValuePair<float, long>(cost, key));
            int i = routeHeap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (routeHeap[parent].Key <= routeHeap[i].Key) break;
                KeyValuePair<float, long> t = routeHeap[parent];
                routeHeap[parent] = routeHeap[i];
                routeHeap[i] = t;
                i = parent;
            }
        }

        /// <summary>
        /// Moves the last entry to the root and sifts it down to the smaller child. The callers pop
        /// only while the heap is not empty.
        /// </summary>
        KeyValuePair<float, long> HeapPop()
        {
            KeyValuePair<float, long> first = routeHeap[0];
            int last = routeHeap.Count - 1;
            routeHeap[0] = routeHeap[last];
            routeHeap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int l = 2 * i + 1, r = l + 1, smallest = i;
                if (l < routeHeap.Count && routeHeap[l].Key < routeHeap[smallest].Key) smallest = l;
                if (r < routeHeap.Count && routeHeap[r].Key < routeHeap[smallest].Key) smallest = r;
                if (smallest == i) break;
                KeyValuePair<float, long> t = routeHeap[smallest];
                routeHeap[smallest] = routeHeap[i];
                routeHeap[i] = t;
                i = smallest;
            }
            return first;
        }

        /// Two diagonal neighbours may have a doorpost between them. A corner with either
        /// orthogonal pillar is not a magic shortcut around it.
        bool BlockedColumn(int cx, int cz, int level)
        {
            Cell c;
            return cells.TryGetValue(Pack(cx, cz, level), out c) && (c.Flags & F.Block) != 0 && (c.Flags & F.Walk) == 0;
        }

        /// Best route through known cells only: known, walkable, no locked blockage, and no
        /// passage through a doorpost of a diagonal move.
        public bool TryRoute(DungeonPoint from, DungeonPoint to, float leg, out DungeonPoint waypoint, out float length)
        {
            // The result defaults to the target itself. The method returns false if either end
            // cannot be anchored, if leg is not positive or NaN, or if the search fails.
            waypoint = to;
            length = float.PositiveInfinity;
            if (!@from.Finite || !to.Finite || !(leg > 0f)) return false;
            Cell start = Anchor(@from.X, @from.Y, @from.Z);
            Cell goal = Anchor(to.X, to.Y, to.Z);
            if (start == null || goal == null) return false;
            // Both ends in the same cell: the route is a single hop of DungeonPoint.Flat length.
            if (start.Key == goal.Key) { length = DungeonPoint.Flat(@from, to); return true; }

            routeCost.Clear();
            routePrev.Clear();
            routeHeap.Clear();
            routeCost[start.Key] = 0;
            HeapPush(0, start.Key);
            bool reached = false;
            int expanded = 0;
            // Dijkstra over known cells. The cap of 4096 expansions matches the cell cap, so every
            // cell is settled at most once.
            while (routeHeap.Count > 0 && expanded < 4096)
            {
                KeyValuePair<float, long> top = HeapPop();
                float g;
                // Lazy deletion. An entry whose cost is above the best recorded for its key is
                // outdated and skipped.
                if (!routeCost.TryGetValue(top.Value, out g) || top.Key > g) continue;
                if (top.Value == goal.Key) { reached = true; break; }
                expanded++;
                Cell cur = cells[top.Value];
                for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    bool diag = dx != 0 && dz != 0;
                    // A diagonal move is refused if either of the two orthogonal cells beside the
                    // corner is a wall at this level.
                    if (diag && (BlockedColumn(cur.Cx + dx, cur.Cz, cur.Level) || BlockedColumn(cur.Cx, cur.Cz + dz, cur.Level))) continue;
                    for (int dl = -1; dl <= 1; dl++)
                    {
                        Cell next;
                        if (!cells.TryGetValue(Pack(cur.Cx + dx, cur.Cz + dz, cur.Level + dl), out next) || !Passable(next)) continue;
                        // A neighbour may sit one level above or below, but a jump of more than
                        // 4.2 units in height is not a step.
                        if (Math.Abs(next.Y - cur.Y) > 4.2f) continue;
                        // Orthogonal steps cost 3 and diagonal steps cost about 4.24, plus 1.5 per
                        // unit of height. Stepping up 1 unit orthogonally costs 4.5.
                        float step = (diag ? 1.4142f : 1f) * 3f + VerticalCost * Math.Abs(next.Y - cur.Y);
                        // That example step costs 13.5 into an unvisited cell. The goal is exempt,
                        // so reaching it is not penalised.
                        if ((next.Flags & F.Visited) == 0 && next.Key != goal.Key) step *= RouteSeenCost;
                        float total = g + step;
                        float known;
                        // Only a strictly cheaper cost replaces a key's entry and pushes a new
                        // heap entry.
                        if (routeCost.TryGetValue(next.Key, out known) && known <= total) continue;
                        routeCost[next.Key] = total;
                        routePrev[next.Key] = cur.Key;
                        HeapPush(total, next.Key);
                    }
                }
            }
            if (!reached) return false;

            // Walks predecessors back from the goal. The 4096 bound only guards the loop, since a
            // completed search always leads back to start.
            routePath.Clear();
            long cursor = goal.Key;
            bool complete = false;
            do
            {
                routePath.Add(cells[cursor]);
                long prev;
                // The start cell ends the walk. A missing predecessor also ends it.
                if (cursor == start.Key || !routePrev.TryGetValue(cursor, out prev)) { complete = true; break; }
                cursor = prev;
            } while (routePath.Count <= 4096);
            if (!complete) return false;
            routePath.Reverse();

            // Lengths are measured from the real start point through each cell's stored position.
            // Index 0, the start cell, is skipped.
            float consumed = 0;
            DungeonPoint previous = @from;
            int cut = -1;
            for (int i = 1; i < routePath.Count; i++)
            {
                DungeonPoint p = new DungeonPoint(routePath[i].X, routePath[i].Y, routePath[i].Z);
                consumed += DungeonPoint.Flat(previous, p);
                previous = p;
                // cut is the last node before the running length first exceeds leg, and never less
                // than 1. For example, with cells at 3 and 6 along the path and leg 5, the length
                // passes 5 at index 2, so cut is 1.
                if (cut < 0 && consumed > leg) cut = Math.Max(1, i - 1);
            }
            consumed += DungeonPoint.Flat(previous, to);
            length = consumed;
            // The waypoint is replaced only when cut is an intermediate cell. If the whole route
            // fits within leg, or the cut is the goal cell, the target point stays the waypoint.
            if (cut > 0 && cut < routePath.Count - 1)
            {
                waypoint = new DungeonPoint(routePath[cut].X, routePath[cut].Y, routePath[cut].Z);
            }
            return true;
        }

        /// <summary>
        /// Finds a doorway or corridor cell the companion has already visited, within maxMeters of
        /// from and on the far side from groupX and groupZ.
        /// </summary>
        public bool TryChoke(DungeonPoint from, float groupX, float groupZ, float maxMeters, out DungeonPoint point)
        {
            point = DungeonPoint.Unknown;
            if (!@from.Finite || float.IsNaN(groupX) || float.IsNaN(groupZ)) return false;
            // The companion's current horizontal distance from the group, the baseline for the
            // side test below.
            float groupD = (float)Math.Sqrt((from.X - groupX) * (from.X - groupX) + (from.Z - groupZ) * (from.Z - groupZ));
            float score = float.MaxValue;
            foreach (KeyValuePair<long, Cell> pair in cells)
            {
                Cell c = pair.Value;
                // Only visited, passable cells that are not excluded and lie within 1.5 levels
                // (5.25 units) of height are considered.
                if ((c.Flags & F.Visited) == 0 || !Passable(c) || (c.Flags & F.Excluded) != 0) continue;
                float ex = c.X - from.X, ez = c.Z - from.Z;
                float d = (float)Math.Sqrt(ex * ex + ez * ez);
                if (d > maxMeters || Math.Abs(c.Y - from.Y) > 5.25f) continue;
                // A corridor cell has wall columns on both sides along one axis. Doorways qualify
                // without that test.
                bool corridor = (c.Flags & F.Doorway) == 0
                    && ((BlockedColumn(c.Cx + 1, c.Cz, c.Level) && BlockedColumn(c.Cx - 1, c.Cz, c.Level))
                     || (BlockedColumn(c.Cx, c.Cz + 1, c.Level) && BlockedColumn(c.Cx, c.Cz - 1, c.Level)));
                if ((c.Flags & F.Doorway) == 0 && !corridor) continue;
                float gx = c.X - groupX, gz = c.Z - groupZ;
                float groupDistance = (float)Math.Sqrt(gx * gx + gz * gz);
                // The candidate must not be more than 1 unit closer to the group than the
                // companion already is, and must be at least 4.5 units from the group.
                if (groupDistance < groupD - 1f || groupDistance < 4.5f) continue;
                // Nearness counts fully and distance from the group counts at a quarter. A cell 6
                // away and 10 from the group scores 3.5, so it loses to one 4 away and 5 from the
                // group, which scores 2.75.
                float s = d - FailureWeight * groupDistance;
                if (s < score || (s == score && point.Finite && c.Key < KeyOf(point.X, point.Y, point.Z)))
                {
                    score = s;
                    point = new DungeonPoint(c.X, c.Y, c.Z);
                }
            }
            return point.Finite;
        }

        /// <summary>
        /// Same doorway-or-corridor test as TryChoke, but without requiring the cell to be visited
        /// or passable.
        /// </summary>
        public bool IsChoke(DungeonPoint at)
        {
            if (!at.Finite) return false;
            Cell c;
            if (!cells.TryGetValue(KeyOf(at.X, at.Y, at.Z), out c)) return false;
            return (c.Flags & F.Doorway) != 0
                || (BlockedColumn(c.Cx + 1, c.Cz, c.Level) && BlockedColumn(c.Cx - 1, c.Cz, c.Level))
                || (BlockedColumn(c.Cx, c.Cz + 1, c.Level) && BlockedColumn(c.Cx, c.Cz - 1, c.Level));
        }

        /// Nearest visited floor cell that lies at least spacing away from every tried point.
        public bool TrySearchPoint(DungeonPoint from, IReadOnlyList<DungeonPoint> tried, float spacing, out DungeonPoint point)
        {
            point = DungeonPoint.Unknown;
            float best = float.MaxValue;
            if (!from.Finite) return false;
            foreach (KeyValuePair<long, Cell> pair in cells)
            {
                Cell c = pair.Value;
                if ((c.Flags & F.Visited) == 0 || !Passable(c)) continue;
                DungeonPoint p = new DungeonPoint(c.X, c.Y, c.Z);
                bool repeat = false;
                // Points in tried that are not finite are ignored, so an unset entry does not
                // block anything.
                for (int i = 0; i < tried.Count && !repeat; i++) repeat = tried[i].Finite && DungeonPoint.Distance(p, tried[i]) < spacing;
                if (repeat) continue;
                float d = DungeonPoint.Distance(p, from);
                // Equal distances go to the lower cell key, so the result does not depend on the
                // order of the dictionary.
                if (d < best || (d == best && point.Finite && c.Key < KeyOf(point.X, point.Y, point.Z)))
                {
                    best = d;
                    point = p;
                }
            }
            return point.Finite;
        }

        /// <summary>
        /// Tallies each flag separately, so one cell can count in more than one total. For example,
        /// a locked door counts as both blocked and a door.
        /// </summary>
        public void Census(out int walkable, out int blocked, out int doors)
        {
            walkable = blocked = doors = 0;
            foreach (var pair in cells)
            {
                F f = pair.Value.Flags;
                if ((f & F.Walk) != 0) walkable++;
                if ((f & F.Block) != 0) blocked++;
                if ((f & F.Door) != 0) doors++;
            }
        }

        void InsertSorted(Cell cell, float score)
        {
            const int Keep = PathProbes;
            // Scans back from the end to the slot where this score belongs. The key breaks ties,
            // so the same set of cells always gives the same order.
            int i = candidates.Count;
            while (i > 0 && (candidateScores[i - 1] > score || (candidateScores[i - 1] == score && candidates[i - 1].Key > cell.Key))) i--;
            // A position past the first four means the cell would not make the shortlist, so
            // nothing is inserted.
            if (i >= Keep) return;
            candidates.Insert(i, cell);
            candidateScores.Insert(i, score);
            // Inserting into a full list pushes the fifth entry out, which keeps the list at
            // PathProbes entries.
            if (candidates.Count > Keep) { candidates.RemoveAt(Keep); candidateScores.RemoveAt(Keep); }
        }

        /// <summary>
        /// A column counts as known when any of the three levels around the given one holds a cell
        /// reported walkable or blocked.
        /// </summary>
        private bool KnownColumn(int cx, int cz, int level)
        {
            for (int dl = -1; dl <= 1; dl++)
            {
                Cell o;
                if (cells.TryGetValue(Pack(cx, cz, level + dl), out o) && (o.Flags & (F.Walk | F.Block)) != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the four orthogonal neighbour columns are tested. An unknown diagonal does not make
        /// a cell a frontier.
        /// </summary>
        private bool HasUnknownNeighbour(Cell c)
        {
            return !KnownColumn(c.Cx + 1, c.Cz, c.Level) || !KnownColumn(c.Cx - 1, c.Cz, c.Level)
                || !KnownColumn(c.Cx, c.Cz + 1, c.Level) || !KnownColumn(c.Cx, c.Cz - 1, c.Level);
        }

        /// Carry the visited cells across a companion relaunch. The bound protects every
        /// receiver from an untrusted sender.
        public List<long> ExportVisited(int maximum)
        {
            // Sorted ascending, then trimmed from the front. When over the limit, the highest
            // maximum keys are kept.
            List<long> keys = new List<long>();
            foreach (KeyValuePair<long, Cell> pair in cells)
                if ((pair.Value.Flags & F.Visited) != 0) keys.Add(pair.Key);
            keys.Sort();
            if (keys.Count > maximum) keys.RemoveRange(0, keys.Count - maximum);
            return keys;
        }

        /// <summary>
        /// Rebuilds visited floor from exported keys and returns how many cells were added. These
        /// cells do not go through Refresh, so neither they nor their neighbours are recomputed for
        /// the frontier here.
        /// </summary>
        public int ImportVisited(IEnumerable<long> keys)
        {
            int n = 0;
            foreach (long key in keys)
            {
                // Malformed keys and keys already in the map are skipped, so a live cell is never
                // overwritten by an imported one.
                if (!ValidKey(key) || cells.ContainsKey(key)) continue;
                if (cells.Count >= 4096) break;
                int cx, cz, l;
                Unpack(key, out cx, out cz, out l);
                // With no sampled position, the cell is placed at its column centre and level
                // height. Key (2, -1, 1) gives X 7.5, Z -1.5 and Y 3.5.
                Cell c = new Cell
                {
                    Key = key, Cx = cx, Cz = cz, Level = l,
                    X = (cx + 0.5f) * 3f, Z = (cz + 0.5f) * 3f,
                    Y = l * 3.5f,
                    Flags = F.Walk | F.Visited
                };
                cells.Add(key, c);
                VisitedCount++;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Recomputes the cell itself, then its neighbours, since a cell's frontier status depends
        /// on whether the columns next to it are known.
        /// </summary>
        void Refresh(Cell c)
        {
            Recompute(c);
            RefreshNeighbours(c);
        }

        /// <summary>
        /// Covers the four orthogonal columns on this level and the levels above and below, 12
        /// cells in all. This matches the range of KnownColumn.
        /// </summary>
        void RefreshNeighbours(Cell c)
        {
            for (int dl = -1; dl <= 1; dl++)
            {
                Touch(c.Cx + 1, c.Cz, c.Level + dl);
                Touch(c.Cx - 1, c.Cz, c.Level + dl);
                Touch(c.Cx, c.Cz + 1, c.Level + dl);
                Touch(c.Cx, c.Cz - 1, c.Level + dl);
            }
        }

        /// <summary>
        /// Positions that hold no cell are ignored.
        /// </summary>
        void Touch(int cx, int cz, int level)
        {
            Cell o;
            if (cells.TryGetValue(Pack(cx, cz, level), out o)) Recompute(o);
        }

        /// <summary>
        /// The only place cells join the frontier: walkable, not blocked, visited or excluded, and
        /// either an unvisited closed door or beside an unknown column. Any other state removes the
        /// cell.
        /// </summary>
        void Recompute(Cell c)
        {
            if ((c.Flags & F.Walk) != 0
                && (c.Flags & (F.Block | F.Visited | F.Excluded)) == 0
                && (((c.Flags & F.Door) != 0 && (c.Flags & F.Visited) == 0) || HasUnknownNeighbour(c)))
            {
                frontier.Add(c.Key);
            }
            else
            {
                frontier.Remove(c.Key);
            }
        }
    }
}
