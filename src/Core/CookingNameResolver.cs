/*
 * Turns a player's name for food into one cooked prefab id, working only on the recipe rows passed
 * in and an optional holds predicate that reports whether the caller carries a given raw prefab.
 * Resolve first indexes the rows into a Book of raw-to-cooked and cooked-to-raw sets plus display
 * names, then tries an exact case-insensitive match against any prefab or display name, then a
 * CraftNameResolver match against cooked names, and finally against raw names. Ambiguous matches
 * are narrowed by a unique raw match or by what the caller holds, and Settle and Ambiguous shape
 * the final result, with at most MaximumOptions display names listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Prefab↔name resolver for the campfire skill. Prefabs, not display names,
    /// are the identity: localized names collide. A name is concrete only when one
    /// prefab has that name; otherwise the result is ambiguous and lists concrete
    /// prefabs' display names only.
    /// </summary>
    public static class CookingNameResolver
    {
        public const int MaximumRows = 256;
        public const int MaximumOptions = 4;

        /// <summary>Pure, no-host resolution of a NAME and a named ingredient into the ONLY
        /// cooked prefab it can mean: ambiguity, the held-food tiebreak and the listed
        /// raw+cooked probe.</summary>
        public static CookingNameResult Resolve(string target,
            IReadOnlyList<CookingNameRow> rows, Func<string, bool> holds = null)
        {
            CookingNameResult result = new CookingNameResult();
            // Blank or over-long targets and empty or oversized row lists return the fresh result
            // untouched, so its status stays at the CookingNameResult default.
            if (string.IsNullOrWhiteSpace(target) || target.Length > 128
                || rows == null || rows.Count == 0 || rows.Count > MaximumRows)
            {
                return result;
            }

            Book book = new Book();
            // Rows with an empty input or output are skipped; when several rows name the same
            // prefab, the last row's display name is the one kept.
            foreach (CookingNameRow row in rows)
            {
                if (row.Input.Length == 0 || row.Output.Length == 0)
                {
                    continue;
                }

                HashSet<string> raws;
                if (!book.RawsOf.TryGetValue(row.Output, out raws))
                {
                    book.RawsOf[row.Output] = raws = new HashSet<string>(StringComparer.Ordinal);
                }
                raws.Add(row.Input);
                book.OutputDisplay[row.Output] = row.OutputDisplay;
                HashSet<string> outputs;
                if (!book.OutputsOf.TryGetValue(row.Input, out outputs))
                {
                    book.OutputsOf[row.Input] = outputs = new HashSet<string>(StringComparer.Ordinal);
                }
                outputs.Add(row.Output);
                book.InputDisplay[row.Input] = row.InputDisplay;
            }

            string requested = target.Trim();
            HashSet<string> direct = new HashSet<string>(StringComparer.Ordinal);
            // An exact, case-insensitive hit on any of the four names of a row counts; every
            // matching row adds its cooked output, so a raw name with two recipes yields two
            // candidates for Settle.
            foreach (CookingNameRow row in rows)
            {
                if (row.Input.Length > 0 && row.Output.Length > 0
                    && (Same(requested, row.Input) || Same(requested, row.InputDisplay)
                    || Same(requested, row.Output) || Same(requested, row.OutputDisplay)))
                {
                    direct.Add(row.Output);
                }
            }
            if (direct.Count > 0)
            {
                return Settle(result, direct, book, holds);
            }

            // Keys are sorted ordinally so CraftNameResolver sees the entries in the same order on
            // every call.
            List<CraftNameEntry> outputEntries = book.RawsOf.Keys.OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => new CraftNameEntry(k, book.OutputDisplay[k])).ToList();
            CraftNameMatch outputMatch = CraftNameResolver.Resolve(requested, outputEntries);
            if (outputMatch.Status == CraftNameStatus.Unique)
            {
                return Unique(result, outputMatch.Prefab);
            }

            List<CraftNameEntry> rawEntries = book.OutputsOf.Keys.OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => new CraftNameEntry(k, book.InputDisplay[k])).ToList();
            if (outputMatch.Status == CraftNameStatus.Ambiguous)
            {
                CraftNameMatch rawFirst = CraftNameResolver.Resolve(requested, rawEntries);
                // The raw-name shortcut applies only when the raw match is unique, that raw cooks
                // into exactly one prefab, and that prefab is among the ambiguous cooked options;
                // for example if two cooked names match but the name also matches one raw that has
                // a single recipe among them, that recipe's output wins.
                if (rawFirst.Status == CraftNameStatus.Unique
                    && book.OutputsOf[rawFirst.Prefab].Count == 1
                    && outputMatch.Options.Any(o => book.OutputsOf[rawFirst.Prefab].Contains(o.Prefab)))
                {
                    return Unique(result, book.OutputsOf[rawFirst.Prefab].First());
                }
                if (holds != null)
                {
                    // Keeps only cooked prefabs with at least one raw the caller holds, then
                    // matches the name again among them.
                    List<CraftNameEntry> held = outputEntries.Where(p => book.RawsOf[p.Prefab].Any(holds)).ToList();
                    CraftNameMatch heldMatch = held.Count > 0 ? CraftNameResolver.Resolve(requested, held) : null;
                    if (heldMatch != null && heldMatch.Status == CraftNameStatus.Unique)
                    {
                        return Unique(result, heldMatch.Prefab);
                    }
                    if (heldMatch != null && heldMatch.Status == CraftNameStatus.Ambiguous)
                    {
                        return Ambiguous(result, heldMatch.Options.Select(o => o.Prefab), book);
                    }
                }
                // Reached when the held filter was not given, matched nothing or held nothing, so
                // every ambiguous cooked option is listed.
                return Ambiguous(result, outputMatch.Options.Select(o => o.Prefab), book);
            }

            // Only reached when no cooked name matched at all; a name that matches no raw either
            // returns the empty result.
            CraftNameMatch inputMatch = CraftNameResolver.Resolve(requested, rawEntries);
            if (inputMatch.Status == CraftNameStatus.None)
            {
                return result;
            }

            List<string> inputs = inputMatch.Status == CraftNameStatus.Unique
                ? new List<string> { inputMatch.Prefab }
                : inputMatch.Options.Select(o => o.Prefab).ToList();
            // With several raw matches, the held raws replace them only when the name still
            // matches among the held ones; otherwise all matched raws are kept.
            if (inputMatch.Status == CraftNameStatus.Ambiguous && holds != null)
            {
                List<CraftNameEntry> held = rawEntries.Where(e => holds(e.Prefab)).ToList();
                CraftNameMatch heldMatch = held.Count > 0 ? CraftNameResolver.Resolve(requested, held) : null;
                if (heldMatch != null && heldMatch.Status != CraftNameStatus.None)
                {
                    inputs = heldMatch.Status == CraftNameStatus.Unique
                        ? new List<string> { heldMatch.Prefab }
                        : heldMatch.Options.Select(o => o.Prefab).ToList();
                }
            }

            HashSet<string> candidates = new HashSet<string>(StringComparer.Ordinal);
            foreach (string input in inputs)
            {
                foreach (string output in book.OutputsOf[input])
                {
                    candidates.Add(output);
                }
            }
            return Settle(result, candidates, book, holds);
        }

        /// <summary>
        /// Sorts candidates ordinally, and when more than one remain and holds is given, keeps only
        /// those with a held raw, unless that would leave none; a single survivor is unique and
        /// anything else becomes an ambiguous list.
        /// </summary>
        private static CookingNameResult Settle(CookingNameResult result,
            HashSet<string> candidates, Book book, Func<string, bool> holds)
        {
            List<string> settled = candidates.OrderBy(c => c, StringComparer.Ordinal).ToList();
            if (settled.Count > 1 && holds != null)
            {
                List<string> held = settled.Where(o => book.RawsOf[o].Any(holds)).ToList();
                if (held.Count > 0)
                {
                    settled = held;
                }
            }
            if (settled.Count != 1)
            {
                return Ambiguous(result, settled, book);
            }
            return Unique(result, settled[0]);
        }

        private static CookingNameResult Unique(CookingNameResult result, string output)
        {
            result.Status = CraftNameStatus.Unique;
            result.Output = output;
            return result;
        }

        /// <summary>
        /// Duplicates are removed before taking the first MaximumOptions, and each option shows its
        /// display name or, when that is empty or missing, the prefab id.
        /// </summary>
        private static CookingNameResult Ambiguous(CookingNameResult result,
            IEnumerable<string> outputs, Book book)
        {
            result.Status = CraftNameStatus.Ambiguous;
            result.Options = outputs.Distinct(StringComparer.Ordinal).Take(MaximumOptions)
                .Select(o => book.OutputDisplay.TryGetValue(o, out string display) && display.Length > 0 ? display : o)
                .ToList();
            return result;
        }

        /// <summary>
        /// An empty candidate name never counts as a match.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Index built from the rows: RawsOf is keyed by cooked prefab, OutputsOf by raw prefab,
        /// each with ordinal keys so prefab ids compare case-sensitively while Same compares names
        /// case-insensitively.
        /// </summary>
        private sealed class Book
        {
            public readonly Dictionary<string, HashSet<string>> RawsOf =
                new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            public readonly Dictionary<string, HashSet<string>> OutputsOf =
                new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> OutputDisplay =
                new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> InputDisplay =
                new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
