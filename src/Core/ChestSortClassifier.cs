/*
 * Maps an item to one built-in chest category in two passes. An exact match on the item type
 * string decides first, and only unmatched types fall through to substring tests on the lowercased
 * prefab name. The word lists are shared read-only state, and the order in which they are tested
 * decides names that match more than one list.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The built-in chest category of an item, used when the category file has no entry: from the
    /// game's item type and skill names, whether it feeds, and its prefab name.
    /// </summary>
    public static class ChestSortClassifier
    {
        /// <summary>
        /// Matched only as suffixes, so a name must end with one of these words.
        /// </summary>
        private static readonly string[] Seeds = { "seeds", "seed", "pinecone", "fircone", "acorn", "sapling" };
        /// <summary>
        /// Includes coal, so coal sorts with ore and metal rather than with wood and stone.
        /// </summary>
        private static readonly string[] Metals = { "ore", "scrap", "metal", "copper", "tin", "bronze", "iron", "silver", "flametal", "obsidian", "coal" };
        private static readonly string[] WoodStone = { "wood", "log", "stone", "flint", "marble", "grausten", "bark" };
        private static readonly string[] Hides = { "hide", "leather", "pelt", "fur", "scale", "feather", "chitin" };
        private static readonly string[] Cooking = { "meat", "entrails", "barley", "flour", "egg", "fish", "bloodbag", "mushroom", "turnip", "onion", "carrot" };

        /// <summary>
        /// itemType and skillType are matched case-sensitively, while prefab is lowercased first; a
        /// null prefab or itemType acts as an empty string, and an empty itemType matches no case,
        /// so it goes straight to the name rules.
        /// </summary>
        public static ChestSortCategory Classify(string prefab, string itemType, string skillType, bool consumable)
        {
            string name = (prefab ?? "").ToLowerInvariant();
            switch (itemType ?? "")
            {
                case "Tool":
                case "Torch":
                    return ChestSortCategory.Tool;
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Attach_Atgeir":
                case "Ammo":
                case "AmmoNonEquipable":
                    // Pickaxes and fishing rods are tools that happen to be wielded.
                    return skillType == "Pickaxes" || skillType == "Fishing" ? ChestSortCategory.Tool : ChestSortCategory.Weapon;
                case "Shield":
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Hands":
                case "Shoulder":
                case "Utility":
                case "Trinket":
                    return ChestSortCategory.Armor;
                // For the Consumable type, mead or potion in the name wins over the consumable
                // flag; otherwise the flag picks Food or Other.
                case "Consumable":
                    if (name.Contains("mead") || name.Contains("potion")) return ChestSortCategory.Potion;
                    return consumable ? ChestSortCategory.Food : ChestSortCategory.Other;
                case "Fish":
                    return ChestSortCategory.Cooking;
                case "Trophy":
                    return ChestSortCategory.Other;
            }
            // Unmatched types that feed become Food before any name test, so the word lists apply
            // only to non-consumables.
            if (consumable) return ChestSortCategory.Food;
            // Seeds first: "BirchSeeds" is not wood, "IronScrap" is metal before stone.
            if (EndsWithAny(name, Seeds)) return ChestSortCategory.Seed;
            if (ContainsAny(name, Metals)) return ChestSortCategory.OreMetal;
            // Hides are tested before wood and stone, so a name with words from both lists sorts
            // as Hide.
            if (ContainsAny(name, Hides)) return ChestSortCategory.Hide;
            if (ContainsAny(name, WoodStone)) return ChestSortCategory.WoodStone;
            // Cooking is tested last before Other, so names matching an earlier list never reach
            // it: carrotseeds returns Seed even though it contains carrot.
            if (ContainsAny(name, Cooking)) return ChestSortCategory.Cooking;
            return ChestSortCategory.Other;
        }

        /// <summary>
        /// string.Contains is ordinal and name is already lowercase, so list words must be
        /// lowercase to match.
        /// </summary>
        private static bool ContainsAny(string name, string[] words)
        {
            foreach (string word in words)
                if (name.Contains(word)) return true;
            return false;
        }

        /// <summary>
        /// Both seed and seeds are listed because a name ending in seeds does not end with seed.
        /// </summary>
        private static bool EndsWithAny(string name, string[] words)
        {
            foreach (string word in words)
                if (name.EndsWith(word, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
