namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Refusal is set only on paths that leave Victims empty; any plan with victims carries no
    /// refusal.
    /// </summary>
    public sealed class ButcherPlan
    {
        /// <summary>
        /// Which animals to butcher, identified by the session-unique ids each reading carries,
        /// never by position.
        /// </summary>
        public List<long> Victims { get; } = new List<long>();

        /// <summary>
        /// The eligible animals that are not butchered.
        /// </summary>
        public int Kept { get; set; }

        /// <summary>
        /// Eligible is the pool size over every matched species. Kept is always Eligible minus
        /// Victims.
        /// </summary>
        public int Eligible { get; set; }

        public ButcherRefusal Refusal { get; set; }
    }

    public static class ButcherRules
    {
        /// <summary>
        /// One order closes at most this many animals.
        /// </summary>
        public const int MaximumPerOrder = 10;

        /// <summary>
        /// The pair left together in the field.
        /// </summary>
        public const int BreedingPair = 2;

        /// <summary>
        /// A body the pawn may close: tame, grown, not dead, not saddled, ridden or following, and of
        /// a species the catalogue knows.
        /// </summary>
        public static bool Eligible(in AnimalReading a, string species)
        {
            if (!a.Dead && a.Tamed && !a.Young && !a.Saddled && !a.Ridden && !a.Follows)
            {
                // "*" matches every prefab, but the animal still needs a catalogue entry.
                return (species == "*" || string.Equals(a.Prefab, species, StringComparison.Ordinal)) &&
                       HusbandryCatalog.ByPrefab(a.Prefab) != null;
            }

            return false;
        }

        public static ButcherPlan Choose(
            IReadOnlyList<AnimalReading> animals,
            string species,
            ButcherMode mode,
            int count,
            Func<string, int> cap,
            bool hasKnife,
            bool explicitOrder)
        {
            ButcherPlan plan = new ButcherPlan();

            // The explicit order is checked before the knife, so an implicit request reports
            // NotExplicit even when the pawn has no knife.
            if (!explicitOrder)
            {
                plan.Refusal = ButcherRefusal.NotExplicit;
                return plan;
            }

            if (!hasKnife)
            {
                plan.Refusal = ButcherRefusal.NoKnife;
                return plan;
            }

            species = HusbandryCatalog.Clean(species);
            // An empty name after Clean widens the order to every species. Only Surplus accepts
            // that, as checked next.
            if (species.Length == 0)
            {
                species = "*";
            }

            if (mode != ButcherMode.Surplus && species == "*")
            {
                // Killing every kind of animal is never the reading of a vague butchering.
                plan.Refusal = ButcherRefusal.NoneEligible;
                return plan;
            }

            List<AnimalReading> pool = new List<AnimalReading>();
            if (animals != null)
            {
                foreach (AnimalReading a in animals)
                {
                    if (Eligible(a, species))
                    {
                        pool.Add(a);
                    }
                }
            }

            plan.Eligible = pool.Count;
            if (pool.Count == 0)
            {
                plan.Refusal = ButcherRefusal.NoneEligible;
                return plan;
            }

            // A stable order for the cut, so two runs choose the same animals.
            pool.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Prefab, b.Prefab);
                if (c != 0)
                {
                    return c;
                }

                c = a.Level.CompareTo(b.Level);
                if (c != 0)
                {
                    return c;
                }

                c = a.Pregnant.CompareTo(b.Pregnant);
                if (c != 0)
                {
                    return c;
                }

                return a.Id.CompareTo(b.Id);
            });

            if (mode == ButcherMode.Surplus)
            {
                // The surplus is measured on the whole census, young and ineligible animals
                // included, but only eligible bodies can be taken.
                List<SpeciesCount> counts = HusbandryCensus.Count(animals, "*");
                foreach (SpeciesCount c in counts)
                {
                    if (species != "*" && c.Species.Prefab != species)
                    {
                        continue;
                    }

                    int sCap = BreedingRules.ClampCap(cap != null ? cap(c.Species.Prefab) : 6);
                    int over = BreedingRules.Surplus(c.Adults, c.Young, sCap);

                    // The surplus is limited by the eligible bodies of the species, and two of them
                    // are always spared.
                    int bodies = 0;
                    foreach (AnimalReading a in pool)
                    {
                        if (a.Prefab == c.Species.Prefab)
                        {
                            bodies++;
                        }
                    }

                    // Example: over 5 with 4 eligible bodies gives Min(5, 4 - 2) = 2. With 2 or
                    // fewer bodies, nothing is taken.
                    int slaughter = Math.Min(over, Math.Max(0, bodies - 2));

                    foreach (AnimalReading a in pool)
                    {
                        if (slaughter <= 0)
                        {
                            break;
                        }

                        // Victims is shared by every species, so the limit of 10 applies to the
                        // whole order, not to each species.
                        if (plan.Victims.Count >= MaximumPerOrder)
                        {
                            break;
                        }

                        if (a.Prefab != c.Species.Prefab)
                        {
                            continue;
                        }

                        plan.Victims.Add(a.Id);
                        slaughter--;
                    }
                }

                plan.Kept = plan.Eligible - plan.Victims.Count;
                if (plan.Victims.Count == 0)
                {
                    plan.Refusal = ButcherRefusal.NoSurplus;
                }

                return plan;
            }

            // "All" closes every eligible animal of the species; any other mode keeps a breeding pair.
            int keep = mode == ButcherMode.All ? 0 : BreedingPair;
            int available = pool.Count;
            // Examples: count 0 still asks for 1. With 5 available and count 3, it takes Min(3, 5
            // - 2) = 3. With 3 available and count 5, it takes 1. In All mode with 15 available,
            // it takes 10.
            int take = Math.Min(
                Math.Min(mode == ButcherMode.All ? available : Math.Max(1, count), MaximumPerOrder),
                Math.Max(0, available - keep));

            for (int i = 0; i < take; i++)
            {
                plan.Victims.Add(pool[i].Id);
            }

            plan.Kept = available - plan.Victims.Count;

            // Nothing could be closed without breaking up the breeding pair.
            if (plan.Victims.Count == 0)
            {
                // This only happens outside All mode, when 2 or fewer animals are eligible. All
                // mode always takes at least one here.
                plan.Refusal = ButcherRefusal.KeepPair;
            }

            return plan;
        }
    }
}
