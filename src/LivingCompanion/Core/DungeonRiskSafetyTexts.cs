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
        public static readonly IReadOnlyDictionary<string, string[]> Defaults =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                { "dungeon_safety_container", new[] { "Сундуки не открываю: нет права на контейнеры", "I leave the chests closed: no right to containers" } },
                { "dungeon_safety_escort", new[] { "Держусь рядом с тобой в подземелье", "Keeping close to you in the dungeon" } },
                { "dungeon_safety_wait_exit", new[] { "Добыча собрана, жду тебя у выхода", "The loot is gathered; waiting for you by the exit" } },
                { "dungeon_safety_corridor", new[] { "Нет безопасного замаха в узком проходе", "No clear attack arc in this corridor" } },
                { "dungeon_safety_template", new[] { "Нет проверенных данных этого подземелья", "Verified dungeon data unavailable" } },
            };
    }
}
