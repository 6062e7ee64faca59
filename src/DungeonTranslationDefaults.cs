/*
 * Pushes default texts into CompanionLocalization from the dungeon, find-location and dungeon risk
 * safety tables, with one RegisterDefaults call per key.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using System.Collections.Generic;
    using Altarex.Valheim.LivingCompanion.Core;

    internal static class DungeonTranslationDefaults
    {
        internal static void Register()
        {
            foreach (DungeonTexts.Entry entry in DungeonTexts.All())
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
            foreach (FindLocationTexts.Entry entry in FindLocationTexts.All())
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
            // The risk table stores each pair as an array: element 0 goes in the ru slot and
            // element 1 in the en slot.
            foreach (KeyValuePair<string, string[]> entry in
                global::LivingCompanion.Core.DungeonRiskSafetyTexts.Defaults)
            {
                CompanionLocalization.RegisterDefaults(
                    entry.Key,
                    entry.Value[0],
                    entry.Value[1]);
            }
        }
    }
}
