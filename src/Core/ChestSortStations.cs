using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The near-station preference of the chest sort: which stations an item's category is used at,
    /// which station a prefab is, and how strongly a chest is pulled toward the wanted stations.
    /// It only breaks ties between otherwise equal destinations.
    /// </summary>
    public static class ChestSortStations
    {
        /// <summary>A station counts as near a chest within this many metres.</summary>
        public const float NearMetres = 16f;

        private static readonly Dictionary<string, ChestSortStationKind> Prefabs =
            new Dictionary<string, ChestSortStationKind>(StringComparer.OrdinalIgnoreCase)
            {
                { "piece_workbench", ChestSortStationKind.Workbench },
                { "forge", ChestSortStationKind.Forge },
                { "blackforge", ChestSortStationKind.Forge },
                { "piece_cauldron", ChestSortStationKind.Cauldron },
                { "piece_cookingstation", ChestSortStationKind.Cauldron },
                { "piece_cookingstation_iron", ChestSortStationKind.Cauldron },
                { "piece_oven", ChestSortStationKind.Cauldron },
                { "fermenter", ChestSortStationKind.Fermenter },
                { "smelter", ChestSortStationKind.Smelter },
                { "blastfurnace", ChestSortStationKind.Smelter },
                { "charcoal_kiln", ChestSortStationKind.Smelter },
                { "eitrrefinery", ChestSortStationKind.Smelter },
                { "piece_stonecutter", ChestSortStationKind.Stonecutter },
                { "piece_artisanstation", ChestSortStationKind.Artisan },
            };

        /// <summary>The station a placed prefab is; None for anything else.</summary>
        public static ChestSortStationKind KindOfPrefab(string prefab)
            => prefab != null && Prefabs.TryGetValue(prefab, out var kind) ? kind : ChestSortStationKind.None;

        /// <summary>The stations a category's items are used at.</summary>
        public static ChestSortStationKind KindsOfCategory(ChestSortCategory category)
        {
            switch (category)
            {
                case ChestSortCategory.Weapon:
                case ChestSortCategory.Armor:
                case ChestSortCategory.Tool: return ChestSortStationKind.Workbench | ChestSortStationKind.Forge;
                case ChestSortCategory.Food: return ChestSortStationKind.Cauldron;
                case ChestSortCategory.Cooking: return ChestSortStationKind.Cauldron | ChestSortStationKind.Fermenter;
                case ChestSortCategory.OreMetal: return ChestSortStationKind.Smelter | ChestSortStationKind.Forge;
                case ChestSortCategory.WoodStone: return ChestSortStationKind.Workbench | ChestSortStationKind.Stonecutter;
                case ChestSortCategory.Hide: return ChestSortStationKind.Workbench;
                case ChestSortCategory.Seed: return ChestSortStationKind.Garden;
                case ChestSortCategory.Potion: return ChestSortStationKind.Fermenter | ChestSortStationKind.Cauldron;
                default: return ChestSortStationKind.None;
            }
        }

        /// <summary>The stations one item is used at: its category's, and the garden for anything sown.</summary>
        public static ChestSortStationKind KindsFor(ChestSortCategory category, string prefab)
        {
            var kinds = KindsOfCategory(category);
            if (prefab != null && prefab.EndsWith("Seeds", StringComparison.OrdinalIgnoreCase)) kinds |= ChestSortStationKind.Garden;
            return kinds;
        }

        /// <summary>How many of the wanted kinds stand near the chest.</summary>
        public static int Pull(ChestSortChest chest, ChestSortStationKind kinds)
        {
            if (chest == null || kinds == ChestSortStationKind.None) return 0;
            int pull = 0;
            foreach (var near in chest.NearStations)
                if ((near & kinds) != 0) pull++;
            return pull;
        }

        /// <summary>Gives each positioned chest the kinds of the stations within 16 m of it, each kind once.</summary>
        public static void Attach(IEnumerable<ChestSortChest> chests, IReadOnlyList<ChestSortStation> stations)
        {
            if (chests == null || stations == null) return;
            foreach (var chest in chests)
            {
                if (chest == null) continue;
                chest.NearStations.Clear();
                if (!chest.HasPosition) continue;
                foreach (var station in stations)
                {
                    if (station == null || station.Kind == ChestSortStationKind.None) continue;
                    float dx = station.X - chest.X, dy = station.Y - chest.Y, dz = station.Z - chest.Z;
                    if (dx * dx + dy * dy + dz * dz > NearMetres * NearMetres) continue;
                    if (!chest.NearStations.Contains(station.Kind)) chest.NearStations.Add(station.Kind);
                }
            }
        }
    }
}
