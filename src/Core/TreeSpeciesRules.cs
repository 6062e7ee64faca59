namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

// Which standing trees a player wants protected. The keeper chops any tree by
// default; a player adds the species they want left alone by name. A known
// wording is matched through its species' prefab prefixes, not the string typed.
public static class TreeSpeciesRules
{
    /// <summary>
    /// Entries past 24 are dropped, as are tokens longer than 40 characters.
    /// </summary>
    public const int MaximumEntries = 24;
    public const int MaximumTokenCharacters = 40;

    // Each species: its English name, the English and Russian wordings a player
    // may type, and the prefab name prefixes it covers.
    private sealed class Species
    {
        internal readonly string Name;
        internal readonly string[] Aliases;
        internal readonly string[] Prefixes;
        internal Species(string name, string[] aliases, string[] prefixes)
        { Name = name; Aliases = aliases; Prefixes = prefixes; }
    }
    private static readonly Species[] Table =
    {
        new Species("Beech", new[] { "beech", "бук", "буки", "бука", "буков" }, new[] { "beech" }),
        new Species("Oak", new[] { "oak", "дуб", "дубы", "дуба", "дубов", "дубовые" }, new[] { "oak" }),
        new Species("Birch", new[] { "birch", "берёза", "береза", "берёзы", "березы", "берёз", "берез" }, new[] { "birch" }),
        new Species("Pine", new[] { "pine", "сосна", "сосны", "сосен", "сосну" }, new[] { "pine" }),
        new Species("Fir", new[] { "fir", "ель", "ели", "ёлка", "елка", "ёлки", "елки", "елей" },
            new[] { "fir", "snowfir" }),
        new Species("Swamp", new[] { "swamp", "swamptree", "болотное", "болотные", "болотных" }, new[] { "swamptree" }),
        new Species("Ygga", new[] { "yggashoot", "ygga", "иггдрасиль", "иггдрасиля" }, new[] { "yggashoot" }),
        new Species("Ashlands", new[] { "ashlands", "ashlandstree", "пепельное", "пепельные" },
            new[] { "ashlandstree" }),
    };

    // Splits the configured list on commas, semicolons, bars and line breaks.
    // Empty when nothing has been listed. A known Russian or English wording
    // becomes its species' lower-cased name, so the same tree is not listed twice.
    public static List<string> Parse(string text)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (var part in text.Split(
            new[] { ',', ';', '|', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            // Invariant lower-casing, so the match does not shift with the player's locale.
            var token = part.Trim().ToLower(CultureInfo.InvariantCulture);
            // The cap counts distinct entries, so a duplicate does not use up a slot.
            if (token.Length == 0 || token.Length > MaximumTokenCharacters
                || list.Count >= MaximumEntries) continue;
            foreach (var species in Table)
                if (Array.IndexOf(species.Aliases, token) >= 0)
                {
                    // Example: "дубы" and "Oak" both become "oak".
                    token = species.Name.ToLower(CultureInfo.InvariantCulture);
                    break;
                }
            if (!list.Contains(token)) list.Add(token);
        }
        return list;
    }

    // Whether a prefab name matches anything on the list, by prefix.
    public static bool IsDenied(string prefabName, IReadOnlyList<string> list)
    {
        // A null or empty name or list denies nothing.
        if (string.IsNullOrEmpty(prefabName) || list == null || list.Count == 0) return false;
        var prefab = prefabName.Trim().ToLower(CultureInfo.InvariantCulture);
        foreach (var entry in list)
        {
            if (string.IsNullOrEmpty(entry)) continue;
            // A known species matches by its own prefixes; anything else by
            // the entry itself as a prefix.
            var covered = false;
            foreach (var candidate in Table)
            {
                // Entries are compared as they stand, so they must already be lower-cased the way
                // Parse leaves them.
                if (candidate.Name.ToLower(CultureInfo.InvariantCulture) != entry) continue;
                covered = true;
                // Fir also lists "snowfir", which the prefix "fir" alone would not match.
                foreach (var prefix in candidate.Prefixes)
                    if (prefab.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            // An unknown entry acts as a raw prefix: "bir" would deny every prefab starting with
            // "bir".
            if (!covered && prefab.StartsWith(entry, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// A readable species name for a prefab, the first table match winning; an unmatched name comes
    /// back as given, untrimmed.
    /// </summary>
    public static string Describe(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return "";
        var prefab = prefabName.Trim().ToLower(CultureInfo.InvariantCulture);
        foreach (var row in Table)
            foreach (var prefix in row.Prefixes)
                if (prefab.StartsWith(prefix, StringComparison.Ordinal)) return row.Name;
        return prefabName;
    }
}
