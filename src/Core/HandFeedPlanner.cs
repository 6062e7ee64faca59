/*
 * Builds the plan that HandFeedJob.Start consumes: which tamed, hungry adult animals get which
 * food in one round. Plan first computes a spendable count for every catalog food from pack, chest
 * and reserve, then walks the census species by species. Species whose breeding verdict forbids
 * feeding are held back, and each other eligible animal gets its first preferred food still
 * spendable. Food counts are shared across species, so earlier species in census order draw first,
 * and pack units are assigned before chest units. At most 30 units are assigned per round; further
 * animals are counted as deferred.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class HandFeedPlan
    {
        /// <summary>
        /// Animals left out because the 30-unit round limit was reached, summed over all species.
        /// </summary>
        public int Deferred { get; set; }

        public int Units => Assignments.Count;

        public List<HandFeedAssignment> Assignments { get; } = new List<HandFeedAssignment>();

        /// <summary>
        /// Species not fed because of the breeding verdict, with their census total and clamped
        /// cap.
        /// </summary>
        public List<(HusbandrySpecies, int, int)> Held { get; } = new List<(HusbandrySpecies, int, int)>();

        /// <summary>
        /// Species with eligible, undeferred animals of which none got food.
        /// </summary>
        public List<HusbandrySpecies> NoFood { get; } = new List<HusbandrySpecies>();

        /// <summary>
        /// Species where some, but not all, undeferred eligible animals got food.
        /// </summary>
        public List<HusbandrySpecies> Short { get; } = new List<HusbandrySpecies>();

        /// <summary>
        /// Units per food that come from chests because the carried count was already used up.
        /// </summary>
        public Dictionary<string, int> FromChest { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    public static class HandFeedPlanner
    {
        public const int MaximumUnitsPerRound = 30;

        /// <summary>
        /// Returns an empty plan for null animals; null cap, pack, chests or reserve are accepted.
        /// </summary>
        public static HandFeedPlan Plan(IReadOnlyList<AnimalReading> animals, Func<string, int> cap,
            IReadOnlyDictionary<string, int> pack, IReadOnlyDictionary<string, int> chests,
            IReadOnlyDictionary<string, int> reserve)
        {
            var plan = new HandFeedPlan();
            if (animals == null)
            {
                return plan;
            }

            var inPack = new Dictionary<string, int>(StringComparer.Ordinal);
            var spendable = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var species in HusbandryCatalog.All)
            {
                foreach (var food in species.Foods)
                {
                    // Foods shared by several species are counted once, so their spendable amount
                    // is one pool.
                    if (spendable.ContainsKey(food))
                    {
                        continue;
                    }

                    var packed = pack != null && pack.TryGetValue(food, out var inBag) ? Math.Max(0, inBag) : 0;
                    var stored = chests != null && chests.TryGetValue(food, out var inChest) ? Math.Max(0, inChest) : 0;
                    inPack[food] = packed;
                    spendable[food] = FeedReserve.Spendable(packed, stored, FeedReserve.Of(reserve, food));
                }
            }

            var counts = HusbandryCensus.Count(animals, "*");
            var units = 0;
            foreach (var count in counts)
            {
                if (count.Hungry == 0)
                {
                    continue;
                }

                // Without a cap function the cap defaults to 6 before clamping.
                var limit = BreedingRules.ClampCap(cap != null ? cap(count.Species.Prefab) : 6);
                if (!BreedingRules.FeedAllowed(BreedingRules.Verdict(count.Adults, count.Young, limit, 0)))
                {
                    plan.Held.Add((count.Species, count.Total, limit));
                    continue;
                }

                var assigned = 0;
                var eligible = 0;
                var deferred = 0;
                foreach (var animal in animals)
                {
                    // Young animals are never hand-fed, though they count toward the breeding
                    // verdict above.
                    if (animal.Dead || !animal.Tamed || !animal.Hungry || animal.Young
                        || !string.Equals(animal.Prefab, count.Species.Prefab, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    eligible++;
                    // The 30-unit limit is shared by every species in the round.
                    if (units >= MaximumUnitsPerRound)
                    {
                        plan.Deferred++;
                        deferred++;
                        continue;
                    }

                    string food = null;
                    foreach (var liked in count.Species.Preference)
                    {
                        if (spendable.TryGetValue(liked, out var left) && left > 0)
                        {
                            food = liked;
                            break;
                        }
                    }

                    if (food == null)
                    {
                        continue;
                    }

                    spendable[food]--;
                    // Pack units go first: if a food has 2 carried and 4 spendable, the first two
                    // animals use pack units and the next two add 2 to FromChest.
                    var fromChest = inPack[food] <= 0;
                    if (fromChest)
                    {
                        plan.FromChest.TryGetValue(food, out var taken);
                        plan.FromChest[food] = taken + 1;
                    }
                    else
                    {
                        inPack[food]--;
                    }

                    plan.Assignments.Add(new HandFeedAssignment(animal.Id, count.Species, food, fromChest));
                    assigned++;
                    units++;
                }

                // Deferred animals are excluded, so a species cut off only by the round limit is
                // neither NoFood nor Short.
                if (eligible > deferred && assigned == 0)
                {
                    plan.NoFood.Add(count.Species);
                }
                else if (assigned > 0 && assigned < eligible - deferred)
                {
                    plan.Short.Add(count.Species);
                }
            }

            return plan;
        }
    }
}
