using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>Prefab lists for each <see cref="ChestGoodsGroup"/>, and the picker's view of them.</summary>
    public static class ChestRightGoods {
        public static readonly string[] Basic = { "Wood", "Stone", "Resin", "Flint", "CopperOre", "IronScrap" };
        public static readonly string[] Bars = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Gold" };
        /// <summary>
        /// FuelAndBars is Coal followed by the same eight entries as Bars, in the same order.
        /// Picker and Selected skip the repeats when lists are joined.
        /// </summary>
        public static readonly string[] FuelAndBars = { "Coal", "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Gold" };
        public static readonly string[] FarmGoods = { "Honey", "Sap", "Feathers", "ChickenEgg" };
        /// <summary>Animal feed: berries, vegetables, mushrooms, meat, raw fish, sausages, cereal and seeds.</summary>
        public static readonly string[] AnimalFeed = {
            "Raspberry", "Blueberries", "Cloudberry", "Vineberry", "Lingonberry",
            "Carrot", "Turnip", "Onion", "Mushroom", "MushroomSmokePuff", "Fiddleheadfern", "Dandelion",
            "NeckTail", "RawMeat", "LoxMeat", "DeerMeat", "ChickenMeat", "FishRaw", "Sausages",
            "Barley", "Flax", "BeechSeeds", "BirchSeeds", "CarrotSeeds", "OnionSeeds", "TurnipSeeds"
        };

        /// <summary>The prefabs one group stocks - empty for any other group.</summary>
        public static IReadOnlyList<string> Of(ChestGoodsGroup group) {
            // Any group without a case here yields an empty list, so it adds nothing to the
            // picker.
            switch (group) {
                case ChestGoodsGroup.Basic: return Basic;
                case ChestGoodsGroup.FuelAndBars: return FuelAndBars;
                case ChestGoodsGroup.FarmGoods: return FarmGoods;
                case ChestGoodsGroup.AnimalFeed: return AnimalFeed;
                default: return Array.Empty<string>();
            }
        }

        /// <summary>The names the chest picker offers: Basic, plus Fuel and Bars, plus farm goods and feed,
        /// in that order, each name once.</summary>
        public static IReadOnlyList<string> Picker() {
            List<string> names = new List<string>();
            // This array fixes the picker order. A prefab listed in two groups keeps the position
            // of its first group.
            foreach (ChestGoodsGroup group in new[] { ChestGoodsGroup.Basic, ChestGoodsGroup.FuelAndBars,
                                                      ChestGoodsGroup.FarmGoods, ChestGoodsGroup.AnimalFeed }) {
                foreach (string prefab in Of(group))
                    if (!names.Contains(prefab)) names.Add(prefab);
            }
            return names;
        }

        /// <summary>The stored list a set of toggles means: Basic always, then each checked group.</summary>
        public static List<string> Selected(bool fuelAndBars, bool farmGoods, bool animalFeed) {
            // Copying Basic into a new list leaves the shared static array unchanged when groups
            // are appended.
            List<string> selected = new List<string>(Basic);
            if (fuelAndBars) AddAll(selected, FuelAndBars);
            if (farmGoods) AddAll(selected, FarmGoods);
            if (animalFeed) AddAll(selected, AnimalFeed);
            return selected;
        }

        private static void AddAll(List<string> list, IEnumerable<string> prefabs) {
            foreach (string prefab in prefabs) if (!list.Contains(prefab)) list.Add(prefab);
        }

        /// <summary>The prefabs each resource stands for: Any is Basic, Everything none of them, Bars the
        /// bars; the rest are looked up by the resource's name.</summary>
        public static IReadOnlyList<string> ForResource(ChestRightResource resource) {
            switch (resource) {
                case ChestRightResource.Any: return Basic;
                case ChestRightResource.Everything: return Array.Empty<string>();
                case ChestRightResource.Bars: return Bars;
                case ChestRightResource.AnimalFeed: return AnimalFeed;
                // The lookup key is the enum member's name from ToString, so renaming a member
                // changes which prefabs it maps to.
                default: return GatherLimitItems.PrefabsOf(resource.ToString());
            }
        }
    }
}
