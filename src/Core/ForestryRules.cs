/*
 * Decides where and when the companion replants trees he felled near his home. A felled standing
 * tree within the plant radius is recorded in a list capped at 24 entries. Prune and DropPlanted
 * later trim that list, by age and by how many saplings each tree already got. Gate runs a fixed
 * order of checks before any work. Allocate then splits the spare seeds over the listed trees,
 * Candidates and Judge produce and test holes around each stump, and Choose picks one. PerTree
 * tallies the finished placements for the report. Every method is static and uses only its
 * arguments, the species table and the ring radii.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class ForestryRules
    {
        /// <summary>
        /// Bearings per ring in Candidates, 36 degrees apart; odd rings are turned by half of that
        /// step.
        /// </summary>
        private const int BearingsPerRing = 10;

        /// <summary>
        /// Radii in metres of the four rings around a stump. The outermost, 5.8, stays inside the
        /// 6.51 limit that Judge puts on the distance from the stump.
        /// </summary>
        private static readonly float[] Rings = { 2.2f, 3.4f, 4.6f, 5.8f };

        // A seed becomes its sapling, and a felled tree drops exactly that kind of seed.
        private static readonly ForestrySpecies[] Table =
        {
            new ForestrySpecies(TreeKind.Beech, "BeechSeeds", "Beech_Sapling"),
            new ForestrySpecies(TreeKind.Birch, "BirchSeeds", "Birch_Sapling"),
            new ForestrySpecies(TreeKind.Oak, "Acorn", "Oak_Sapling"),
            new ForestrySpecies(TreeKind.Fir, "FirCone", "FirTree_Sapling"),
            new ForestrySpecies(TreeKind.Pine, "PineCone", "PineTree_Sapling"),
            new ForestrySpecies(TreeKind.NorthFir, "FirConeFrost", "FirTree_big_Sapling"),
        };

        /// <summary>
        /// A read-only wrapper over the same array, so callers can enumerate the species without
        /// replacing entries.
        /// </summary>
        public static IReadOnlyList<ForestrySpecies> Species => Array.AsReadOnly(Table);

        // ---- floats ----

        internal static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        /// <summary>
        /// NaN and both infinities fail. The double overload serves clock values and the float one
        /// positions.
        /// </summary>
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        // ---- the table ----

        public static ForestrySpecies ForKind(TreeKind kind)
        {
            // Linear scan where the first match wins. A kind absent from the table gives null,
            // which callers read as no sapling for it.
            foreach (var s in Table)
                if (s.Kind == kind) return s;
            return null;
        }

        public static ForestrySpecies ForSeed(string seed)
        {
            // Null and empty names give null. Matching is ordinal, so case must agree exactly.
            if (string.IsNullOrEmpty(seed)) return null;
            foreach (var s in Table)
                if (string.Equals(s.Seed, seed, StringComparison.Ordinal)) return s;
            return null;
        }

        public static ForestrySpecies ForSapling(string sapling)
        {
            if (string.IsNullOrEmpty(sapling)) return null;
            foreach (var s in Table)
                if (string.Equals(s.Sapling, sapling, StringComparison.Ordinal)) return s;
            return null;
        }

        // A standing tree's prefab name: "Oak1", "FirTree_small1" ... A stump, a sapling, a log is
        // not a tree.
        public static ForestrySpecies ForStandingTree(string prefab)
        {
            TreeKind kind;
            TreePart part;
            // Parsing the prefab name is left to TreeKindRules, and a name it cannot read gives
            // null here.
            if (!TreeKindRules.TryPrefab(prefab, out kind, out part)) return null;
            // Stumps, saplings and logs parse with another TreePart and are refused.
            if (part != TreePart.Standing) return null;
            return ForKind(kind);
        }

        // ---- the list of felled trees ----

        // Record one felled standing tree near the home.
        public static bool Record(List<ForestryTree> list, string prefab, float x, float y, float z,
            bool hasHome, float homeX, float homeZ, float plantRadius, double now, out string why)
        {
            // why stays empty on success and carries a readable reason on every refusal.
            why = "";
            if (ForStandingTree(prefab) == null)
            {
                why = "no sapling for " + (string.IsNullOrEmpty(prefab) ? "?" : prefab) + " in the stock game";
                return false;
            }
            // Checked after the species, so an unknown prefab is reported first even when the
            // position is broken.
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(now))
            {
                why = "the position or the clock is unknown";
                return false;
            }
            if (!hasHome || !Finite(homeX) || !Finite(homeZ))
            {
                why = "no saved home";
                return false;
            }
            // Only horizontal distance counts, and y is stored but not compared. Example: a tree
            // at x 30, z 40 with the home at the origin is 50 m out and is refused unless the
            // clamped radius is at least 50.
            float dx = x - homeX, dz = z - homeZ;
            float offshore = (float)Math.Sqrt(dx * dx + dz * dz);
            float radius = ForestryBudget.ClampRadius(plantRadius);
            if (offshore > radius)
            {
                why = "the tree stood " + offshore.ToString("0", CultureInfo.InvariantCulture)
                    + " m from the home (PlantRadius " + radius.ToString("0", CultureInfo.InvariantCulture) + " m)";
                return false;
            }
            // The same tree swung at twice: same place, same tree standing again.
            foreach (var taken in list)
            {
                float ex = taken.X - x, ez = taken.Z - z;
                // Any recorded tree within 1.5 m horizontally counts as the same one, so repeated
                // hits on one trunk add no second entry.
                if (Math.Sqrt(ex * ex + ez * ez) < 1.5) { why = "already on the list"; return false; }
            }
            while (list.Count >= 24) list.RemoveAt(0);
            list.Add(new ForestryTree
            {
                Prefab = prefab ?? "", Kind = ForStandingTree(prefab).Kind,
                X = x, Y = y, Z = z, FelledAt = now,
            });
            return true;
        }

        // Drop what cannot be remembered any more. Returns how many.
        public static int Prune(List<ForestryTree> list, double now)
        {
            int dropped = 0;
            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = list.Count - 1; i >= 0; i--)
                if (!Finite(now) || !Finite(list[i].FelledAt)
                    || now - list[i].FelledAt > 2400d || now < list[i].FelledAt)
                {
                    list.RemoveAt(i);
                    dropped++;
                }
            return dropped;
        }

        // Drop what has been done as much as allowed (or more).
        public static int DropPlanted(List<ForestryTree> list, int perTree)
        {
            int dropped = 0;
            // The limit is clamped the same way as in Allocate, so a tree dropped here is one
            // Allocate would give nothing.
            int limit = ForestryBudget.ClampPerTree(perTree);
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Planted >= limit)
                {
                    list.RemoveAt(i);
                    dropped++;
                }
            return dropped;
        }

        // ---- the gate ----

        public static bool RoleAllowed(bool postRole, bool following, bool holdingFollowPosition, bool aboard = false)
        {
            // Being aboard blocks everything. Otherwise a post role suffices, or following while
            // holding the follow position.
            return !aboard && (postRole || (following && holdingFollowPosition));
        }

        // Near the home circle, or against one of the trees just felled.
        public static bool NearSite(float x, float y, float z, bool hasHome, float homeX, float homeY, float homeZ,
            IReadOnlyList<ForestryTree> trees, float plantRadius)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z)) return false;
            float radius = ForestryBudget.ClampRadius(plantRadius);
            // The home circle is tried first, then each recorded tree with the same clamped
            // radius; null entries are skipped.
            if (hasHome && Within(x, y, z, homeX, homeY, homeZ, radius)) return true;
            if (trees != null)
                foreach (var t in trees)
                    if (t != null && Within(x, y, z, t.X, t.Y, t.Z, radius)) return true;
            return false;
        }

        private static bool Within(float x, float y, float z, float px, float py, float pz, float radius)
        {
            // A non-finite centre never matches. The radius applies horizontally, and the height
            // only needs to be within 50 of the centre, so a point further above or below counts
            // as away.
            if (!Finite(px) || !Finite(py) || !Finite(pz)) return false;
            double dx = x - px, dz = z - pz;
            return Math.Sqrt(dx * dx + dz * dz) <= radius && Math.Abs(y - py) <= 50f;
        }

        /// <summary>
        /// True only while following and while IdleActivityRules reports the commander moving.
        /// </summary>
        public static bool FollowCommanderMoved(bool following, float speed, float movedMeters)
            => following && IdleActivityRules.CommanderMoving(speed, movedMeters);

        /// <summary>
        /// Of all interrupts, only the commander being far clears the felled-tree list.
        /// </summary>
        public static bool DropsList(ForestryInterrupt why) => why == ForestryInterrupt.CommanderFar;

        // How long a refusal keeps him off.
        public static double RefusalWait(FarmRefusal reason)
        {
            // Not ready and danger pause for 3 of the clock's units and no stamina for 25. Any
            // other reason sets no pause.
            switch (reason)
            {
                case FarmRefusal.NotReady:
                case FarmRefusal.Danger:
                    return 3d;
                case FarmRefusal.NoStamina:
                    return 25d;
                default:
                    return 0d;
            }
        }

        // What a refusal must keep of the list.
        public static bool KeepsTrees(FarmRefusal reason)
        {
            // A refusal outside these six reasons does not keep the felled-tree list.
            return reason == FarmRefusal.NoStamina
                || reason == FarmRefusal.NoTool
                || reason == FarmRefusal.ToolWorn
                || reason == FarmRefusal.NoSeeds
                || reason == FarmRefusal.Danger
                || reason == FarmRefusal.NotReady;
        }

        public static ForestryStart Start(int saplings, int looseStacks)
        {
            // With any saplings he plants. With none but loose stacks he takes the seeds-only
            // step, and with neither he does nothing.
            if (saplings <= 0) return looseStacks > 0 ? ForestryStart.SeedsOnly : ForestryStart.Nothing;
            return ForestryStart.Plant;
        }

        public static ForestryBlock Gate(in ForestryFacts f, ForestryState state)
        {
            // The checks run in this order and the first failing one is the answer, so an earlier
            // block hides every later reason.
            if (!f.Enabled) return ForestryBlock.Disabled;
            if (!f.Ready || !Finite(f.Now)) return ForestryBlock.NotReady;
            if (!f.RoleAllowed) return ForestryBlock.NoRole;
            if (f.Danger) return ForestryBlock.Danger;
            if (f.Conversation) return ForestryBlock.Conversation;
            if (f.Held) return ForestryBlock.Held;
            if (f.OrderOpen) return ForestryBlock.Order;
            if (f.ChooserJob) return ForestryBlock.ChooserJob;
            if (f.Night) return ForestryBlock.Night;
            if (f.TreesFelled < 1) return ForestryBlock.NothingFelled;
            // The comparison is negated so that a NaN distance also counts as far. The same form
            // two lines below makes a NaN still time count as moving.
            if (!(f.CommanderMeters <= 30f)) return ForestryBlock.CommanderFar;
            if (!f.NearSite) return ForestryBlock.AwayFromSite;
            if (f.Following && !(f.CommanderStillSeconds >= 10f)) return ForestryBlock.CommanderMoving;
            // The pause set after a refusal is checked last, so every other block is reported
            // before it.
            if (f.Now < state.PauseUntil) return ForestryBlock.Pause;
            return ForestryBlock.None;
        }

        // ---- the plan ----

        public static int Spare(int held, int reserve)
        {
            // Never negative: holding 3 seeds with a clamped reserve of 5 gives 0.
            return Math.Max(0, held - ForestryBudget.ClampReserve(reserve));
        }

        public static List<ForestryAllocation> Allocate(IReadOnlyList<ForestryTree> trees,
            Func<string, int> available, int reserve, int perTree)
        {
            var plan = new List<ForestryAllocation>();
            if (trees == null || available == null) return plan;
            perTree = ForestryBudget.ClampPerTree(perTree);
            // How many of each seed he can still use, spent as he goes. The reserve is deducted
            // once per seed.
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            // chosen counts saplings across all trees and caps the whole plan at 24, the same cap
            // as the list.
            int chosen = 0;
            for (int i = 0; i < trees.Count && chosen < 24; i++)
            {
                ForestrySpecies species = ForKind(trees[i].Kind);
                if (species == null) continue;
                // A negative Planted counts as zero, so it never raises what a tree can still
                // take.
                int giveMore = perTree - Math.Max(0, trees[i].Planted);
                if (giveMore < 1) continue;
                int spare;
                // available is called only the first time a seed is seen, and later trees of that
                // kind draw on what is left.
                if (!left.TryGetValue(species.Seed, out spare))
                    spare = Spare(Math.Max(0, available(species.Seed)), reserve);
                int ask = Math.Min(Math.Min(giveMore, spare), 24 - chosen);
                // Stored even when ask is 0, so an exhausted seed is not asked for again. Example
                // with perTree 2, reserve 2, five acorns and two untouched oaks, if the clamps
                // keep those values: spare is 3, the first oak gets 2 and the second gets 1.
                left[species.Seed] = spare - ask;
                if (ask < 1) continue;
                // The index is a position in trees, so placing must use the same list.
                plan.Add(new ForestryAllocation(i, species, ask));
                chosen += ask;
            }
            return plan;
        }

        public static int TotalSaplings(IReadOnlyList<ForestryAllocation> plan)
        {
            int total = 0;
            if (plan != null)
                foreach (var a in plan) total += a.Count;
            return total;
        }

        // ---- the broadcast ----

        // Is there a felled tree of this seed's kind within 8 m?
        public static bool WantsSeedDrop(string prefab, IReadOnlyList<ForestryTree> trees, float x, float z)
        {
            // prefab must be a seed name from the table. Anything else, including a sapling name,
            // gives false.
            ForestrySpecies species = ForSeed(prefab);
            if (species == null || trees == null || !Finite(x) || !Finite(z)) return false;
            foreach (var t in trees)
            {
                if (t.Kind != species.Kind) continue;
                float dx = t.X - x, dz = t.Z - z;
                // Horizontal distance only; one felled tree of the matching kind within 8 m is
                // enough.
                if (Math.Sqrt(dx * dx + dz * dz) <= 8d) return true;
            }
            return false;
        }

        // ---- the holes ----

        // The stump first, then four rings of ten bearings.
        public static List<ForestryPoint> Candidates(float stumpX, float stumpZ)
        {
            // Capacity 41: the stump plus four rings of ten.
            var points = new List<ForestryPoint>(1 + Rings.Length * BearingsPerRing);
            // Non-finite stump coordinates give an empty list rather than NaN points.
            if (!Finite(stumpX) || !Finite(stumpZ)) return points;
            points.Add(new ForestryPoint(stumpX, stumpZ));
            // The start angle is fixed by the stump's position, so the same stump always yields
            // the same order. Example: a stump at 10, 20 gives floor(130 + 580) = 710, and 710 mod
            // 360 = 350 degrees.
            double seed = (Math.Floor(Math.Abs((double)stumpX) * 13 + Math.Abs((double)stumpZ) * 29) % 360)
                * Math.PI / 180.0;
            for (int r = 0; r < Rings.Length; r++)
            {
                for (int b = 0; b < BearingsPerRing; b++)
                {
                    // Rings 1 and 3 are shifted by 18 degrees, so their points fall between those
                    // of the neighbouring rings.
                    double bearing = seed + (b + (r % 2) * 0.5) * (Math.PI * 2 / BearingsPerRing);
                    points.Add(new ForestryPoint(
                        stumpX + (float)(Math.Cos(bearing) * Rings[r]),
                        stumpZ + (float)(Math.Sin(bearing) * Rings[r])));
                }
            }
            return points;
        }

        // The geometry around a spot, read by the game. Pure.
        public static ForestrySpot Judge(in ForestrySpotFacts f, float plantRadius)
        {
            // The first failing test wins. The negated comparisons below also refuse NaN
            // distances.
            if (!f.Ground) return ForestrySpot.NoGround;
            if (f.Water) return ForestrySpot.Water;
            if (f.Cultivated) return ForestrySpot.Cultivated;
            if (f.InGarden) return ForestrySpot.Garden;
            if (!(f.NearestBuilding >= 10f)) return ForestrySpot.NearBuilding;
            if (!(f.NearestTree >= 2f)) return ForestrySpot.NearTree;
            // The home radius is clamped exactly as in Record and NearSite.
            if (!(f.HomeDistance <= ForestryBudget.ClampRadius(plantRadius))) return ForestrySpot.OutsideHome;
            if (!(f.FromStump <= 6.51f)) return ForestrySpot.TooFarFromStump;
            return ForestrySpot.Ok;
        }

        // Far enough from what was just planted here.
        public static bool FarEnough(ForestryPoint spot, IReadOnlyList<ForestryPoint> taken)
        {
            if (taken == null) return true;
            foreach (var p in taken)
                if (spot.Flat(p) < 2.5f) return false;
            return true;
        }

        // The first ranked spot far enough from the taken ones and not refused here already.
        // refused may be null.
        public static int Choose(IReadOnlyList<ForestryPoint> ranked, IReadOnlyList<ForestryPoint> taken,
            ISet<int> refused = null)
        {
            // Returns an index into ranked, or -1 for a null list or when no spot qualifies.
            // refused holds indexes, so it is only meaningful for the same ranked list.
            if (ranked == null) return -1;
            for (int i = 0; i < ranked.Count; i++)
            {
                if (refused != null && refused.Contains(i)) continue;
                if (FarEnough(ranked[i], taken)) return i;
            }
            return -1;
        }

        // ---- the report ----

        // How many of the saplings he planted went to each tree, in the order he planted them.
        public static List<int> PerTree(IReadOnlyList<ForestryPlacement> receipt)
        {
            var counts = new List<int>();
            var trees = new List<ForestryPoint>();
            if (receipt == null) return counts;
            foreach (var step in receipt)
            {
                int found = -1;
                for (int i = 0; i < trees.Count; i++)
                    if (trees[i].X == step.TreeX && trees[i].Z == step.TreeZ) { found = i; break; }
                // A new tree is appended, so the counts follow the order in which each tree first
                // appears.
                if (found < 0) { trees.Add(step.Tree); counts.Add(1); }
                else counts[found]++;
            }
            return counts;
        }

        /// <summary>
        /// Three or more attempts count as too many.
        /// </summary>
        public static bool TooManyAttempts(int attempts) => attempts >= 3;
    }
}
