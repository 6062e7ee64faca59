/*
 * Plans how seeds should move between a carried pack and a chest under a policy band, without
 * changing either. Plan first returns unwanted seeds until the pack is within the carry ceiling.
 * It then tops up each wanted seed from the chest stock above the reserve. A running pack total
 * links the two phases, so returns free up room for takes. The result lists takes, returns and
 * seeds still short.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Visible carrying band and the chest's permanent minimum.</summary>
    public sealed class FarmSeedPolicy
    {
        /// <summary>
        /// The defaults form a valid band: 4 &lt;= 12 &lt;= 36, with a reserve of 0.
        /// </summary>
        public int Minimum = 4, Target = 12, Carry = 36, ChestReserve;
        public bool Valid { get { return Minimum >= 0 && Target >= Minimum && Carry >= Target && ChestReserve >= 0 && Carry <= 999; } }
    }

    public readonly struct FarmSeedHolding
    {
        public readonly string Seed;
        public readonly int Units;
        public FarmSeedHolding(string seed, int units){ Seed=seed; Units=units; }
    }

    public sealed class FarmSeedWish
    {
        public readonly string Seed;
        public readonly int Need;
        public FarmSeedWish(string seed, int need){ Seed=seed; Need=need; }
    }

    public sealed class FarmSeedPlan
    {
        public readonly System.Collections.Generic.List<FarmSeedHolding> Take =
            new System.Collections.Generic.List<FarmSeedHolding>();
        public readonly System.Collections.Generic.List<FarmSeedHolding> Return =
            new System.Collections.Generic.List<FarmSeedHolding>();
        public readonly System.Collections.Generic.List<string> Short =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// Short is not checked, so a plan can be Empty and still report seeds it could not supply.
        /// </summary>
        public bool Empty { get { return Take.Count == 0 && Return.Count == 0; } }
    }

    public static class FarmSeedSupply
    {
        /// <summary>
        /// Explicit pure policy.  It contains no chest/pack mutation; the adapter
        /// carries out the planned moves.
        /// </summary>
        public static FarmSeedPlan Plan(System.Collections.Generic.IReadOnlyList<FarmSeedWish> wanted,
                                        System.Collections.Generic.IReadOnlyList<FarmSeedHolding> pack,
                                        System.Collections.Generic.IReadOnlyList<FarmSeedHolding> chest,
                                        FarmSeedPolicy policy)
        {
            var p = new FarmSeedPlan();
            // An invalid policy yields an empty plan, not an error.
            if (policy == null || !policy.Valid) return p;
            int packTotal = System.Linq.Enumerable.Sum(pack, h => System.Math.Max(0, h.Units));
            var wantedSeeds = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(wanted, w => w != null), w => w.Seed), System.StringComparer.Ordinal);
            // Example: 40 units carried with Carry 36 means 4 units must go back.
            int over = System.Math.Max(0, packTotal - policy.Carry);
            // Only seeds no wish names are returned, largest pile first and then by ordinal name,
            // so the order is deterministic. Wanted seeds are never returned, even if the pack
            // stays over the ceiling.
            foreach (FarmSeedHolding h in System.Linq.Enumerable.ThenBy(
                     System.Linq.Enumerable.OrderByDescending(
                         System.Linq.Enumerable.Where(pack, h => !wantedSeeds.Contains(h.Seed) && h.Units > 0), h => h.Units),
                     h => h.Seed, System.StringComparer.Ordinal))
            {
                if (over <= 0) break;
                int amt = System.Math.Min(over, h.Units);
                p.Return.Add(new FarmSeedHolding(h.Seed, amt));
                over -= amt; packTotal -= amt;
            }
            foreach (FarmSeedWish w in System.Linq.Enumerable.OrderBy(
                     System.Linq.Enumerable.Where(wanted, x => x != null && x.Need > 0), x => x.Seed, System.StringComparer.Ordinal))
            {
                int have = CountOf(pack, w.Seed);
                // Refills when the pack cannot cover the need or has fallen below the minimum. The
                // fill aims at the target, or at the need if that is larger.
                if (have < w.Need || have < policy.Minimum)
                {
                    int target = System.Math.Max(policy.Target, w.Need);
                    int available = System.Math.Max(0, CountOf(chest, w.Seed) - policy.ChestReserve);
                    int room = System.Math.Max(0, policy.Carry - packTotal);
                    // Example with the default policy: the pack holds 2 units of this seed and 2
                    // in total, the need is 5 and the chest has 20. Target is 12, available 20 and
                    // room 34, so 10 are taken and the pack reaches 12.
                    int amt = System.Math.Min(System.Math.Max(0, target - have), System.Math.Min(available, room));
                    if (amt > 0) { p.Take.Add(new FarmSeedHolding(w.Seed, amt)); packTotal += amt; have += amt; }
                    // A wish is short only if the pack still holds less than the need after the
                    // take. Being below the minimum alone does not make it short.
                    if (have < w.Need) p.Short.Add(w.Seed);
                }
            }
            return p;
        }

        /// <summary>
        /// Sums every holding with exactly this seed name, counting negative units as zero.
        /// </summary>
        internal static int CountOf(System.Collections.Generic.IReadOnlyList<FarmSeedHolding> list, string seed)
        {
            int n = 0;
            foreach (FarmSeedHolding h in list) if (h.Seed == seed) n += System.Math.Max(0, h.Units);
            return n;
        }
    }
}
