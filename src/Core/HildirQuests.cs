using System;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Hildir's three side quests. Each one ends with a chest in one of the game's dungeons;
    // the companion fetches it and carries it back to Hildir.
    public static class HildirQuests
    {
        // weight of one chest, in kg
        public const float ChestWeight = 200f;

        /// <summary>
        /// Quests are numbered 1 to 3 in array order. OfChest and OfKey scan it front to back, so
        /// the first match wins.
        /// </summary>
        public static readonly HildirQuest[] All = new[]
        {
            new HildirQuest(1, "chest_hildir1", "Hildir1", "Hildir_crypt", "Skeleton_Hildir", KbBiome.BlackForest, "Тлеющие гробницы", "the Smouldering Tombs"),
            new HildirQuest(2, "chest_hildir2", "Hildir2", "Hildir_cave", "Fenring_Cultist_Hildir", KbBiome.Mountain, "Воющая пещера", "the Howling Cavern"),
            new HildirQuest(3, "chest_hildir3", "Hildir3", "Hildir_plainsfortress", "GoblinBrute_Hildir", KbBiome.Plains, "Запечатанная башня", "the Sealed Tower"),
        };

        public static HildirQuest OfChest(string item)
        {
            // Exact, case-sensitive comparison. An unknown or null item gives null.
            foreach (HildirQuest q in All) if (q.Chest == item) return q;
            return null;
        }

        public static HildirQuest OfKey(string key)
        {
            // Keys match regardless of case. Null comes back when no quest has the key.
            foreach (HildirQuest q in All) if (string.Equals(q.Key, key, StringComparison.OrdinalIgnoreCase)) return q;
            return null;
        }
    }
}
