/*
 * Turns a dungeon entry report into one checklist line for the player. Entry maps each gap code
 * through Keys to a template key, asks the caller's text function for the localized template,
 * fills in any detail after the colon, and drops repeated lines. Entry never reads Defaults
 * itself; it relies on text to resolve the keys that Keys maps to.
 */
using System;
using System.Collections.Generic;

namespace LivingCompanion.Core
{
    /// <summary>
    /// Default texts of the dungeon safety lines, by status key: index 0 Russian, index 1 English.
    /// A known key here replaces the ordinary trip narrative while safety holds the companion.
    /// </summary>
    public static class DungeonRiskSafetyTexts
    {
        /// <summary>
        /// Templates holding {0} are the ones Entry fills with a gap's detail; keys compare
        /// ordinally, so case matters.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> Defaults =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                { "dungeon_safety_container", new[] { "Сундуки не открываю: нет права на контейнеры", "I leave the chests closed: no right to containers" } },
                { "dungeon_safety_escort", new[] { "Держусь рядом с тобой в подземелье", "Keeping close to you in the dungeon" } },
                { "dungeon_safety_wait_exit", new[] { "Добыча собрана, жду тебя у выхода", "The loot is gathered; waiting for you by the exit" } },
                { "dungeon_safety_corridor", new[] { "Нет безопасного замаха в узком проходе", "No clear attack arc in this corridor" } },
                { "dungeon_safety_template", new[] { "Нет проверенных данных этого подземелья", "Verified dungeon data unavailable" } },
                { "dungeon_safety_ready", new[] { "К подземелью готов", "Ready for the dungeon" } },
                { "dungeon_safety_not_ready", new[] { "Я ещё не готов", "I am not ready yet" } },
                { "dungeon_safety_permission", new[] { "Нет права на подземелья", "No right to enter dungeons" } },
                { "dungeon_safety_commander", new[] { "Зайди первым: пойду за тобой внутрь", "Go in first: I follow you inside" } },
                { "dungeon_safety_weapon", new[] { "Нет годного оружия", "No usable weapon" } },
                { "dungeon_safety_food", new[] { "Я не поел", "I have not eaten" } },
                { "dungeon_safety_light", new[] { "Нет света", "No light" } },
                { "dungeon_safety_exit", new[] { "Нет пути обратно", "No way back out" } },
                { "dungeon_safety_key", new[] { "Нет ключа: {0}", "Missing key: {0}" } },
                { "dungeon_safety_protection", new[] { "Нет защиты: {0}", "No protection from {0}" } },
            };

        /// <summary>
        /// The checklist line for an entry report: "ready" when allowed, else one line per gap in
        /// the report's order, the same line once, joined by "; ". text gives the current
        /// language's template of a key of Defaults; gaps it has no key for are left out.
        /// </summary>
        public static string Entry(DungeonRiskEntryReport report, Func<string, string> text)
        {
            // Both arguments are required; a null one throws before Allowed is looked at.
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (text == null) throw new ArgumentNullException(nameof(text));
            // An allowed report returns the ready line even if Missing still lists gaps.
            if (report.Allowed) return text("dungeon_safety_ready");
            var lines = new List<string>();
            foreach (string gap in report.Missing)
            {
                // A gap is a bare code or code:detail, split at the first colon, so "Key:A:B"
                // gives code Key and detail A:B.
                int colon = gap.IndexOf(':');
                string code = colon < 0 ? gap : gap.Substring(0, colon);
                string key;
                if (!Keys.TryGetValue(code, out key)) continue;
                // Example: "Protection:Frost" maps to dungeon_safety_protection and, with the
                // English template, yields "No protection from Frost".
                string line = colon < 0 ? text(key) : string.Format(text(key), gap.Substring(colon + 1));
                // Three fact codes share dungeon_safety_template, so a report missing all three
                // still gets one line; the comparison is on the final text.
                if (!lines.Contains(line)) lines.Add(line);
            }
            // No mapped gaps, including an empty Missing list, gives an empty string rather than
            // the ready line.
            return string.Join("; ", lines);
        }

        /// <summary>
        /// Maps report gap codes to Defaults keys; a code must match exactly, with case-sensitive
        /// ordinal comparison.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Keys =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "ExecutorNotReady", "dungeon_safety_not_ready" },
                { "DungeonPermission", "dungeon_safety_permission" },
                { "TemplateNotVerified", "dungeon_safety_template" },
                { "DungeonFactsUnavailable", "dungeon_safety_template" },
                { "CreatureFactsUnavailable", "dungeon_safety_template" },
                { "CommanderAtEntrance", "dungeon_safety_commander" },
                { "Weapon", "dungeon_safety_weapon" },
                { "Food", "dungeon_safety_food" },
                { "Light", "dungeon_safety_light" },
                { "ExitPlan", "dungeon_safety_exit" },
                { "Key", "dungeon_safety_key" },
                { "Protection", "dungeon_safety_protection" },
            };
    }
}
