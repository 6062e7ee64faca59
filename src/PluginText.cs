/*
 * Looks up Russian and English text by key in a table built on first use from
 * PluginTextTranslationDefaults.Tables, and passes each pair to CompanionLocalization. On a
 * duplicate key, a later fragment overwrites an earlier one. An unknown key is returned as it is,
 * unformatted.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Plugin text [1.6t54]: a projection of `PluginTextTranslationDefaults.Tables`
    /// built once. All reads go through `CompanionLocalization.Text/Format` by key,
    /// so the current language chooses the words shown.
    /// </summary>
    internal static class PluginText
    {
        /// <summary>
        /// Stays null until the first lookup. The table is filled in a local and published only
        /// once complete.
        /// </summary>
        private static Dictionary<string, (string Ru, string En)> rows;

        private static bool Find(string key, out string ru, out string en)
        {
            var table = rows;
            if (table == null)
            {
                table = new Dictionary<string, (string, string)>(
                    1024, System.StringComparer.Ordinal);
                foreach (var fragment in PluginTextTranslationDefaults.Tables)
                {
                    foreach (var pair in fragment)
                    {
                        // Assigning through the indexer lets duplicate keys replace each other
                        // instead of throwing.
                        table[pair.Key] = (pair.Ru, pair.En);
                    }
                }

                rows = table;
            }

            if (table.TryGetValue(key, out var row))
            {
                ru = row.Ru;
                en = row.En;
                return true;
            }

            // On a miss both outputs are the key itself.
            ru = en = key;
            return false;
        }

        /// <summary>
        /// True only when the current language is exactly "ru" under an ordinal comparison.
        /// </summary>
        internal static bool Russian
            => string.Equals(
                CompanionLocalization.CurrentLanguage,
                "ru",
                System.StringComparison.Ordinal);

        internal static string T(string key)
            => Find(key, out var ru, out var en)
                ? CompanionLocalization.Text(key, ru, en)
                : key;

        /// <summary>
        /// On a miss the key comes back without the arguments being applied.
        /// </summary>
        internal static string F(string key, params object[] args)
            => Find(key, out var ru, out var en)
                ? CompanionLocalization.Format(key, ru, en, args)
                : key;
    }
}
