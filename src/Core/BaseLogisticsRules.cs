/*
 * Static planning rules for moving goods between a pack and storage chests. They cover how many
 * units of each item stay in the pack, which nearby chests receive the rest, which remembered
 * chests to take restock goods from, when a carried load calls for a trip, and where named goods
 * are stored. PlanDeposit merges pack entries per prefab and subtracts a reserve. It then walks
 * chests in the priority order that Candidates yields, drawing down one shared free-capacity map
 * as moves are added. WouldPlaceAny runs PlanDeposit on copied chests. PlanRestock, DecideLoad and
 * Where work independently, reading snapshot freshness at a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BaseLogisticsRules
    {
        /// <summary>
        /// Returns how many units stay in the pack. Equipped and quest items are kept whole. Food
        /// keeps PotionReserve for potions and FoodReserve otherwise, ammo keeps AmmoReserve, and
        /// tools, weapons and armor keep GearKeep. Potions of any other category keep
        /// PotionReserve, and everything else keeps nothing. Negative policy values count as 0, and
        /// the result never exceeds Units: 12 food with FoodReserve 5 keeps 5, while 3 food keeps
        /// 3.
        /// </summary>
        public static int Reserve(LogisticsItem item, LogisticsPolicy policy)
        {
            if (item == null || item.Units < 1) return 0;
            if (item.Equipped || item.Quest) return item.Units;
            switch (item.Category)
            {
                case StorageCategory.Food:
                    return Math.Min(item.Units, Math.Max(0, item.Potion ? policy.PotionReserve : policy.FoodReserve));
                case StorageCategory.Ammo: return Math.Min(item.Units, Math.Max(0, policy.AmmoReserve));
                case StorageCategory.Tool: case StorageCategory.Weapon: case StorageCategory.Armor:
                    return Math.Min(item.Units, Math.Max(0, policy.GearKeep));
                default: return item.Potion ? Math.Min(item.Units, Math.Max(0, policy.PotionReserve)) : 0;
            }
        }

        /// <summary>
        /// Units beyond the reserve, for example 12 food minus a reserve of 5 gives 7. Null items,
        /// empty prefabs, equipped items, quest items and stacks below one unit give 0.
        /// </summary>
        public static int Depositable(LogisticsItem item, LogisticsPolicy policy) =>
            item != null && item.Prefab.Length > 0 && item.Units >= 1 && !item.Equipped && !item.Quest
                ? Math.Max(0, item.Units - Reserve(item, policy))
                : 0;

        /// <summary>
        /// Sums units per category, skipping entries below one unit, and reports the category with
        /// the largest total. It returns false with Other when the snapshot is null or nothing
        /// counted.
        /// </summary>
        public static bool TryChestCategory(StorageSnapshot snapshot, out StorageCategory category)
        {
            category = StorageCategory.Other;
            if (snapshot == null) return false;
            var tally = new Dictionary<StorageCategory, long>();
            foreach (var n in snapshot.Items)
                if (n.Units >= 1)
                    tally[n.Category] = (tally.TryGetValue(n.Category, out var t) ? t : 0) + n.Units;
            if (tally.Count == 0) return false;
            // Ties on total go to the lowest enum value, so the same snapshot always yields the
            // same category.
            category = tally.OrderByDescending(p => p.Value).ThenBy(p => (int)p.Key).First().Key;
            return true;
        }

        /// <summary>
        /// Builds deposit moves from the pack into nearby chests, plus the units that could not be
        /// placed and the units deliberately kept. Keep stacks stay whole, while surplus gear and
        /// round goods can push units past the normal reserve.
        /// </summary>
        public static LogisticsDepositPlan PlanDeposit(StorageBook book, IReadOnlyList<HaulChest> chests,
            IReadOnlyList<LogisticsItem> pack, LogisticsPolicy policy, double now,
            ISet<string> keep = null, IReadOnlyDictionary<string, int> surplus = null, IReadOnlyDictionary<string, int> roundGoods = null)
        {
            var moves = new List<LogisticsMove>();
            var unplaced = new List<LogisticsUnplaced>();
            var planKeep = new SortedDictionary<string, int>(StringComparer.Ordinal);
            if (policy == null) policy = new LogisticsPolicy();
            // A null book, chest list or pack, more than 128 pack entries, more than 32 chests, or
            // a non-finite or negative time all give an empty plan.
            if (book == null || chests == null || pack == null || pack.Count > 128 || chests.Count > 32 || !StorageBudget.Finite(now) || now < 0)
                return new LogisticsDepositPlan(moves, unplaced, planKeep);

            // Chests that share a key are dropped entirely rather than picking one. The rest must
            // be usable, allow deposits, have a valid key and lie 0 to 40 away, and are sorted
            // nearest first with key as a tie-break.
            var usable = chests.Where(c => c != null).GroupBy(c => c.Key, StringComparer.Ordinal).Where(g => g.Count() == 1).Select(g => g.First())
                .Where(c => c.Usable && c.DepositRight && StorageBudget.Key(c.Key) && !float.IsNaN(c.Distance) && c.Distance >= 0 && c.Distance <= 40)
                .OrderBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal).ToArray();
            var free = new Dictionary<string, int>(StringComparer.Ordinal);
            // Capacity is keyed "chestKey|prefab" and clamped at 0. Moves subtract from it, so
            // later items and later candidates only see what is left.
            foreach (var c in usable) foreach (var kv in c.Free) free[c.Key + "|" + kv.Key] = Math.Max(0, kv.Value);
            var category = new Dictionary<string, StorageCategory>(StringComparer.Ordinal);
            var unassigned = new List<HaulChest>();
            // A fresh snapshot with counted units gives the chest its majority category. A chest
            // with no snapshot or an empty one becomes unassigned and can be claimed. Any other
            // snapshot, such as a stale one, marks the chest Other, meaning mixed.
            foreach (var c in usable)
            {
                var snap = book.Find(c.Key);
                if (snap != null && snap.Confidence(now) == StorageConfidence.Fresh && TryChestCategory(snap, out var k)) category[c.Key] = k;
                else if (snap == null || snap.Items.Count == 0) unassigned.Add(c);
                else category[c.Key] = StorageCategory.Other;
            }
            // Maps a category to the chest key that was claimed for it during this plan.
            var claimed = new Dictionary<StorageCategory, string>();
            // Items go in category order and then prefab order, so the first item of a category to
            // reach an unassigned chest is the one that claims it.
            foreach (var item in Aggregate(pack).OrderBy(i => (int)i.Category).ThenBy(i => i.Prefab, StringComparer.Ordinal))
            {
                var reserve = Reserve(item, policy);
                // A kept prefab stays entirely in the pack and is never deposited.
                if (keep != null && keep.Contains(item.Prefab)) { if (item.Units > 0) planKeep[item.Prefab] = item.Units; continue; }
                var spare = SpareGear(item, surplus);
                // Surplus gear lowers the reserve. For example, 3 swords with GearKeep 1 and
                // surplus 3 give spare 3 and reserve min(1, 0) = 0.
                if (spare > 0) reserve = Math.Max(0, Math.Min(reserve, item.Units - spare));
                var gathered = RoundGathered(item, roundGoods);
                if (gathered > 0) reserve = Math.Max(0, Math.Min(reserve, item.Units - gathered));
                if (reserve > 0) planKeep[item.Prefab] = Math.Min(item.Units, reserve);
                // The three amounts overlap rather than add: 10 wood with 10 depositable and 4
                // gathered needs 10.
                var required = Math.Max(Math.Max(Depositable(item, policy), spare), gathered);
                if (required < 1) continue;
                var acceptedAny = false;
                var remaining = required;
                foreach (var (chest, reason) in Candidates(item, usable, unassigned, category, claimed, book, now))
                {
                    if (remaining < 1) break;
                    // The move cap applies to the whole plan, at four times MaximumLegs and never
                    // more than 32. Once it is reached, each later item's remainder is reported as
                    // unplaced.
                    if (moves.Count >= Math.Min(policy.MaximumLegs * 4, 32)) break;
                    if (!chest.Allows(item.Prefab)) continue;
                    // Deposit consent is a second, independent gate on top of the free amount the chest advertised.
                    if (book.Find(chest.Key) is { } adv && !adv.Grant.AllowsDeposit(item.Prefab)) continue;
                    // This is set before the capacity check, so a chest that allows the item but
                    // is full still leads to ChestsFull rather than NotAllowed.
                    acceptedAny = true;
                    var fk = chest.Key + "|" + item.Prefab;
                    free.TryGetValue(fk, out var cap);
                    // A single move carries at most 1000 units.
                    var amount = Math.Min(Math.Min(remaining, cap), 1000);
                    if (amount < 1) continue;
                    // Only the first move for an item keeps the candidate's reason. Later moves
                    // that continue the same item are marked Spill, and the empty source stands
                    // for the pack.
                    moves.Add(new LogisticsMove("", chest.Key, item.Prefab, amount, remaining < required ? LogisticsReason.Spill : reason));
                    free[fk] = cap - amount;
                    remaining -= amount;
                    // A claim only happens when units actually moved. The chest then becomes this
                    // category's chest, leaves the unassigned list, and later items of the same
                    // category find it through the category pass.
                    if (reason == LogisticsReason.Claim) { claimed[item.Category] = chest.Key; unassigned.Remove(chest); category[chest.Key] = item.Category; }
                }
                // Units left over are reported as ChestsFull if some chest allowed the item,
                // NoChest if no chest was usable, and NotAllowed otherwise.
                if (remaining > 0) unplaced.Add(new LogisticsUnplaced(item.Prefab, remaining, acceptedAny ? LogisticsUnplacedReason.ChestsFull : usable.Length == 0 ? LogisticsUnplacedReason.NoChest : LogisticsUnplacedReason.NotAllowed));
            }
            return new LogisticsDepositPlan(moves, unplaced, planKeep);
        }

        /// <summary>
        /// The round's wanted count for this prefab, capped at the units held. Missing entries,
        /// equipped items and quest items give 0.
        /// </summary>
        static int RoundGathered(LogisticsItem item, IReadOnlyDictionary<string, int> roundGoods) =>
            roundGoods != null && item != null && !item.Equipped && !item.Quest && roundGoods.TryGetValue(item.Prefab, out var want) && want > 0
                ? Math.Min(want, item.Units)
                : 0;

        /// <summary>Would a deposit plan place any of these goods (in this pack) into these chests? Same rules as the deposit plan.</summary>
        public static bool WouldPlaceAny(StorageBook book, IReadOnlyList<HaulChest> chests, IReadOnlyList<LogisticsItem> pack, IReadOnlyList<LogisticsItem> goods, LogisticsPolicy policy, double now)
        {
            if (book == null || chests == null || goods == null || goods.Count == 0) return false;
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in goods) if (g != null && g.Prefab.Length > 0 && g.Units > 0) wanted.Add(g.Prefab);
            if (wanted.Count == 0) return false;
            // Chests are copied so that raising their free space below does not touch the caller's
            // chests.
            var synthetic = new List<HaulChest>();
            foreach (var chest in chests)
            {
                if (chest == null) continue;
                var copy = new HaulChest { Key = chest.Key, Distance = chest.Distance, Usable = chest.Usable,
                    DepositRight = chest.DepositRight, Busy = chest.Busy, Reserve = chest.Reserve, AllowAll = chest.AllowAll };
                foreach (var p in chest.Allowed) copy.Allowed.Add(p);
                foreach (var kv in chest.Free) copy.Free[kv.Key] = kv.Value;
                // Free space for each allowed good is raised to at least its unit count (minimum
                // 1). Capacity therefore cannot block the answer; only permissions, distance,
                // consent and the move cap can.
                if (chest.Usable)
                    foreach (var g in goods)
                        if (g != null && chest.Allows(g.Prefab))
                            copy.Free[g.Prefab] = Math.Max(chest.FreeFor(g.Prefab), Math.Max(1, g.Units));
                synthetic.Add(copy);
            }
            // Goods are appended to the pack, and Aggregate later merges them with pack entries of
            // the same prefab.
            var items = new List<LogisticsItem>(pack ?? Array.Empty<LogisticsItem>());
            foreach (var g in goods) if (g != null) items.Add(g);
            // The goods are exempt from the reserve so they are not shielded from hauling.
            var goodsWant = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var g in goods)
                if (g != null && g.Prefab.Length > 0 && g.Units > 0)
                {
                    goodsWant.TryGetValue(g.Prefab, out var w);
                    // Totals are summed as long and clamped, so many large stacks cannot overflow
                    // int.
                    goodsWant[g.Prefab] = (int)Math.Min(int.MaxValue, (long)w + g.Units);
                }
            // Passing the goods as round goods makes their units required even beyond the reserve.
            foreach (var move in PlanDeposit(book, synthetic, items, policy, now, roundGoods: goodsWant).Moves)
                if (move.Units > 0 && wanted.Contains(move.Prefab)) return true;
            return false;
        }

        /// <summary>
        /// Only weapons and armor count as spare. The surplus count is capped at the units held,
        /// and a missing or non-positive entry gives 0.
        /// </summary>
        public static int SpareGear(LogisticsItem item, IReadOnlyDictionary<string, int> surplus) =>
            item == null || surplus == null || item.Equipped || item.Quest || item.Units < 1 ||
            (item.Category != StorageCategory.Weapon && item.Category != StorageCategory.Armor) ||
            !surplus.TryGetValue(item.Prefab, out var s) || s <= 0
                ? 0
                : Math.Min(s, item.Units);

        /// <summary>
        /// Merges pack entries per prefab, dropping null, empty, equipped, quest and zero-unit
        /// entries. Units are summed as long and capped at 1,000,000. Each merged entry takes the
        /// lowest category, is a potion if any part was, and uses the heaviest unit weight. Results
        /// are ordered by prefab.
        /// </summary>
        public static List<LogisticsItem> Aggregate(IReadOnlyList<LogisticsItem> pack) =>
            pack.Where(i => i != null && i.Prefab.Length > 0 && !i.Equipped && !i.Quest && i.Units > 0)
                .GroupBy(i => i.Prefab, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new LogisticsItem(g.Key, (int)Math.Min(1000000, g.Sum(i => (long)i.Units)),
                    g.Select(i => i.Category).OrderBy(c => (int)c).First(), false, false,
                    g.Any(i => i.Potion), g.Max(i => i.UnitWeight)))
                .ToList();

        /// <summary>
        /// Yields chests lazily in priority order, and each chest appears at most once, under its
        /// first reason. The order is chests already holding the prefab (largest fresh count
        /// first), then same-category chests, then the claimed chest, then unassigned chests
        /// nearest first, then mixed chests, then allow-all chests.
        /// </summary>
        private static IEnumerable<(HaulChest chest, LogisticsReason reason)> Candidates(LogisticsItem item, HaulChest[] usable,
            List<HaulChest> unassigned, Dictionary<string, StorageCategory> category, Dictionary<StorageCategory, string> claimed,
            StorageBook book, double now)
        {
            var yielded = new HashSet<string>(StringComparer.Ordinal);
            // Only a fresh snapshot's count counts, so stale chests never attract a merge.
            Func<HaulChest, int> held = c =>
            {
                var s = book.Find(c.Key);
                return s != null && s.Confidence(now) == StorageConfidence.Fresh ? s.Count(item.Prefab) : 0;
            };
            foreach (var c in usable.Where(c => held(c) > 0).OrderByDescending(held).ThenBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal))
                if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Merge);
            // The Other category never matches here, so mixed chests wait for the later passes.
            foreach (var c in usable.Where(c => category.TryGetValue(c.Key, out var k) && k == item.Category && item.Category != StorageCategory.Other))
                if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Category);
            if (claimed.TryGetValue(item.Category, out var claimedKey))
                foreach (var c in usable.Where(c => c.Key == claimedKey))
                    if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Category);
            // The list is copied before iterating because PlanDeposit removes claimed chests from
            // it while this iterator is suspended, and enumerating the live list would then throw.
            foreach (var c in unassigned.OrderBy(c => c.Distance).ThenBy(c => c.Key, StringComparer.Ordinal).ToArray())
                if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Claim);
            foreach (var c in usable.Where(c => category.TryGetValue(c.Key, out var k) && k == StorageCategory.Other))
                if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Mixed);
            foreach (var c in usable.Where(c => c.AllowAll))
                if (yielded.Add(c.Key)) yield return (c, LogisticsReason.Mixed);
        }

        /// <summary>
        /// For each need, ordered by label, counts the matching units already in the pack and takes
        /// the shortfall from fresh chests that allow taking. Chests are visited nearest first and
        /// prefabs one by one. Each take respects the chest's reserve, earlier takes in this plan,
        /// a 1000-unit cap per move, the weight headroom and a cap of MaximumLegs moves (at most
        /// 32).
        /// </summary>
        public static LogisticsRestockPlan PlanRestock(StorageBook book, IReadOnlyList<LogisticsNeed> needs,
            IReadOnlyList<LogisticsItem> pack, float packWeight, float carryLimit,
            LogisticsPolicy policy, double now, float fromX, float fromZ)
        {
            var moves = new List<LogisticsMove>();
            var shorts = new List<LogisticsShort>();
            if (policy == null) policy = new LogisticsPolicy();
            if (book == null || needs == null || pack == null || !StorageBudget.Finite(now) || now < 0)
                return new LogisticsRestockPlan(moves, shorts);
            // Headroom is carryLimit times RestockFraction (clamped to 0..1) minus the current
            // weight. For example, a limit of 300 at 0.8 with 200 carried leaves 40.
            var headroom = float.IsNaN(packWeight) || float.IsNaN(carryLimit) || carryLimit <= 0 ? 0d :
                Math.Max(0d, (double)(carryLimit * Math.Max(0, Math.Min(1, policy.RestockFraction)) - Math.Max(0, packWeight)));
            var free = new Dictionary<string, int>(StringComparer.Ordinal);
            // Chests with non-finite positions get a distance of double.MaxValue, so they sort
            // last.
            var chests = book.Snapshots.Where(s => s.Confidence(now) == StorageConfidence.Fresh && (s.Grant.Rights & EconomyContainerRights.Take) != 0)
                .OrderBy(s => Flat(s.Grant.Point, fromX, fromZ)).ThenBy(s => s.Grant.Key, StringComparer.Ordinal).ToArray();
            foreach (var need in needs.Where(n => n != null && n.Units > 0 && n.Prefabs.Count > 0).OrderBy(n => n.Label, StringComparer.Ordinal))
            {
                var have = 0;
                foreach (var p in need.Prefabs.Distinct(StringComparer.Ordinal))
                    have += pack.Where(i => i != null && i.Prefab == p).Sum(i => Math.Max(0, i.Units));
                var remaining = need.Units - have;
                if (remaining < 1) continue;
                var unit = float.IsNaN(need.UnitWeight) || need.UnitWeight < 0 ? 0 : need.UnitWeight;
                var capped = false;
                var full = false;
                foreach (var prefab in need.Prefabs.Distinct(StringComparer.Ordinal))
                {
                    if (full) break;
                    foreach (var chest in chests)
                    {
                        if (remaining < 1) break;
                        if (!chest.Grant.AllowsTake(prefab)) continue;
                        var fk = chest.Grant.Key + "|" + prefab;
                        free.TryGetValue(fk, out var used);
                        // Count minus the chest's reserve minus what this plan already takes: 10
                        // held, reserve 2 and 3 taken leaves 5.
                        var available = chest.Count(prefab) - Math.Max(0, chest.Grant.Reserve) - used;
                        if (available < 1) continue;
                        var amount = Math.Min(Math.Min(remaining, available), 1000);
                        if (unit > 0)
                        {
                            // Weight limits the amount: headroom 40 with unit weight 3 allows 13
                            // units and marks the need as capped.
                            var allowed = (int)Math.Floor(headroom / unit);
                            if (allowed < amount) { capped = true; amount = Math.Max(0, allowed); }
                        }
                        if (amount < 1) continue;
                        // Reaching the move cap ends this need and clears the capped flag, so its
                        // shortfall is not blamed on weight.
                        if (moves.Count >= Math.Min(policy.MaximumLegs, 32)) { capped = false; full = true; break; }
                        moves.Add(new LogisticsMove(chest.Grant.Key, "", prefab, amount, LogisticsReason.Category));
                        free[fk] = used + amount;
                        remaining -= amount;
                        // Headroom is shared, so earlier needs reduce what later needs can take.
                        headroom -= unit * amount;
                    }
                }
                if (remaining > 0) shorts.Add(new LogisticsShort(need.Label, remaining, capped));
            }
            return new LogisticsRestockPlan(moves, shorts);
        }

        /// <summary>
        /// Distance on the X/Z plane. NaN coordinates or a non-finite point give double.MaxValue.
        /// </summary>
        static double Flat(HaulPoint p, float x, float z) => !double.IsNaN(x) && !double.IsNaN(z) && p.Finite
            ? Math.Sqrt((double)(p.X - x) * (p.X - x) + (double)(p.Z - z) * (p.Z - z)) : double.MaxValue;

        /// <summary>
        /// Applies hysteresis: a trip starts at TripFraction and, once overloaded, continues until
        /// the load falls to ResumeFraction. A trip prefers a deposit, then dropping junk, and
        /// otherwise returns Stop only at or above full load. Invalid input returns None and keeps
        /// the previous flag. For example, 270 of 300 gives a fraction of 0.9 and a percent of 90.
        /// </summary>
        public static LoadDecision DecideLoad(float weight, float carryLimit, bool wasOverloaded, bool chestAvailable, bool junkAllowed, LogisticsPolicy policy = null)
        {
            if (policy == null) policy = new LogisticsPolicy();
            if (float.IsNaN(weight) || float.IsInfinity(weight) || float.IsNaN(carryLimit) || carryLimit <= 0 || weight < 0)
                return new LoadDecision(LoadAction.None, wasOverloaded, 0);
            double fraction = weight / carryLimit;
            // The percent is capped at 999 so heavy overloads still fit.
            var percent = (int)Math.Min(999, Math.Round(fraction * 100));
            var trip = fraction >= policy.TripFraction || (wasOverloaded && fraction > policy.ResumeFraction);
            if (!trip) return new LoadDecision(LoadAction.None, false, percent);
            if (chestAvailable) return new LoadDecision(LoadAction.DepositTrip, true, percent);
            if (junkAllowed) return new LoadDecision(LoadAction.DropJunk, true, percent);
            return new LoadDecision(fraction >= 1 ? LoadAction.Stop : LoadAction.None, true, percent);
        }

        /// <summary>
        /// Counts the listed prefabs in each snapshot, skipping zero counts and Unknown confidence.
        /// Total includes every hit, safe counts only fresh ones, and degraded flags any hit that
        /// is not fresh. Hits are returned with the largest count first.
        /// </summary>
        public static StorageQuery Where(StorageBook book, IReadOnlyList<string> prefabs, double now)
        {
            var hits = new List<StorageHit>();
            long total = 0, safe = 0;
            var degraded = false;
            if (book != null && prefabs != null && StorageBudget.Finite(now) && now >= 0)
            {
                foreach (var snapshot in book.Snapshots)
                {
                    var count = 0;
                    foreach (var prefab in prefabs.Distinct(StringComparer.Ordinal))
                        count += snapshot.Count(prefab);
                    var confidence = snapshot.Confidence(now);
                    if (count <= 0 || confidence == StorageConfidence.Unknown) continue;
                    hits.Add(new StorageHit(snapshot, count, now));
                    total += count;
                    if (confidence == StorageConfidence.Fresh) safe += count; else degraded = true;
                }
            }
            return new StorageQuery(hits.OrderByDescending(h => h.Units).ThenBy(h => h.Chest.Grant.Key, StringComparer.Ordinal).ToArray(), total, safe, degraded);
        }
    }
}
