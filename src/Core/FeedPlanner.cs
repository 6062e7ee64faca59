namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One species gets one food line and its hungry tame adults join it. Held and NoFood say
    /// which species earned nothing and why.
    /// </summary>
    public sealed class FeedPlan
    {
        /// <summary>
        /// Lines hold only species that are fed this round; a species with no hungry adults gets no
        /// line, even if it has food.
        /// </summary>
        public List<FeedLine> Lines { get; } = new List<FeedLine>();

        /// <summary>
        /// Counts animals across all lines, not food items. Because of the round limit it never
        /// exceeds MaximumUnitsPerRound.
        /// </summary>
        public int Units
        {
            get
            {
                int n = 0;
                foreach (FeedLine line in Lines)
                {
                    n += line.Animals.Count;
                }

                return n;
            }
        }

        /// <summary>
        /// A species held back from feeding: it is at its cap and feeding would let it breed past it.
        /// </summary>
        public List<(HusbandrySpecies Species, int Count, int Cap)> Held { get; } =
            new List<(HusbandrySpecies, int, int)>();

        /// <summary>
        /// Species that earned feeding but eat nothing the pawn carries.
        /// </summary>
        public List<HusbandrySpecies> NoFood { get; } = new List<HusbandrySpecies>();

        public FeedPlan()
        {
        }
    }

    public static class FeedPlanner
    {
        /// <summary>
        /// The most hungry animals one round brings to the feed post; the rest is the next round.
        /// </summary>
        public const int MaximumUnitsPerRound = 30;

        /// <summary>
        /// Pure planning, so the cast, the reservations and the chest matching all stay with the caller.
        /// </summary>
        public static FeedPlan Plan(
            IReadOnlyList<AnimalReading> animals,
            Func<string, int> cap,
            IReadOnlyDictionary<string, int> pack,
            IReadOnlyDictionary<string, int> chests)
        {
            FeedPlan plan = new FeedPlan();

            // The census lists the young as well: they count for the cap, but they are not fed.
            List<SpeciesCount> counts = HusbandryCensus.Count(animals, "*");

            // One round feeds at most MaximumUnitsPerRound animals, summed over every species, so a
            // hundred hungry beasts take several rounds instead of one trip nobody can walk.
            int unitsThisRound = 0;
            // Species are served in census order, so the earlier species take the round's slots
            // first.
            foreach (SpeciesCount c in counts)
            {
                if (c.Hungry == 0)
                {
                    continue;
                }

                // With no cap delegate, every species uses 6, clamped the same way as a stored
                // cap.
                int cap2 = BreedingRules.ClampCap(cap != null ? cap(c.Species.Prefab) : 6);

                // Earned by the breeding verdict, so a species at its cap is not fed.
                if (!BreedingRules.FeedAllowed(BreedingRules.Verdict(c.Adults, c.Young, cap2, 0)))
                {
                    // The held count is Total, not Adults, because the young count toward the cap.
                    plan.Held.Add((c.Species, c.Total, cap2));
                    continue;
                }

                FoodPick food = FoodRules.Choose(c.Species, pack, chests);
                if (!food.Found)
                {
                    plan.NoFood.Add(c.Species);
                    continue;
                }

                FeedLine line = new FeedLine(c.Species, food.Prefab);

                // The adults that need feeding, with the young left out.
                foreach (AnimalReading a in animals)
                {
                    // This stops only the animal loop. Later species are still judged, so they can
                    // still land in Held or NoFood once the round is full.
                    if (unitsThisRound >= MaximumUnitsPerRound)
                    {
                        break;
                    }

                    // If the round is full, or every hungry animal of the species is young, the
                    // line stays empty and is dropped below.
                    if (a.Dead || !a.Tamed || !a.Hungry || a.Young)
                    {
                        continue;
                    }

                    // Same ordinal prefab key as the census, so an animal joins only its own
                    // species' line.
                    if (!string.Equals(a.Prefab, c.Species.Prefab, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    line.Animals.Add(a.Id);
                    unitsThisRound++;
                }

                if (line.Animals.Count > 0)
                {
                    plan.Lines.Add(line);
                }
            }

            return plan;
        }
    }
}
