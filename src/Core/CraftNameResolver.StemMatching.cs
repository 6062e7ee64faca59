/*
 * Resolves a spoken name against prefab/display-name entries in one pass, filing each entry into
 * match tiers: compact prefab equality, display tokens with "ё" kept, display tokens with "ё"
 * folded, equal stem sets, then stem-set containment. The first tier that is not empty is thinned
 * of variant copies, ordered by name length and reported as unique or ambiguous. Tokens, Stem and
 * StemSet supply the word comparisons, and SplitCamel lets prefab identifiers be stemmed like
 * display names. OreByProduct builds entries from conversion pairs and reuses Resolve to find the
 * single source of a product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Maps a spoken item or creature name onto objectdb prefabs. Matching compares
/// whole word stems, never substrings. Nothing is guessed between several
/// candidates: they are all offered back instead.
/// </summary>
public static class CraftNameResolver
{
    /// <summary>
    /// Caps only the returned options; TotalMatches still counts every match in the winning tier.
    /// </summary>
    public const int MaximumOptions = 6;

    /// <summary>
    /// Counts distinct accepted prefabs; once it is exceeded, the loop stops and matching goes on
    /// with what was already collected.
    /// </summary>
    public const int MaximumEntries = 8192;

    /// <summary>
    /// Counts distinct stems, not raw words, so a repeated word or two inflections of one stem
    /// count once.
    /// </summary>
    public const int MaximumQueryTokens = 8;

    /// <summary>
    /// Longest all-uppercase prefix before an underscore that marks a prefab as a
    /// variant of the prefab named by the rest, when both carry the same display name.
    /// </summary>
    internal const int MaximumVariantTag = 4;

    /// <summary>
    /// Returns an empty match for a blank query, null entries, no stems or too many stems; Prefab
    /// is set only when exactly one match remains.
    /// </summary>
    public static CraftNameMatch Resolve(string query, IEnumerable<CraftNameEntry> entries)
    {
        var result = new CraftNameMatch();
        if (string.IsNullOrWhiteSpace(query) || entries == null)
        {
            return result;
        }

        // Every query token has to belong to a picked entry: the spoken name
        // describes one thing, not a mix of things.
        var queryStems = StemSet(query);
        if (queryStems.Count == 0 || queryStems.Count > MaximumQueryTokens)
        {
            return result;
        }

        // Display names are compared first with "ё" taken literally, then with
        // "ё" folded into "е".
        var compact = Compact(query);
        // exactYo keeps "ё" and feeds byDisplay, while exact folds it to "е" and feeds
        // byDisplayYo, so "Ёлка" and "Елка" meet only in the second tier.
        var exactYo = string.Join(" ", LiteralTokens(query));
        var exact = string.Join(" ", Tokens(query));

        // Only the first entry seen for a prefab is used; later duplicates are skipped before they
        // are counted.
        var prefabs = new HashSet<string>(StringComparer.Ordinal);

        // All tiers are collected in one pass; the first tier that is not empty wins.
        var byPrefab = new List<CraftNameEntry>();
        var byDisplay = new List<CraftNameEntry>();
        var byDisplayYo = new List<CraftNameEntry>();
        var byStem = new List<CraftNameEntry>();
        var byStemIn = new List<CraftNameEntry>();
        var considered = 0;

        foreach (var item in entries)
        {
            if (item == null || item.Prefab.Length == 0 || item.Prefab.Length > 128
                || !prefabs.Add(item.Prefab))
            {
                continue;
            }

            if (++considered > MaximumEntries)
            {
                break;
            }

            // Compact drops everything but letters and digits and lowercases, so the query "iron
            // ore" equals prefab "IronOre"; continue keeps a prefab hit out of every other tier.
            if (compact.Length > 0 && Compact(item.Prefab) == compact)
            {
                byPrefab.Add(item);
                continue;
            }

            // A name whose stems equal the query's ranks ahead of a longer name
            // that merely contains them.
            var displayStems = StemSet(item.Display);
            // SplitCamel turns "IronOre" into "Iron Ore", so prefab words are stemmed and compared
            // like display words.
            var prefabStems = StemSet(SplitCamel(item.Prefab));
            if (displayStems.SetEquals(queryStems) || prefabStems.SetEquals(queryStems))
            {
                byStem.Add(item);
            }
            else if (displayStems.IsSupersetOf(queryStems) || prefabStems.IsSupersetOf(queryStems))
            {
                byStemIn.Add(item);
            }

            // An entry without a display name can still land in the stem tiers filled above, but
            // never in the display tiers.
            if (item.Display.Length == 0 || exact.Length == 0)
            {
                continue;
            }

            if (string.Join(" ", LiteralTokens(item.Display)) == exactYo)
            {
                byDisplay.Add(item);
            }
            else if (string.Join(" ", Tokens(item.Display)) == exact)
            {
                byDisplayYo.Add(item);
            }
        }

        // Tier precedence: prefab, literal display, folded display, equal stems, contained stems.
        var matches = byPrefab.Count > 0 ? byPrefab
            : byDisplay.Count > 0 ? byDisplay
            : byDisplayYo.Count > 0 ? byDisplayYo
            : byStem.Count > 0 ? byStem
            : byStemIn;
        matches = WithoutVariantCopies(matches);

        result.TotalMatches = matches.Count;
        if (matches.Count == 0)
        {
            return result;
        }

        // Sorts by the length of the shown name (display, or prefab when display is empty), then
        // by prefab ordinally, so "Меч" comes before "Меч бронзовый".
        result.Options = matches
            .OrderBy(item => (item.Display.Length > 0 ? item.Display : item.Prefab).Length)
            .ThenBy(item => item.Prefab, StringComparer.Ordinal)
            .Take(MaximumOptions)
            .ToList();

        // Ambiguous whenever two or more entries survive, even if all of them fit in Options.
        if (matches.Count == 1)
        {
            result.Status = CraftNameStatus.Unique;
            result.Prefab = matches[0].Prefab;
        }
        else
        {
            result.Status = CraftNameStatus.Ambiguous;
        }

        return result;
    }

    /// <summary>
    /// Drops entries that are variants of another entry in the same tier; if that would remove
    /// everything, the unfiltered list is returned.
    /// </summary>
    private static List<CraftNameEntry> WithoutVariantCopies(List<CraftNameEntry> matches)
    {
        if (matches.Count < 2)
        {
            return matches;
        }

        var byPrefab = new Dictionary<string, CraftNameEntry>(StringComparer.Ordinal);
        foreach (var item in matches)
        {
            byPrefab[item.Prefab] = item;
        }

        var filtered = matches.Where(m => !IsVariantCopy(m, byPrefab)).ToList();
        return filtered.Count > 0 ? filtered : matches;
    }

    private static bool IsVariantCopy(CraftNameEntry entry, Dictionary<string, CraftNameEntry> matches)
    {
        if (entry.Display.Length == 0)
        {
            return false;
        }

        // Tries each underscore at positions 1 to 4 that is not the last character. For
        // "TRN_Sword" with the cut at 3, the tag "TRN" is uppercase, so the entry is a copy when
        // "Sword" is also matched with the same display name, ignoring case. Digits fail
        // char.IsUpper, so "T1_X" has no tag.
        for (var cut = entry.Prefab.IndexOf('_');
             cut is > 0 and <= MaximumVariantTag && cut < entry.Prefab.Length - 1;
             cut = entry.Prefab.IndexOf('_', cut + 1))
        {
            var tagIsUppercase = true;
            for (var i = 0; i < cut; i++)
            {
                if (!char.IsUpper(entry.Prefab[i]))
                {
                    tagIsUppercase = false;
                    break;
                }
            }

            if (tagIsUppercase
                && matches.TryGetValue(entry.Prefab.Substring(cut + 1), out var whole)
                && string.Equals(whole.Display, entry.Display, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Distinct stems of the "ё"-folded, lowercased tokens; order and repetition are lost.
    /// </summary>
    internal static HashSet<string> StemSet(string text)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in Tokens(text))
        {
            result.Add(Stem(token));
        }

        return result;
    }

    internal static List<string> Tokens(string text)
    {
        return Tokens(text, true);
    }

    internal static List<string> LiteralTokens(string text)
    {
        return Tokens(text, false);
    }

    /// <summary>
    /// Lowercases invariantly and splits on every character that is not a letter or digit.
    /// </summary>
    private static List<string> Tokens(string text, bool foldYo)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        var current = new StringBuilder();
        foreach (var raw in text)
        {
            var character = char.ToLowerInvariant(raw);
            if (foldYo && character == 'ё')
            {
                character = 'е';
            }

            if (char.IsLetterOrDigit(character))
            {
                current.Append(character);
            }
            else if (current.Length > 0)
            {
                result.Add(current.ToString());
                current.Clear();
            }

            // Stops once 33 tokens are collected, so the rest of a very long text is never read.
            if (result.Count > 32)
            {
                return result;
            }
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result;
    }

    // Russian endings, longest first so that "ами" is taken whole instead of "и".
    // A stem always keeps at least three letters.
    private static readonly string[] Suffixes =
    {
        "ыми", "ими", "ого", "его", "ому", "ему", "ами", "ями",
        "ая", "яя", "ую", "юю", "ой", "ый", "ий", "ое", "ее", "ые", "ие", "ых", "их",
        "ом", "ем", "ам", "ям", "ах", "ях", "ов", "ев", "ей",
        "а", "я", "у", "ю", "ы", "и", "е", "о", "ь"
    };

    /// <summary>
    /// Strips the first suffix in list order that leaves at least three letters, e.g. "железного"
    /// (9 letters) loses "ого" and becomes "железн". Words shorter than four letters, or starting
    /// outside the Cyrillic block, are returned unchanged, so Latin words compare whole.
    /// </summary>
    internal static string Stem(string word)
    {
        if (word.Length < 4 || word[0] is < '\u0400' or > '\u04FF')
        {
            return word;
        }

        foreach (var suffix in Suffixes)
        {
            if (word.Length - suffix.Length >= 3 && word.EndsWith(suffix, StringComparison.Ordinal))
            {
                return word[..^suffix.Length];
            }
        }

        return word;
    }

    /// <summary>
    /// Lowercased letters and digits only, with no separators, so spacing and punctuation
    /// differences vanish.
    /// </summary>
    private static string Compact(string text)
    {
        var builder = new StringBuilder();
        foreach (var character in text)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Resolves a spoken product name among the conversion results and returns the
    /// single source that yields it, or an empty string when the name is not unique
    /// or more than one source yields it.
    /// </summary>
    public static string OreByProduct(string spoken, IReadOnlyList<KeyValuePair<string, string>> conversions, Func<string, string> display)
    {
        // Maps each product to its distinct sources; pairs with an empty source or product are
        // skipped.
        var bySource = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var pair in conversions)
        {
            if (pair.Key.Length == 0 || pair.Value.Length == 0)
            {
                continue;
            }

            if (!bySource.TryGetValue(pair.Value, out var sources))
            {
                sources = new List<string>();
                bySource[pair.Value] = sources;
            }

            if (!sources.Contains(pair.Key))
            {
                sources.Add(pair.Key);
            }
        }

        var entries = new List<CraftNameEntry>();
        foreach (var item in bySource.Keys)
        {
            // The caller-supplied function provides each product's display name for the display
            // tiers.
            entries.Add(new CraftNameEntry(item, display(item)));
        }

        var match = Resolve(spoken, entries);
        // Returns an empty string unless the name resolves uniquely and exactly one source yields
        // that product; pairs A→P and B→P give P two sources.
        if (match.Status != CraftNameStatus.Unique
            || !bySource.TryGetValue(match.Prefab, out var owners)
            || owners.Count != 1)
        {
            return "";
        }

        return owners[0];
    }

    /// <summary>
    /// Inserts a space before an uppercase letter that follows a lowercase letter or digit, and
    /// turns underscores into spaces: "SwordIronFire" becomes "Sword Iron Fire", while capital runs
    /// such as "TRN" stay joined.
    /// </summary>
    private static string SplitCamel(string prefab)
    {
        var builder = new StringBuilder(prefab.Length + 4);
        for (var i = 0; i < prefab.Length; i++)
        {
            if (i > 0 && char.IsUpper(prefab[i]))
            {
                var previous = prefab[i - 1];
                if (char.IsLower(previous) || char.IsDigit(previous))
                {
                    builder.Append(' ');
                }
            }

            builder.Append(prefab[i] == '_' ? ' ' : prefab[i]);
        }

        return builder.ToString();
    }
}
