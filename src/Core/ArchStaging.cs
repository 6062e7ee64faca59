/*
 * Plans how a companion can build a blueprint's pieces in order without its pack going over a
 * weight cap taken from its carry limit. CostsOf turns a blueprint into one merged item-to-amount
 * map per piece. Affordable and Plan both walk those maps from a start index and spend a working
 * copy of the holdings, so the caller's counts are not changed. Plan alternates between building
 * every piece the holdings already cover, which lightens the pack, and a trip that fetches the
 * shortfall for as many following pieces as fit under the cap. Unit weights come from a caller
 * lookup, which Unit turns into a non-throwing, non-negative value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Splits a build into trips so the pack never goes over the carry cap.
    public static class ArchStaging
    {
        /// <summary>
        /// Upper bound on trips in one plan; if it is reached while pieces remain, Plan returns
        /// with Complete false and no Why text.
        /// </summary>
        public const int MaximumStages = 120;
        /// <summary>
        /// Kilograms held back below the limit; a limit at or under this value makes IsStaged false
        /// and makes Plan return its unfilled plan, since the cap would be zero or less.
        /// </summary>
        public const float Reserve = 20f;
        public const float CapFraction = 0.8f;
        /// <summary>
        /// Slack for float sums in cap comparisons, so a load exactly at the cap, such as 240 kg
        /// against a 240 kg cap, still counts as fitting.
        /// </summary>
        private const float Epsilon = 0.001f;

        /// <summary>
        /// The stricter rule wins: a 300 kg limit gives min(280, 240) = 240 and a 50 kg limit gives
        /// min(30, 40) = 30; the two rules meet at 100 kg, where both give 80.
        /// </summary>
        public static float CapOf(float limitKg)
        {
            return Math.Min(limitKg - Reserve, limitKg * CapFraction);
        }

        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Negative counts add nothing, and any unit weight that Unit rejects counts as zero, so
        /// the result is never negative; an empty sequence gives 0.
        /// </summary>
        public static float WeightOf(IEnumerable<KeyValuePair<string, int>> items, Func<string, float> unitKg)
        {
            float total = 0f;
            foreach (KeyValuePair<string, int> item in items)
            {
                total += Math.Max(0, item.Value) * Unit(unitKg, item.Key);
            }
            return total;
        }

        // A weight lookup that throws or returns nonsense counts as weightless.
        private static float Unit(Func<string, float> unitKg, string item)
        {
            float weight;
            try
            {
                weight = unitKg(item);
            }
            catch (Exception)
            {
                return 0f;
            }
            // The negated comparison also sends NaN to weightless, and zero or negative weights
            // become 0 as well.
            if (!Finite(weight) || !(weight > 0f))
            {
                return 0f;
            }
            return weight;
        }

        /// <summary>
        /// True when the whole design weighs more than the cap and so cannot be carried in one go;
        /// invalid arguments give false instead of throwing.
        /// </summary>
        public static bool IsStaged(IEnumerable<KeyValuePair<string, int>> designCost, float limitKg, Func<string, float> unitKg)
        {
            if (designCost == null || unitKg == null || !Finite(limitKg) || limitKg <= Reserve)
            {
                return false;
            }
            return WeightOf(designCost, unitKg) > CapOf(limitKg) + Epsilon;
        }

        /// <summary>
        /// Builds one map per blueprint piece in the same order, so list indices match piece
        /// indices. A piece without a Spec gets an empty map, which Affordable and Plan treat as
        /// already paid. Repeated items within a piece are summed under ordinal keys, and
        /// non-positive amounts are dropped. A null blueprint gives an empty list.
        /// </summary>
        public static List<IReadOnlyDictionary<string, int>> CostsOf(ArchBlueprint blueprint)
        {
            List<IReadOnlyDictionary<string, int>> costs = new List<IReadOnlyDictionary<string, int>>();
            if (blueprint == null)
            {
                return costs;
            }
            foreach (ArchPiece piece in blueprint.Pieces)
            {
                Dictionary<string, int> cost = new Dictionary<string, int>(StringComparer.Ordinal);
                if (piece.Spec != null)
                {
                    foreach (ArchCost part in piece.Spec.Costs)
                    {
                        if (part.Amount > 0)
                        {
                            int sum;
                            cost[part.Item] = (cost.TryGetValue(part.Item, out sum) ? sum : 0) + part.Amount;
                        }
                    }
                }
                costs.Add(cost);
            }
            return costs;
        }

        // How many pieces, in order from 'from', the current holdings pay for.
        public static int Affordable(IReadOnlyList<IReadOnlyDictionary<string, int>> pieces, int from, Func<string, int> held)
        {
            // Null arguments give zero instead of throwing.
            if (pieces == null || held == null)
            {
                return 0;
            }
            // Remaining stock per item after earlier pieces; held is asked only for items not yet
            // in this map, so the caller's own counts stay untouched.
            Dictionary<string, int> have = new Dictionary<string, int>(StringComparer.Ordinal);
            int paid = 0;
            // Negative starts clamp to 0. Example: with Wood 5 held and three pieces each costing
            // Wood 2, stock goes 5 to 3 to 1, the third piece fails, and 2 is returned.
            for (int i = Math.Max(0, from); i < pieces.Count; i++)
            {
                if (!Pays(pieces[i], have, held))
                {
                    // Stops at the first unpaid piece even when later ones are cheaper, because
                    // pieces are built in order.
                    break;
                }
                foreach (KeyValuePair<string, int> entry in pieces[i])
                {
                    if (entry.Value > 0)
                    {
                        have[entry.Key] = Holding(have, held, entry.Key) - entry.Value;
                    }
                }
                paid++;
            }
            return paid;
        }

        /// <summary>
        /// Falls back to the caller's count, clamped at zero, for items not yet spent; only spent
        /// items are stored, so an unspent item may be looked up through held more than once.
        /// </summary>
        private static int Holding(Dictionary<string, int> have, Func<string, int> held, string item)
        {
            int amount;
            if (!have.TryGetValue(item, out amount))
            {
                return Math.Max(0, held(item));
            }
            return amount;
        }

        /// <summary>
        /// A cost is paid when every positive amount is covered; an empty cost always pays.
        /// </summary>
        private static bool Pays(IReadOnlyDictionary<string, int> cost, Dictionary<string, int> have, Func<string, int> held)
        {
            foreach (KeyValuePair<string, int> entry in cost)
            {
                if (entry.Value > 0 && Holding(have, held, entry.Key) < entry.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the plan as constructed, without setting Known, when an input is invalid: a null
        /// delegate, a limit that is not finite or is at or below Reserve, or a pack weight that is
        /// not finite or is negative. canObtain is optional; without it no item is flagged. Stages
        /// holds the trips, and LeadingPaid counts the pieces buildable before any trip. Complete
        /// is set only when every remaining piece was reached with neither a full pack nor an
        /// unobtainable item.
        /// </summary>
        public static ArchStagePlan Plan(IReadOnlyList<IReadOnlyDictionary<string, int>> pieces, int from, Func<string, int> held, float packKg, float limitKg, Func<string, float> unitKg, Func<string, bool> canObtain = null)
        {
            ArchStagePlan plan = new ArchStagePlan();
            if (pieces == null || held == null || unitKg == null || !Finite(limitKg) || limitKg <= Reserve || !Finite(packKg) || packKg < 0f)
            {
                return plan;
            }
            plan.Known = true;
            plan.LimitKg = limitKg;
            plan.CapKg = CapOf(limitKg);
            plan.PackKg = packKg;
            int count = pieces.Count;
            from = Math.Max(0, from);
            plan.Pieces = Math.Max(0, count - from);

            // have is seeded once for every item that any remaining piece needs, so the later
            // indexing by those keys always finds them; total sums the rest of the design to give
            // DesignKg.
            Dictionary<string, int> have = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> total = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = from; i < count; i++)
            {
                foreach (KeyValuePair<string, int> entry in pieces[i])
                {
                    if (entry.Value > 0)
                    {
                        int sum;
                        total[entry.Key] = (total.TryGetValue(entry.Key, out sum) ? sum : 0) + entry.Value;
                        if (!have.ContainsKey(entry.Key))
                        {
                            have[entry.Key] = Math.Max(0, held(entry.Key));
                        }
                    }
                }
            }
            plan.DesignKg = WeightOf(total, unitKg);
            // Staged only reports whether the rest of the design as a whole is over the cap; the
            // trips below are planned either way.
            plan.Staged = plan.DesignKg > plan.CapKg + Epsilon;

            float pack = packKg;
            int next = from;
            // True for the first pass only, so LeadingPaid counts what the current holdings build
            // before any fetching.
            bool leading = true;
            while (next < count && plan.Stages.Count < MaximumStages)
            {
                // Build whatever is already paid for, emptying the pack as it goes.
                while (next < count && Pays(pieces[next], have))
                {
                    foreach (KeyValuePair<string, int> entry in pieces[next])
                    {
                        if (entry.Value > 0)
                        {
                            have[entry.Key] -= entry.Value;
                            // Materials are taken to leave the pack as they are used, so each
                            // build lowers the pack weight; the clamp below stops it going
                            // negative when the pack started lighter than the used items weigh.
                            pack -= entry.Value * Unit(unitKg, entry.Key);
                        }
                    }
                    if (pack < 0f)
                    {
                        pack = 0f;
                    }
                    next++;
                }
                if (leading)
                {
                    plan.LeadingPaid = next - from;
                    leading = false;
                }
                if (next >= count)
                {
                    break;
                }

                // Built counts the pieces finished since from before this trip, and First is the
                // index where the trip starts.
                ArchTrip trip = new ArchTrip { Number = plan.Stages.Count + 1, Built = next - from, First = next, PackBeforeKg = pack };
                Dictionary<string, int> carried = new Dictionary<string, int>(StringComparer.Ordinal);
                // Extends the trip one piece at a time, weighing only the shortfall beyond have.
                // Example: 240 kg cap, 200 kg pack, no Wood held, 2 kg per Wood, pieces costing
                // Wood 10 each. One piece needs 20 kg (220). Two need 40 kg (240, within the
                // slack). Three need 60 kg (260), so the trip stops at two pieces.
                int end = next;
                for (; end < count; end++)
                {
                    // A fresh copy for each step keeps carried at the last load that fit.
                    Dictionary<string, int> widened = new Dictionary<string, int>(carried, StringComparer.Ordinal);
                    foreach (KeyValuePair<string, int> entry in pieces[end])
                    {
                        if (entry.Value > 0)
                        {
                            int sum;
                            widened[entry.Key] = (widened.TryGetValue(entry.Key, out sum) ? sum : 0) + entry.Value;
                        }
                    }
                    if (pack + FetchKg(widened, have, unitKg) > plan.CapKg + Epsilon)
                    {
                        break;
                    }
                    carried = widened;
                }
                // Not even the first unbuilt piece's shortfall fits on top of the current pack, so
                // no trip can make progress and planning stops.
                if (end == next)
                {
                    plan.PackFull = true;
                    plan.Why = "the pack (" + Kg(pack) + " kg of " + Kg(plan.LimitKg) + ") has no room for the next piece under the cap of " + Kg(plan.CapKg) + " kg";
                    break;
                }

                trip.Count = end - next;
                foreach (KeyValuePair<string, int> entry in carried)
                {
                    trip.Cost[entry.Key] = entry.Value;
                }
                // Ordinal key order makes the fetch list, and the first unobtainable item
                // reported, the same on every run.
                foreach (KeyValuePair<string, int> entry in carried.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    // Raising have here lets the next build pass pay for every piece in the trip,
                    // so each trip moves next forward by Count.
                    int fetch = Math.Max(0, entry.Value - have[entry.Key]);
                    if (fetch != 0)
                    {
                        trip.Fetch[entry.Key] = fetch;
                        have[entry.Key] += fetch;
                        trip.FetchKg += fetch * Unit(unitKg, entry.Key);
                        // Only the first unobtainable item sets Why; the trip is still recorded
                        // before planning stops.
                        if (canObtain != null && !SafeObtain(canObtain, entry.Key) && !plan.Unobtainable)
                        {
                            plan.Unobtainable = true;
                            plan.Why = "the body cannot bring " + entry.Key + " by itself";
                        }
                    }
                }
                // have was not changed while the trip was sized, so this load matches the weight
                // checked above, and PackAfterKg stays within the cap plus the slack.
                pack += trip.FetchKg;
                trip.PackAfterKg = pack;
                // The plan's FetchKg is the first trip's load, not the sum over all trips.
                if (plan.Stages.Count == 0) plan.FetchKg = trip.FetchKg;
                plan.Stages.Add(trip);
                if (plan.Unobtainable)
                {
                    break;
                }
            }
            // A run stopped by MaximumStages ends here with Complete false and Why unset.
            plan.Complete = next >= count && !plan.PackFull && !plan.Unobtainable;
            return plan;
        }

        /// <summary>
        /// A lookup that throws counts the item as unobtainable.
        /// </summary>
        private static bool SafeObtain(Func<string, bool> canObtain, string item)
        {
            try
            {
                return canObtain(item);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the overload that takes held, a missing key fails here; in Plan every needed key
        /// is present, so only a shortage fails.
        /// </summary>
        private static bool Pays(IReadOnlyDictionary<string, int> cost, Dictionary<string, int> have)
        {
            foreach (KeyValuePair<string, int> entry in cost)
            {
                if (entry.Value > 0)
                {
                    int amount;
                    if (!have.TryGetValue(entry.Key, out amount) || amount < entry.Value)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Weighs only what must still be fetched: items absent from have count as none held, and
        /// covered items add nothing.
        /// </summary>
        private static float FetchKg(Dictionary<string, int> cost, Dictionary<string, int> have, Func<string, float> unitKg)
        {
            float total = 0f;
            foreach (KeyValuePair<string, int> entry in cost)
            {
                int amount;
                have.TryGetValue(entry.Key, out amount);
                total += Math.Max(0, entry.Value - amount) * Unit(unitKg, entry.Key);
            }
            return total;
        }

        /// <summary>
        /// Rounds to whole kilograms with invariant digits, so 239.6 prints as 240 in any locale.
        /// </summary>
        private static string Kg(float value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
