/*
 * Builds the outcome toast texts for a death: which items came back, which are still at the drop
 * site or lost, and what was carried. Rows combines every item of the incident into one count per
 * prefab, in ordinal prefab order. Items formats such rows as a list of label ×count entries
 * capped at six names. Summary and Carried wrap those lists in localised sentences through the
 * supplied formatter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>The outcome toast: what came back and what did not, with numbers.</summary>
    public static class DeathOutcomeReport
    {
        public const int MaximumNames = 6;

        /// <param name="rows">Non-empty (prefab, units) rows, summed by prefab.</param>
        /// <param name="f">l10n.Format; raw keys in a test.</param>
        public static string Items(IEnumerable<KeyValuePair<string, int>> rows, Func<string, string> name, DeathFormat f)
        {
            var parts = new List<string>();
            int more = 0;
            foreach (var row in rows)
            {
                // Empty rows are skipped before the cap, so they never count toward the overflow:
                // eight positive rows give six names and a more count of 2.
                if (row.Value <= 0) continue;
                if (parts.Count >= MaximumNames) { more++; continue; }
                // Falls back to the prefab key when no name lookup is given or it returns an empty
                // label.
                var label = name != null ? name(row.Key) : row.Key;
                parts.Add((string.IsNullOrEmpty(label) ? row.Key : label) + " ×" + row.Value.ToString(CultureInfo.InvariantCulture));
            }
            var text = string.Join(", ", parts);
            if (more > 0) text += ", " + f("death.outcome.more", more.ToString(CultureInfo.InvariantCulture));
            return text;
        }

        public static List<KeyValuePair<string, int>> Recovered(DeathIncident incident)
            => Rows(incident, i => i.Recovered);

        public static List<KeyValuePair<string, int>> Remaining(DeathIncident incident)
            => Rows(incident, i => i.Remaining);

        private static List<KeyValuePair<string, int>> Rows(DeathIncident incident, Func<DeathItem, int> units)
        {
            // Ordinal sorting keeps the row order fixed across cultures; stacks of 3 and 4 of one
            // prefab become a single row of 7.
            var units_ = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in incident.Items)
            {
                var n = units(item);
                if (n <= 0) continue;
                units_.TryGetValue(item.Prefab, out var have);
                units_[item.Prefab] = have + n;
            }
            return units_.ToList();
        }

        /// <summary>One toast text: what was recovered and what was left or lost.</summary>
        public static string Summary(DeathIncident incident, Func<string, string> name, DeathFormat f)
        {
            if (incident == null) return "";
            var parts = new List<string>();
            var recovered = Items(Recovered(incident), name, f);
            if (recovered.Length > 0) parts.Add(f("death.outcome.recovered", recovered));
            var left = Items(Remaining(incident), name, f);
            if (left.Length > 0)
            {
                // An open incident names the remaining items with the drop coordinates; a closed
                // one reports them as lost.
                parts.Add(incident.IsOpen ? f("death.outcome.left", left, Metres(incident.DropX), Metres(incident.DropZ))
                                          : f("death.outcome.lost", left));
            }
            else if (recovered.Length > 0) parts.Add(f("death.outcome.pin_gone"));
            return string.Join(" ", parts);
        }

        public static string Carried(DeathIncident incident, Func<string, string> name, DeathFormat f)
        {
            // Sums raw stack sizes over all items, whatever their recovery state.
            if (incident == null || incident.Items.Count == 0) return "";
            var sum = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in incident.Items)
            {
                sum.TryGetValue(item.Prefab, out var have);
                sum[item.Prefab] = have + item.Stack;
            }
            return f("death.outcome.carried", Items(sum, name, f));
        }

        /// <summary>
        /// Rounds to whole metres, with midpoint values going to the even neighbour (2.5 gives
        /// "2"); NaN prints "?".
        /// </summary>
        private static string Metres(float v) => float.IsNaN(v) ? "?" : Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
    }
}
