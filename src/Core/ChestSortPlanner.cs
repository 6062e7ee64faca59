/*
 * Plans item moves between storage chests so that each chest holds one category, and can replay a
 * finished plan on copies of the chests. Plan checks the input and wraps each usable chest in a
 * State whose Groups merge stacks by item id. It gives each State a category from its hint or its
 * main contents, then runs up to six passes that move misplaced groups into matching homes,
 * claiming an empty chest when no home has room. Apply updates both States after every move, so
 * later Fit, Consolidate and report steps see the new contents. Simulate and Total work on copied
 * chests and never read the States.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class ChestSortPlanner
    {
        public static ChestSortPlan Plan(IReadOnlyList<ChestSortChest> chests, int maximumMoves = 40)
        {
            // Any of these limits, or a bad or duplicate key further down, rejects the whole
            // request with the empty plan built with true rather than a partial plan.
            if (chests == null || chests.Count > 48 || maximumMoves < 0 || maximumMoves > 1000)
                return ChestSortPlan.None(true);

            var skipped = new Dictionary<string, ChestSortSkip>(StringComparer.Ordinal);
            var states = new List<State>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var closedLabelledStations = new Dictionary<ChestSortCategory, ChestSortSkip>();
            // Sorting by ordinal key makes state order, and so every later tie-break that falls
            // back to list order, independent of the caller's order.
            foreach (var source in chests.Where(c => c != null).OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                if (!ChestSortBudget.Key(source.Key) || !seen.Add(source.Key))
                    return ChestSortPlan.None(true);
                if (source.Skip != ChestSortSkip.None)
                {
                    skipped[source.Key] = source.Skip;
                    // A NoRight entry for a category is never overwritten by a later skip reason,
                    // so SortMeLeft can still report that category as NoRight.
                    if (ChestSortCategories.IsItem(source.Hint) &&
                        (!closedLabelledStations.TryGetValue(source.Hint, out var existingSkip) || existingSkip != ChestSortSkip.NoRight))
                        closedLabelledStations[source.Hint] = source.Skip;
                    continue;
                }
                // A chest that fails these shape checks is reported as skipped under Rule and
                // takes no part in planning.
                if (source.Width < 1 || source.Height < 1 || source.Width > 16 || source.Height > 16 ||
                    source.Items.Count > source.Capacity || source.Items.Count > 128 || source.Items.Any(item => item == null || !item.Valid) ||
                    float.IsNaN(source.Distance))
                {
                    skipped[source.Key] = ChestSortSkip.Rule;
                    continue;
                }

                var state = new State { Chest = source };
                // Stacks of one id merge into one Group. Units are capped at 1,000,000 so they fit
                // in an int, and Frag keeps the real stack count for Group.Slots.
                foreach (var stack in source.Items.Where(i => !i.Immovable && i.Stack <= i.MaxStack).GroupBy(i => i.Id, StringComparer.Ordinal))
                    state.Groups.Add(new Group
                    {
                        Item = stack.First(),
                        Units = (int)Math.Min(1000000L, stack.Sum(candidate => (long)candidate.Stack)),
                        Frag = stack.Count()
                    });
                // Immovable or overfull stacks each become a one-unit immovable group. They still
                // use space but are never moved.
                foreach (var item in source.Items.Where(i => i.Immovable || i.Stack > i.MaxStack))
                    state.Groups.Add(new Group { Item = item, Units = 1, Immovable = true });
                (state.Category, state.Source) = Assign(state);
                states.Add(state);
            }

            var moves = new List<ChestSortMove>();
            bool stationConflict = false;
            // Each pass can open new homes or empty a chest, so categories are assigned again at
            // the start of the next pass. The loop stops early once a pass adds no move.
            for (int pass = 0; pass < 6; pass++)
            {
                int before = moves.Count;
                foreach (var state in states.Where(s => s.Category == ChestSortCategory.None && s.Groups.Count > 0))
                    (state.Category, state.Source) = Assign(state);
                foreach (ChestSortCategory category in Enum.GetValues(typeof(ChestSortCategory)))
                {
                    if (category == ChestSortCategory.None || moves.Count >= maximumMoves) continue;
                    // Demands are movable groups of this category sitting in any chest not
                    // assigned to it, including chests with no category and SortMe chests.
                    var demands = states.Where(s => s.Category != category)
                        .SelectMany(s => s.Groups.Where(g => !g.Immovable && g.Item.Category == category).Select(g => (s, g))).ToList();
                    if (demands.Count == 0) continue;
                    var homes = states.Where(s => s.Category == category).ToList();
                    // Only demands from chests that are not SortMe can cause a new home to be
                    // claimed.
                    var ordinaryHomes = demands.Where(m => !m.s.SortMe).ToList();
                    if (ordinaryHomes.Count > 0 && !homes.Any(h => ordinaryHomes.Any(m => h.Fit(m.g.Item) > 0)))
                    {
                        var wanted = ordinaryHomes.Aggregate(ChestSortStationKind.None, (kinds, m) => kinds | ChestSortStations.KindsFor(m.g.Item.Category, m.g.Item.Prefab));
                        int need = ordinaryHomes.Sum(m => m.g.Slots);
                        var empty = states.Where(s => s.Category == ChestSortCategory.None && s.Groups.Count == 0 && s.Chest.Allowed == null).ToList();
                        // Big-enough empties come first, and among those the strongest station
                        // pull wins. Then larger capacity wins, then the lower key.
                        var opened = empty.OrderByDescending(s => s.Chest.Capacity >= need)
                            .ThenByDescending(s => s.Chest.Capacity >= need ? s.Pull(wanted) : 0)
                            .ThenByDescending(s => s.Chest.Capacity).ThenBy(s => s.Chest.Key, StringComparer.Ordinal)
                            .FirstOrDefault();
                        // Big-enough empties that differ in station pull mean the station choice
                        // decided the outcome, which is reported through stationConflict.
                        if (opened != null && wanted != ChestSortStationKind.None &&
                            empty.Where(s => s.Chest.Capacity >= need).Select(s => s.Pull(wanted)).Distinct().Count() > 1)
                        {
                            stationConflict = true;
                        }

                        if (opened != null)
                        {
                            opened.Category = category;
                            opened.Source = ChestSortSource.Claimed;
                            homes.Add(opened);
                        }
                    }
                    // Fixed ordering by source key, display name (or prefab when the name is
                    // empty, ignoring case), quality and id keeps plans repeatable for the same
                    // input.
                    foreach (var move in demands.OrderBy(m => m.s.Chest.Key, StringComparer.Ordinal)
                        .ThenBy(m => m.g.Item.Name.Length > 0 ? m.g.Item.Name : m.g.Item.Prefab, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(m => m.g.Item.Quality).ThenBy(m => m.g.Item.Id, StringComparer.Ordinal))
                    {
                        var source = move.s;
                        var group = move.g;
                        int left = group.Units;
                        foreach (var home in OrderedHomes(homes, source, group, ref stationConflict))
                        {
                            if (left <= 0) break;
                            if (moves.Count >= maximumMoves) break;
                            // For example, a home whose group of this id uses 2 slots with
                            // MaxStack 20 and 30 units, and which has 3 free slots, fits 10 + 60 =
                            // 70 units.
                            long fit = home.Fit(group.Item);
                            if (fit <= 0) continue;
                            int amount = (int)Math.Min(left, fit);
                            Apply(source, home, group, amount);
                            moves.Add(new ChestSortMove(source.Chest.Key, home.Chest.Key, group.Item, amount));
                            left -= amount;
                        }
                    }
                }
                if (moves.Count == before || moves.Count >= maximumMoves) break;
            }

            Consolidate(states, moves, maximumMoves);
            // Unresolved counts movable units left in non-SortMe chests whose item category
            // differs from the chest's own category. Chests with no category count all their
            // movable units.
            int unresolved = states.Where(s => !s.SortMe).Sum(s => s.Groups.Where(g => !g.Immovable && g.Item.Category != s.Category).Sum(g => g.Units));
            var sortMeLeft = SortMeLeft(states, closedLabelledStations);
            var tidy = new List<string>();
            // A chest is tidied unless it is marked NoTidy, and only when the plan touched it or
            // its current layout is not tidy. An untouched chest must also have items.
            foreach (var state in states)
                if (!state.Chest.NoTidy && (state.Touched || !ChestSortLayout.IsTidy(state.Chest.Items, state.Chest.Width, state.Chest.Height)) &&
                    (state.Touched || state.Chest.Items.Count > 0))
                    tidy.Add(state.Chest.Key);
            var assignments = states.Where(s => s.Category != ChestSortCategory.None)
                .Select(s => new ChestSortAssignment(s.Chest.Key, s.Category, s.Source)).ToList();
            return new ChestSortPlan(moves, tidy, assignments, skipped, unresolved, false, sortMeLeft, stationConflict);
        }

        /// <summary>
        /// Returns the homes to try for one group, best first. The flag is set when station pull
        /// changed the order.
        /// </summary>
        private static List<State> OrderedHomes(List<State> homes, State source, Group group, ref bool byStations)
        {
            var item = group.Item;
            string id = item.Id;
            int units = group.Units;
            // A group leaving a SortMe chest may only go to homes marked by a sign or a label.
            var candidates = homes.Where(h => h != source && (!source.SortMe || h.Labelled)).ToList();
            var wanted = ChestSortStations.KindsFor(item.Category, item.Prefab);
            // When no station kinds apply, or every new home with room has the same pull, station
            // pull cannot break ties. Homes already holding the id come first, then the home with
            // the most room.
            if (wanted == ChestSortStationKind.None ||
                candidates.Where(h => h.Find(id) == null && h.Fit(item) > 0).Select(h => h.Pull(wanted)).Distinct().Count() <= 1)
            {
                return candidates.OrderByDescending(h => h.Find(id) != null).ThenByDescending(h => h.Fit(item))
                    .ThenBy(h => h.Chest.Key, StringComparer.Ordinal).ToList();
            }

            // Otherwise, after homes already holding the id, a new labelled home wins, then one
            // that takes the whole group, then stronger pull, then more room.
            byStations = true;
            return candidates.OrderByDescending(h => h.Find(id) != null)
                .ThenByDescending(h => h.Find(id) == null && h.Labelled)
                .ThenByDescending(h => h.Find(id) == null && h.Fit(item) >= units)
                .ThenByDescending(h => h.Find(id) == null ? h.Pull(wanted) : 0)
                .ThenByDescending(h => h.Fit(item)).ThenBy(h => h.Chest.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Joins holdings of one item split across several homes of a category by moving the
        /// smallest holdings into the largest, within the remaining move budget.
        /// </summary>
        private static void Consolidate(List<State> states, List<ChestSortMove> moves, int maximumMoves)
        {
            foreach (ChestSortCategory category in Enum.GetValues(typeof(ChestSortCategory)))
            {
                if (!ChestSortCategories.IsItem(category)) continue;
                var homes = states.Where(s => s.Category == category).ToList();
                if (homes.Count < 2) continue;
                var stationKinds = ChestSortStations.KindsOfCategory(category);
                // Once any home has station pull for this category, labelled homes are never
                // emptied into others.
                bool preferStations = stationKinds != ChestSortStationKind.None && homes.Any(h => h.Pull(stationKinds) > 0);
                foreach (var id in homes.SelectMany(h => h.Groups.Where(g => !g.Immovable && g.Item.Category == category))
                    .Select(g => g.Item.Id).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList())
                  for (int i = 0; i < homes.Count; i++)
                  {
                    if (moves.Count >= maximumMoves) return;
                    var holders = homes.Select(h => (h, g: h.Find(id))).Where(x => x.g != null && x.g.Item.Category == category)
                        .Select(x => (x.h, x.g)).ToList();
                    if (holders.Count < 2) break;
                    var dest = holders.OrderByDescending(x => x.g.Units).ThenBy(x => x.h.Chest.Key, StringComparer.Ordinal).First();
                    bool accepted = false;
                    foreach (var from in holders.Where(x => x.h != dest.h).OrderBy(x => x.g.Units).ThenBy(x => x.h.Chest.Key, StringComparer.Ordinal))
                    {
                        if (preferStations && from.h.Labelled) continue;
                        int max = dest.g.Item.MaxStack, amount = from.g.Units;
                        // A merge is only made when the slot count for the combined units is below
                        // the two separate slot counts added together, so it frees space.
                        if (ChestSortBudget.Slots(dest.g.Units + amount, max) >= ChestSortBudget.Slots(dest.g.Units, max) + ChestSortBudget.Slots(amount, max))
                            continue;
                        if (dest.h.Fit(from.g.Item) < amount) continue;
                        Apply(from.h, dest.h, from.g, amount);
                        moves.Add(new ChestSortMove(from.h.Chest.Key, dest.h.Chest.Key, from.g.Item, amount));
                        accepted = true;
                        break;
                    }
                    if (!accepted) break;
                  }
            }
        }

        /// <summary>
        /// Reports, once for each category and reason, what SortMe chests still hold and why. Units
        /// come from the first SortMe chest that produced that pair.
        /// </summary>
        private static List<ChestSortLeft> SortMeLeft(List<State> states, Dictionary<ChestSortCategory, ChestSortSkip> closedLabelled)
        {
            var left = new List<ChestSortLeft>();
            foreach (var source in states.Where(s => s.SortMe))
                foreach (var byCategory in source.Groups.Where(g => !g.Immovable && g.Units > 0)
                    .GroupBy(g => g.Item.Category).OrderBy(g => (int)g.Key).ToList())
                {
                    var category = byCategory.Key;
                    int units = byCategory.Sum(g => g.Units);
                    var labelled = states.Where(h => h.Category == category && h.Labelled && h != source).ToList();
                    ChestSortLeftReason? reason = null;
                    if (labelled.Count > 0)
                    {
                        // Labelled homes exist but none has room for any group of this category.
                        if (!labelled.Any(h => byCategory.Any(g => h.Fit(g.Item) > 0))) reason = ChestSortLeftReason.Full;
                    }
                    else if (closedLabelled.TryGetValue(category, out var closedSkip))
                    {
                        if (closedSkip == ChestSortSkip.NoRight) reason = ChestSortLeftReason.NoRight;
                    }
                    else reason = ChestSortLeftReason.NoChest;
                    if (reason != null && !left.Any(l => l.Category == category && l.Reason == reason.Value))
                        left.Add(new ChestSortLeft(category, reason.Value, units));
                }
            return left;
        }

        private static (ChestSortCategory, ChestSortSource) Assign(State state)
        {
            // A defined hint always wins, and a hint with no source counts as a Label.
            if (state.Chest.Hint != ChestSortCategory.None && Enum.IsDefined(typeof(ChestSortCategory), state.Chest.Hint))
                return (state.Chest.Hint, state.Chest.HintSource == ChestSortSource.None ? ChestSortSource.Label : state.Chest.HintSource);
            var movable = state.Groups.Where(g => !g.Immovable).ToList();
            int usedSlots = state.Groups.Sum(g => g.Slots);
            if (movable.Count == 0 || usedSlots == 0) return (ChestSortCategory.None, ChestSortSource.None);
            var best = movable.GroupBy(g => g.Item.Category)
                .Select(g => new { Category = g.Key, Slots = g.Sum(x => x.Slots) })
                .OrderByDescending(p => p.Slots).ThenBy(p => (int)p.Category).First();
            // A category wins only with at least half of all used slots, immovable slots included.
            // For example, 5 of 10 slots qualifies and 4 of 10 does not, leaving the chest
            // unassigned.
            return best.Slots * 2 >= usedSlots ? (best.Category, ChestSortSource.Contents) : (ChestSortCategory.None, ChestSortSource.None);
        }

        /// <summary>
        /// Units are taken from the source group and merged into the home's group of the same id,
        /// or into a new group there. Both States are marked touched for the tidy list.
        /// </summary>
        private static void Apply(State source, State home, Group group, int units)
        {
            group.Units -= units;
            if (group.Units <= 0) source.Groups.Remove(group);
            var target = home.Find(group.Item.Id);
            if (target != null) target.Units += units;
            else home.Groups.Add(new Group { Item = group.Item, Units = units });
            source.Touched = true;
            home.Touched = true;
        }

        /// <summary>
        /// Copies every chest and item, then replays each move on the copies. Chests that were
        /// moved into or out of, or listed for tidying, are arranged again, unless marked NoTidy.
        /// </summary>
        public static List<ChestSortChest> Simulate(IReadOnlyList<ChestSortChest> chests, ChestSortPlan plan)
        {
            var clone = new List<ChestSortChest>();
            foreach (var source in chests)
            {
                var next = new ChestSortChest
                {
                    Key = source.Key, Width = source.Width, Height = source.Height, Distance = source.Distance,
                    Hint = source.Hint, HintSource = source.HintSource, Skip = source.Skip, Allowed = source.Allowed,
                    NoTidy = source.NoTidy, X = source.X, Y = source.Y, Z = source.Z, HasPosition = source.HasPosition
                };
                next.NearStations.AddRange(source.NearStations);
                foreach (var item in source.Items) next.Items.Add(Clone(item, item.Stack));
                clone.Add(next);
            }
            var byKey = clone.ToDictionary(c => c.Key, StringComparer.Ordinal);
            foreach (var move in plan.Moves)
            {
                var from = byKey[move.From];
                var to = byKey[move.To];
                int left = move.Units;
                // Units are taken from the smallest stacks first, and emptied stacks are removed.
                foreach (var item in from.Items.Where(i => !i.Immovable && i.Id == move.Id).OrderBy(i => i.Stack).ToList())
                {
                    int used = Math.Min(left, item.Stack);
                    item.Stack -= used;
                    left -= used;
                    if (item.Stack == 0) from.Items.Remove(item);
                    if (left == 0) break;
                }
                int add = move.Units;
                // Incoming units top up the fullest partial stacks first. Whatever is left opens
                // new stacks of at most move.MaxStack each.
                foreach (var item in to.Items.Where(i => !i.Immovable && i.Id == move.Id && i.Stack < i.MaxStack)
                    .OrderByDescending(i => i.Stack).ToList())
                {
                    int amount = Math.Min(add, item.MaxStack - item.Stack);
                    item.Stack += amount;
                    add -= amount;
                    if (add == 0) break;
                }
                while (add > 0)
                {
                    int amount = Math.Min(add, move.MaxStack);
                    to.Items.Add(new ChestSortItem { Prefab = move.Prefab, Name = move.Name, Quality = move.Quality, Variant = move.Variant,
                        Stack = amount, MaxStack = move.MaxStack, Category = move.Category });
                    add -= amount;
                }
            }
            foreach (var chest in clone.Where(c => !c.NoTidy && (plan.Tidy.Contains(c.Key, StringComparer.Ordinal) ||
                plan.Moves.Any(m => m.From == c.Key || m.To == c.Key))))
            {
                var arrangement = ChestSortLayout.Arrange(chest.Items, chest.Width, chest.Height);
                var old = chest.Items.ToList();
                chest.Items.Clear();
                foreach (var placement in arrangement.Placements)
                {
                    // Each placement rebuilds an item from the old item at index Keeper, with the
                    // placement's stack size and grid position.
                    var item = Clone(old[placement.Keeper], placement.Stack);
                    item.X = placement.X;
                    item.Y = placement.Y;
                    chest.Items.Add(item);
                }
            }
            return clone;
        }

        private static ChestSortItem Clone(ChestSortItem i, int stack) => new ChestSortItem
        {
            Prefab = i.Prefab, Name = i.Name, Variant = i.Variant, Quality = i.Quality, Stack = stack, MaxStack = i.MaxStack,
            X = i.X, Y = i.Y, Category = i.Category, Immovable = i.Immovable
        };

        /// <summary>
        /// Sums stack sizes as long so that the total of one id across all chests cannot overflow
        /// an int.
        /// </summary>
        public static long Total(IEnumerable<ChestSortChest> chests, string id) =>
            chests.SelectMany(c => c.Items).Where(i => i.Id == id).Sum(i => (long)i.Stack);

        private sealed class Group
        {
            public ChestSortItem Item;
            /// <summary>
            /// Units is the merged unit count, and Frag is the number of source stacks the group
            /// came from.
            /// </summary>
            public int Units, Frag;
            public bool Immovable;
            /// <summary>
            /// Fragmented stacks count as at least min(Frag, Units) slots. For example, 3 stacks of
            /// 1 take at least 3 slots, even if the budget would put them in one.
            /// </summary>
            public int Slots => Immovable ? Units : Math.Max(ChestSortBudget.Slots(Units, Item.MaxStack), Math.Min(Frag, Units));
        }
        private sealed class State
        {
            public ChestSortChest Chest;
            public ChestSortCategory Category;
            public ChestSortSource Source;
            /// <summary>
            /// Set by Apply on both sides of any move. It forces the chest into the tidy list.
            /// </summary>
            public bool Touched;
            public readonly List<Group> Groups = new List<Group>();
            public bool SortMe => Category == ChestSortCategory.SortMe;
            public bool Labelled => Source == ChestSortSource.Sign || Source == ChestSortSource.Label;
            public int Used => Groups.Sum(g => g.Slots);
            /// <summary>
            /// Free slots never go below zero, even when groups use more slots than the capacity.
            /// </summary>
            public int Free => Math.Max(0, Chest.Capacity - Used);
            public Group Find(string id) => Groups.FirstOrDefault(g => !g.Immovable && g.Item.Id == id);
            public int Pull(ChestSortStationKind kinds) => ChestSortStations.Pull(Chest, kinds);
            public bool Accepts(ChestSortItem item) => Chest.Allowed == null || Chest.Allowed.Contains(item.Prefab);
            public long Fit(ChestSortItem item)
            {
                if (!Accepts(item)) return 0;
                // An item is refused while the chest holds a partly empty stack with the same
                // prefab and quality but a different variant.
                if (Groups.Any(g => !g.Immovable && g.Item.Prefab == item.Prefab && g.Item.Quality == item.Quality && g.Item.Variant != item.Variant &&
                    g.Slots * g.Item.MaxStack > g.Units)) return 0;
                var group = Find(item.Id);
                return (group == null ? 0L : (long)group.Slots * item.MaxStack - group.Units) + (long)Free * item.MaxStack;
            }
        }
    }
}
