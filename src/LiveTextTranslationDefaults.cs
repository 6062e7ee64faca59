/*
 * LiveTextTable keeps its rows together with an ordinal key-to-row index. Get resolves a row
 * through CompanionLocalization, Format fills placeholders, and Is and StartsWith compare raw text
 * against either language's default. LiveTextTranslationDefaults.Register calls seven area
 * registrars in turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion;

internal sealed class LiveTextTable
{
    private readonly (string Key, string Russian, string English)[] rows;
    private readonly Dictionary<string, int> index;

    internal LiveTextTable(params (string Key, string Russian, string English)[] rows)
    {
        this.rows = rows;
        // If two rows share a key, the later row overwrites the index entry. Get then uses that
        // later row, while Rows still lists both.
        index = new Dictionary<string, int>(rows.Length, StringComparer.Ordinal);
        for (int i = 0; i < rows.Length; i++)
        {
            index[rows[i].Key] = i;
        }
    }

    internal IReadOnlyList<(string Key, string Russian, string English)> Rows => rows;

    internal string Get(string key)
    {
        // An unknown key comes back unchanged, and CompanionLocalization is not called for it.
        return index.TryGetValue(key, out int found)
            ? CompanionLocalization.Text(key, rows[found].Russian, rows[found].English)
            : key;
    }

    internal string Format(string key, params object[] args)
    {
        string pattern = Get(key);
        // A pattern with bad braces, or a placeholder index beyond the args given, throws
        // FormatException. In that case the unformatted pattern is returned instead.
        try
        {
            return string.Format(CultureInfo.InvariantCulture, pattern, args);
        }
        catch (FormatException)
        {
            return pattern;
        }
    }

    internal bool Is(string key, string text)
    {
        // Matches only the exact default strings, ordinal and case-sensitive, so "Stay" does not
        // match "stay". Text that CompanionLocalization would return in their place is not
        // checked.
        return text != null && index.TryGetValue(key, out int found)
            && (string.Equals(text, rows[found].Russian, StringComparison.Ordinal)
                || string.Equals(text, rows[found].English, StringComparison.Ordinal));
    }

    internal bool StartsWith(string key, string text)
    {
        // Prefix match against either default, so "follow me now" matches the row whose English
        // text is "follow me".
        return text != null && index.TryGetValue(key, out int found)
            && (text.StartsWith(rows[found].Russian, StringComparison.Ordinal)
                || text.StartsWith(rows[found].English, StringComparison.Ordinal));
    }
}

internal static class LiveTextTranslationDefaults
{
    internal static void Register()
    {
        UiLiveTranslationDefaults.Register();
        DialogueLiveTranslationDefaults.Register();
        ExplorationLiveTranslationDefaults.Register();
        BuildingLiveTranslationDefaults.Register();
        GatherLiveTranslationDefaults.Register();
        CampaignLiveTranslationDefaults.Register();
        EconomyLiveTranslationDefaults.Register();
    }
}
