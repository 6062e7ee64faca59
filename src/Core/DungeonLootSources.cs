using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where in a dungeon the wanted item may be found: named containers, pickables and creatures,
    /// or, when nothing is known, any container.
    /// </summary>
    public sealed class DungeonLootSources
    {
        public readonly List<string> Containers = new List<string>();
        public readonly List<string> Pickables = new List<string>();
        public readonly List<string> Creatures = new List<string>();
        /// <summary>Any container may hold the item (the blind search).</summary>
        public bool AnyContainer;

        /// <summary>
        /// True when a listed name matches the prefab as DungeonRules.NameMatches does, so "Chest"
        /// covers "Chest2". A null list has nothing.
        /// </summary>
        public static bool Has(IReadOnlyList<string> names, string prefab)
        {
            if (names == null || string.IsNullOrEmpty(prefab))
                return false;
            for (int i = 0; i < names.Count; i++)
                if (DungeonRules.NameMatches(names[i], prefab))
                    return true;
            return false;
        }
    }
}
