/*
 * Ranks makeable foods by their combined health, stamina and eitr, plans how many of the top foods
 * to make from held stock toward a home target, and decides fuel needs for a cooking station. Best
 * filters and orders the options. Plan calls Best with the policy's food count, then draws on one
 * running tally of spent inputs, so each later food only sees what earlier foods left. FirstToMake
 * reduces a plan to its first makeable line, the total wanted and the first shortage.
 * CookingFuelRules turns remaining cook seconds into fuel units, chooses a refuel step, sizes a
 * whole fuel order, caps a fetch by pack weight and checks that a refuel added exactly one unit.
 */
using System;
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One conversion option. Values describe the native status, not a UI label.</summary>
    public sealed class CookingFoodOption
    {
        public string Output = "";
        /// <summary>
        /// Pairs of input id and the count needed for one output. Valid requires 1 to 8 entries,
        /// each count from 1 to 64, and no input equal to Output. Plan divides free stock by these
        /// counts.
        /// </summary>
        public readonly List<KeyValuePair<string, int>> Inputs =
            new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Health, Stamina and Eitr are summed by CookingFoodStock.Value to rank options. Each must
        /// be finite and non-negative.
        /// </summary>
        public float Health;
        public float Stamina;
        public float Eitr;
        public float Duration;
        /// <summary>
        /// Best considers only options with this flag set.
        /// </summary>
        public bool Makeable;
        /// <summary>
        /// Current stock of Output. Plan subtracts it from the policy Target to get Want.
        /// </summary>
        public int Held;

        /// <summary>
        /// Rejects non-finite or negative stats, a negative Held, an input list outside 1..8, bad
        /// ids, counts outside 1..64, and an input that is the output itself. A food whose three
        /// stats sum to zero is also rejected, so it can never rank.
        /// </summary>
        public bool Valid {
            get {
                if (!CookingRules.Id(Output) || !Finite(Health) || !Finite(Stamina) || !Finite(Eitr) ||
                    !Finite(Duration) || Health < 0f || Stamina < 0f || Eitr < 0f || Duration < 0f ||
                    Held < 0 || Inputs.Count < 1 || Inputs.Count > 8) return false;
                foreach (KeyValuePair<string, int> input in Inputs)
                    if (!CookingRules.Id(input.Key) || input.Value < 1 || input.Value > 64 ||
                        input.Key == Output) return false;
                return Health + Stamina + Eitr > 0f;
            }
        }

        /// <summary>
        /// Both NaN and either infinity fail.
        /// </summary>
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>A home stock target.</summary>
    public sealed class CookingFoodStockPolicy
    {
        /// <summary>
        /// Number of top-ranked foods to stock, 1 to 3 per Valid. Plan passes it to Best as the
        /// count.
        /// </summary>
        public int Foods = 3;
        /// <summary>
        /// Desired stock per food, from 1 to 64.
        /// </summary>
        public int Target = 10;
        public bool Valid { get { return Foods >= 1 && Foods <= 3 && Target >= 1 && Target <= 64; } }
    }

    /// <summary>
    /// One planned food. Rank is its 1-based position from Best, Want is Target minus Held floored
    /// at 0, and Make is the number of units free stock allows, never above Want.
    /// </summary>
    public sealed class CookingFoodStockLine
    {
        public string Output = "";
        public int Rank;
        public int Held;
        public int Want;
        public int Make;
        // The first declared input that prevents the complete shortage being made, otherwise empty.
        public string Short = "";
    }

    public static class CookingFoodStock
    {
        public const int MaximumFoods = 3;
        public const int MaximumInputs = 8;
        /// <summary>
        /// Best stops after scanning this many entries, and null or rejected entries count toward
        /// the limit.
        /// </summary>
        public const int MaximumOptions = 256;
        public static double Value(CookingFoodOption option)
        {
            // The sum is done in double, and a null option is worth 0.
            return option == null ? 0d : (double)option.Health + option.Stamina + option.Eitr;
        }

        // Deterministic top three foods.
        public static List<CookingFoodOption> Best(IEnumerable<CookingFoodOption> options, int count)
        {
            List<CookingFoodOption> result = new List<CookingFoodOption>();
            if (options == null || count < 1) return result;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int scanned = 0;
            foreach (CookingFoodOption original in options) {
                if (++scanned > MaximumOptions) break;
                // For a repeated Output, only the first valid, makeable occurrence is kept,
                // compared ordinally.
                if (original == null || !original.Makeable || !original.Valid || !seen.Add(original.Output)) continue;
                result.Add(original);
            }
            // Orders by higher value, then longer Duration, then ordinal Output, so ties always
            // resolve the same way. For example, two foods worth 60 with durations 1200 and 900
            // put the 1200 one first.
            result.Sort(delegate(CookingFoodOption a, CookingFoodOption b) {
                int primary = Value(b).CompareTo(Value(a));  // higher points first
                if (primary != 0) return primary;
                int duration = b.Duration.CompareTo(a.Duration);
                return duration != 0 ? duration : string.CompareOrdinal(a.Output, b.Output);
            });
            // Trims to min(count, 3). For example, count 5 with 7 candidates keeps 3.
            if (result.Count > Math.Min(count, MaximumFoods)) {
                result.RemoveRange(Math.Min(count, MaximumFoods), result.Count - Math.Min(count, MaximumFoods));
            }
            return result;
        }

        // Deterministically spends the same stock once while making the plan; each later food sees the
        // raw items already earmarked by earlier ones. A companion's deliberate carry reserve is never counted.
        public static List<CookingFoodStockLine> Plan(
            IEnumerable<CookingFoodOption> options,
            CookingFoodStockPolicy policy,
            IReadOnlyDictionary<string, int> held,
            IReadOnlyDictionary<string, int> keepBack = null)
        {
            List<CookingFoodStockLine> result = new List<CookingFoodStockLine>();
            // An invalid policy or a null held map yields an empty plan.
            if (policy == null || !policy.Valid || held == null) return result;
            // Units already committed by earlier lines, per input item.
            Dictionary<string, int> spent = new Dictionary<string, int>(StringComparer.Ordinal);

            // Held minus keep-back reserve minus already spent, each clamped at 0, with missing
            // keys read as 0. For example, held 10, reserve 2 and spent 5 give 3.
            int Free(string item)
            {
                int value; held.TryGetValue(item, out value);
                int commit; spent.TryGetValue(item, out commit);
                int reserve = 0;
                if (keepBack != null) keepBack.TryGetValue(item, out reserve);
                return Math.Max(0, Math.Max(0, value) - Math.Max(0, reserve) - commit);
            }

            int rank = 0;
            foreach (CookingFoodOption option in Best(options, policy.Foods)) {
                // With Target 10, Held 4 gives Want 6. Held 12 gives Want 0, and that line is
                // still added with Make 0.
                CookingFoodStockLine line = new CookingFoodStockLine {
                    Output = option.Output,
                    Rank = ++rank,
                    Held = option.Held,
                    Want = Math.Max(0, policy.Target - option.Held)
                };
                if (line.Want > 0) {
                    int limit = line.Want;
                    string lacking = "";
                    // Starts at Want and drops to the fewest whole batches any input allows. For
                    // example, with Want 6, input A needing 2 with 7 free allows 3, and input B
                    // needing 1 with 10 free allows 10, so the limit is 3 and A is lacking. Only a
                    // strictly smaller count replaces the lacking input, so the first input to
                    // reach the minimum is the one named.
                    foreach (KeyValuePair<string, int> input in option.Inputs) {
                        int units = Free(input.Key) / input.Value;
                        if (units < limit) { limit = units; lacking = input.Key; }
                    }
                    line.Make = limit;
                    // Short stays empty whenever the full Want can be made.
                    line.Short = limit < line.Want ? lacking : "";
                    // Commits limit times count of every input, so later foods see less free
                    // stock.
                    if (limit > 0) {
                        foreach (KeyValuePair<string, int> input in option.Inputs) {
                            int value; spent.TryGetValue(input.Key, out value);
                            spent[input.Key] = value + limit * input.Value;
                        }
                    }
                }
                result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Sums Want over all lines, saturating at int.MaxValue through long arithmetic. Returns
        /// the earliest line with Make above 0 and the first non-empty Short among lines that still
        /// want something. Null lines are skipped. A null list gives null, 0 and empty.
        /// </summary>
        public static CookingFoodStockLine FirstToMake(IReadOnlyList<CookingFoodStockLine> lines, out int want,
            out string shortInput)
        {
            want = 0; shortInput = ""; CookingFoodStockLine result = null;
            if (lines == null) return result;
            foreach (CookingFoodStockLine line in lines) {
                if (line == null) continue;
                want = (int)Math.Min(int.MaxValue, (long)want + Math.Max(0, line.Want));
                if (result == null && line.Make > 0) result = line;
                if (shortInput.Length == 0 && line.Want > 0 && line.Short.Length > 0) shortInput = line.Short;
            }
            return result;
        }
    }

    public static class CookingFuelRules
    {
        // Any remaining active cook must be able to complete, plus the existing safety margin.
        public static double Required(double remainingSeconds, double secondsPerFuel)
        {
            // (remaining + 2) / secondsPerFuel. For example, 58 s at 30 s per fuel needs 2 units.
            // Gives NaN for a negative or non-finite time or a non-positive rate.
            return CookingRules.Finite(remainingSeconds) && remainingSeconds >= 0d &&
                CookingRules.Finite(secondsPerFuel) && secondsPerFuel > 0d
                ? (remainingSeconds + 2d) / secondsPerFuel
                : double.NaN;
        }

        public const float PackWeightLimit = 300f;

        /// <summary>
        /// Checks run in order: invalid observation, station without fuel, bad fuel readings, need
        /// larger than the tank, enough fuel already, no spare held fuel, no room for one whole
        /// unit, and otherwise Refuel. Every result carries slot -1.
        /// </summary>
        public static CookingStep Need(CookingFacts facts, double remainingSeconds)
        {
            if (facts == null || facts.Spec == null || !facts.Spec.Valid)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            if (!facts.Spec.UsesFuel) return new CookingStep(CookingStepKind.None, CookingReason.None, -1);
            if (!CookingRules.Finite(facts.Fuel) || facts.Fuel < 0d || facts.Fuel > facts.Spec.MaxFuel ||
                facts.HeldFuel < 0 || facts.ReservedFuel < 0)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.InvalidObservation, -1);
            double required = Required(remainingSeconds, facts.Spec.SecondsPerFuel);
            if (!CookingRules.Finite(required) || required > facts.Spec.MaxFuel)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.Unsupported, -1);
            if (facts.Fuel >= required) return new CookingStep(CookingStepKind.None, CookingReason.None, -1);
            // Fuel that is held but all reserved counts as missing.
            if (facts.HeldFuel <= facts.ReservedFuel)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.MissingFuel, -1);
            // One complete fuel item must fit.
            if (facts.Fuel > facts.Spec.MaxFuel - 1)
                return new CookingStep(CookingStepKind.Blocked, CookingReason.Full, -1);
            return new CookingStep(CookingStepKind.Refuel, CookingReason.None, -1);
        }

        // Collapses to one unit on any malformed native rate.
        public static int WholeOrderUnits(int remainingUnits, double cookSeconds, double secondsPerFuel,
            double fuel, double maximumFuel, int ceiling)
        {
            // The result is always between 1 and max(1, ceiling).
            int limit = Math.Max(1, ceiling);
            if (remainingUnits < 1 || !CookingRules.Finite(cookSeconds) || cookSeconds <= 0d ||
                !CookingRules.Finite(secondsPerFuel) || secondsPerFuel <= 0d ||
                !CookingRules.Finite(fuel) || fuel < 0d ||
                !CookingRules.Finite(maximumFuel) || maximumFuel < 1d) return 1;
            // Example: 3 units with 28 s cooks at 10 s per fuel need 3 each, so 9; with 2.5
            // loaded, 6.5 is still needed. Tank room is floor(10 - ceil(2.5)) = 7, so the order is
            // min(7, 7, limit).
            double required = remainingUnits * Required(cookSeconds, secondsPerFuel) - fuel;
            int addable = (int)Math.Floor(maximumFuel - Math.Ceiling(fuel));
            // Subtracting 1e-6 keeps a value a hair above a whole number from rounding up. A need
            // already covered goes negative and is clamped to 1 below.
            int whole = (int)Math.Min(int.MaxValue, Math.Ceiling(required - 1e-6));
            return Math.Max(1, Math.Min(Math.Min(whole, Math.Max(1, addable)), limit));
        }

        public static int FetchCeiling(float packWeight, float unitWeight, int limit)
        {
            // A limit below 1 gives 1. A non-positive or NaN unit weight, or a NaN, infinite or
            // negative pack weight, returns the limit unchanged.
            if (limit < 1) return 1;
            if (!(unitWeight > 0f) || float.IsNaN(packWeight) || float.IsInfinity(packWeight) || packWeight < 0f)
                return limit;
            // For example, pack 280 with unit 5 allows floor(20 / 5) = 4. A pack above 300 gives a
            // negative count, which is clamped to 1.
            return Math.Max(1, Math.Min(limit, (int)Math.Floor((PackWeightLimit - packWeight) / unitWeight)));
        }

        public static bool LeaveToOwnFire(bool eternalOwnFire, bool builtByCompanion)
        {
            return eternalOwnFire && builtByCompanion;
        }

        public static bool Exact(double before, double after, int maximum)
        {
            // True only if before is exactly representable as a float, leaves at least one unit of
            // room, and after equals before plus 1 in float arithmetic. For example, 3 then 4 with
            // a maximum of 10 passes.
            return CookingRules.Finite(before) && CookingRules.Finite(after) && before >= 0d &&
                maximum >= 1 && before <= maximum - 1 && after <= maximum &&
                before == (float)before && after == (float)before + 1f;
        }
    }
}
