/*
 * Gives each biome, gear tier, crafting station level, raw material and prepared item a gate: the
 * boss-chain order after which it becomes available, with Unreachable meaning never. Biome gates
 * come from BossChainData.Steps and tier gates from the boss that BossChainGear.GateOf names.
 * Station and material gates are built from those two. Materials is filled once at type
 * initialization, while PrepGates is a fixed table for dishes and meads. Derive recursively walks
 * recipes and conversions from ICampaignKnowledge, treating table materials as leaves and keeping
 * the cheapest route to each crafted item.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Порядок открытия по цепочке боссов: ворота биомов, уровней, станций, материалов и блюд.
    /// Значение ворот — порядковый номер босса, после которого предмет становится доступен.
    /// </summary>
    public static class BossChainProgression
    {
        /// <summary>Недостижимо.</summary>
        public const int Unreachable = int.MaxValue;

        /// <summary>
        /// Ворота входа в биом: на единицу меньше порядка босса этого биома.
        /// <c>Unreachable</c> — биома в цепочке нет.
        /// </summary>
        public static int BiomeGate(string biome)
        {
            // Linear scan with case-insensitive biome match, so if a biome appears twice the
            // earlier step wins. The gate is Order - 1, which lets the biome open as soon as the
            // previous boss falls; a boss of order 3 gives a biome gate of 2.
            foreach (var b in BossChainData.Steps)
            {
                if (string.Equals(b.Biome, biome, StringComparison.OrdinalIgnoreCase))
                    return b.Order - 1;
            }
            // A biome with no step in the chain can never be entered.
            return Unreachable;
        }

        /// <summary>Ворота уровня снаряжения: порядок босса, открывающего этот уровень.</summary>
        public static int TierGate(int tier)
        {
            // Maps the tier to a boss id and looks that boss up; when Find yields no step, the
            // tier is Unreachable.
            var boss = BossChainData.Find(BossChainGear.GateOf(tier));
            return boss != null ? boss.Order : Unreachable;
        }

        /// <summary>Ворота станции заданного уровня.</summary>
        public static int StationGate(string station, int level)
        {
            var s = station ?? "";
            // A null or empty station id is treated as needing no station, so it is open from the
            // start.
            if (s.Length == 0) return 0;
            // Every station id with this prefix gets the tier 1 gate, whatever level is asked for.
            if (s.StartsWith("sapling_", StringComparison.Ordinal)) return TierGate(1);
            switch (s)
            {
                case "fire_pit":
                case "piece_cookingstation":
                case "piece_beehive": return 0;
                case "piece_workbench":
                    // Workbench levels up to 2 are open from the start, level 3 needs tier 1, and
                    // any higher level is Unreachable.
                    return level <= 2 ? 0 : level == 3 ? TierGate(1) : Unreachable;
                case "forge":
                    // Forge levels 1 to 3 open with tier 1 and levels 4 to 5 with tier 2; anything
                    // above 5 is Unreachable.
                    if (level <= 3) return TierGate(1);
                    if (level <= 5) return TierGate(2);
                    return Unreachable;
                case "charcoal_kiln":
                case "smelter":
                case "fermenter":
                // Only the base level of these stations is known; every upgrade level is
                // Unreachable.
                case "piece_MeadCauldron": return level <= 1 ? TierGate(1) : Unreachable;
                case "piece_cookingstation_iron": return TierGate(2);
                case "piece_cauldron":
                    // Cauldron levels mix both gate kinds: levels 2, 5 and 6 open on entering a
                    // biome, the others on a tier boss.
                    switch (level)
                    {
                        case 1: return TierGate(1);
                        case 2: return BiomeGate("Swamp");
                        case 3: return TierGate(3);
                        case 4: return TierGate(4);
                        case 5: return BiomeGate("Mistlands");
                        case 6: return BiomeGate("AshLands");
                        default: return Unreachable;
                    }
                case "windmill":
                case "piece_artisanstation":
                case "piece_oven":
                    // These stations ignore level and open at the order of the step with id
                    // "moder", or are Unreachable if that step is missing.
                    return BossChainData.Find("moder")?.Order ?? Unreachable;
                case "blackforge": return level <= 1 ? BiomeGate("Mistlands") : Unreachable;
                // Unknown station ids are Unreachable, so Derive never counts a recipe made at an
                // unlisted station as a route.
                default: return Unreachable;
            }
        }

        /// <summary>
        /// Static initializers run in declaration order, so this table is built before PrepGates
        /// exists; BuildMaterials only reads chain data, so it does not need PrepGates.
        /// </summary>
        private static readonly Dictionary<string, int> Materials = BuildMaterials();

        private static Dictionary<string, int> BuildMaterials()
        {
            // Each biome gate is computed once here. A biome absent from the chain makes its
            // materials int.MaxValue rather than -1, so they still count as table entries.
            int Meadows = BiomeGate("Meadows"), Forest = BiomeGate("BlackForest"), Swamp = BiomeGate("Swamp"),
                Mountain = BiomeGate("Mountain"), Plains = BiomeGate("Plains"), Mist = BiomeGate("Mistlands"),
                Ash = BiomeGate("AshLands");
            // Ordinal keys make material lookups case-sensitive, unlike BiomeGate's
            // case-insensitive match.
            var t = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var x in new[] { "Wood", "RoundLog", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "RawMeat", "DeerMeat", "NeckTail",
                "Raspberry", "Mushroom", "Dandelion" }) t[x] = Meadows;
            t["Honey"] = Meadows;
            foreach (var x in new[] { "Blueberries", "Thistle", "GreydwarfEye", "CarrotSeeds", "MushroomYellow" }) t[x] = Forest;
            // Math.Max requires both the biome and tier 1. If the forest gate were 1 and tier 1
            // opened at 2, Carrot would get 2.
            t["Carrot"] = Math.Max(Forest, TierGate(1));
            t["SurtlingCore"] = Forest;
            t["FineWood"] = Math.Max(Meadows, TierGate(1));
            foreach (var x in new[] { "Bloodbag", "Entrails", "TurnipSeeds" }) t[x] = Swamp;
            t["Turnip"] = Math.Max(Swamp, TierGate(1));
            foreach (var x in new[] { "WolfMeat", "FreezeGland", "OnionSeeds" }) t[x] = Mountain;
            t["Onion"] = Math.Max(Mountain, TierGate(1));
            foreach (var x in new[] { "Cloudberry", "Barley" }) t[x] = Plains;
            foreach (var x in new[] { "BugMeat", "MushroomMagecap", "MushroomJotunPuffs", "RoyalJelly", "GiantBloodSack", "Sap" }) t[x] = Mist;
            foreach (var x in new[] { "AsksvinMeat", "MushroomSmokePuff", "Fiddleheadfern", "Vineberry" }) t[x] = Ash;
            t["TrophyDeer"] = Meadows;
            t["AncientSeed"] = Forest;
            t["WitheredBone"] = Swamp;
            t["DragonEgg"] = Mountain;
            t["GoblinTotem"] = Plains;
            t["TrophySeekerBrute"] = Mist;
            t["BellFragment"] = Ash;
            t["Feathers"] = Meadows;
            t["Obsidian"] = Math.Max(Mountain, TierGate(2));
            foreach (var x in new[] { "Ooze", "Guck" }) t[x] = Swamp;
            t["ElderBark"] = Math.Max(Swamp, TierGate(1));
            t["Needle"] = Plains;
            // Metals depend only on the tier boss, with no biome term.
            foreach (var x in new[] { "Copper", "Tin", "Bronze" }) t[x] = TierGate(1);
            t["Iron"] = TierGate(2);
            t["Silver"] = TierGate(3);
            t["BlackMetal"] = TierGate(4);
            return t;
        }

        /// <summary>Ворота сырья: -1 — предмета нет в таблице.</summary>
        public static int MaterialGate(string item)
        {
            int g;
            // -1 separates items outside the table from stored gates, which can include
            // Unreachable. Derive relies on any value >= 0 to stop at a leaf.
            return item != null && Materials.TryGetValue(item, out g) ? g : -1;
        }

        /// <summary>Таблица ворот блюд и медовух.</summary>
        public static IEnumerable<KeyValuePair<string, int>> PrepTable => PrepGates;

        /// <summary>Ворота блюда или медовухи; <c>Unreachable</c> — нет в таблице.</summary>
        public static int Gate(string item)
        {
            int g;
            // Unlike MaterialGate, a missing or null item gives Unreachable, so Plannable is false
            // for it.
            return item != null && PrepGates.TryGetValue(item, out g) ? g : Unreachable;
        }

        /// <summary>Можно ли готовить предмет до этого босса.</summary>
        public static bool Plannable(string item, BossChainStep boss)
        {
            // Strict comparison: an item gated at 2 is plannable before a boss of order 3 but not
            // before one of order 2. A null boss is never plannable.
            return boss != null && Gate(item) < boss.Order;
        }

        /// <summary>
        /// Filters with Plannable, keeping input order and duplicates; a null boss yields an empty
        /// list.
        /// </summary>
        public static IReadOnlyList<string> PlannableOf(IReadOnlyList<string> items, BossChainStep boss)
        {
            var result = new List<string>();
            foreach (var item in items)
            {
                if (Plannable(item, boss))
                    result.Add(item);
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Ворота предмета, выведенные из рецептов и переработок: сырьё — по таблице, иначе
        /// лучший путь по станции и входам.
        /// </summary>
        public static int Derive(ICampaignKnowledge kb, string item)
        {
            if (kb == null || string.IsNullOrEmpty(item)) return Unreachable;
            // Each top-level call gets its own cycle set and memo, so cached results never carry
            // over between calls or knowledge sources.
            return Derive(kb, item, new HashSet<string>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal));
        }

        private static int Derive(ICampaignKnowledge kb, string item, HashSet<string> path, Dictionary<string, int> memo)
        {
            // Materials are settled before the memo or cycle check, so a table material is never
            // expanded through its own recipes.
            int material = MaterialGate(item);
            if (material >= 0) return material;
            int known;
            if (memo.TryGetValue(item, out known)) return known;
            // path holds the items on the current recursion chain. Meeting one again means a
            // cycle, and that branch counts as Unreachable.
            if (!path.Add(item)) return Unreachable;

            int best = Unreachable;
            foreach (var recipe in kb.Recipes(item))
            {
                // Upgrades and recipes whose output differs from the item (ignoring case) are not
                // routes to it.
                if (recipe.IsUpgrade || !string.Equals(recipe.Output, item, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A recipe's gate is the max of its station gate and every input's gate; station 1
                // with inputs at 0 and 2 gives 2.
                int g = StationGate(recipe.Station, recipe.StationLevel);
                foreach (var input in recipe.Inputs)
                {
                    // Once the route is Unreachable, the remaining inputs are not derived.
                    if (g == Unreachable) break;
                    g = Math.Max(g, Derive(kb, input.Item, path, memo));
                }
                // Among routes the lowest gate wins, so one open recipe is enough.
                best = Math.Min(best, g);
            }
            foreach (var conversion in kb.Conversions(item))
            {
                // Conversions always check the device at level 1.
                int g = StationGate(conversion.Device, 1);
                // An empty or "-" input adds no input gate.
                if (g != Unreachable && conversion.Input.Length > 0 && conversion.Input != "-")
                    g = Math.Max(g, Derive(kb, conversion.Input, path, memo));
                var device = kb.Device(conversion.Device);
                // Devices that burn fuel also need the fuel item, which can raise the route's
                // gate.
                if (g != Unreachable && device != null && device.UsesFuel)
                    g = Math.Max(g, Derive(kb, device.FuelItem, path, memo));
                best = Math.Min(best, g);
            }
            // The item leaves path before it is cached, so sibling branches can reach it again
            // through the memo instead of seeing a false cycle.
            path.Remove(item);
            memo[item] = best;
            return best;
        }

        /// <summary>
        /// Fixed gates for dishes and meads. The entries set to Unreachable give the same result
        /// from Gate as an item missing from the table.
        /// </summary>
        private static readonly Dictionary<string, int> PrepGates = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["CookedMeat"] = 0, ["CookedDeerMeat"] = 0, ["NeckTailGrilled"] = 0,
            ["DeerStew"] = 1, ["BoarJerky"] = 1, ["CarrotSoup"] = 1,
            ["MinceMeatSauce"] = 1, ["QueensJam"] = 1,
            ["Sausages"] = 2, ["BlackSoup"] = 2, ["TurnipStew"] = 2,
            ["WolfJerky"] = 3, ["WolfMeatSkewer"] = 3, ["OnionSoup"] = 3,
            ["BloodPudding"] = 4,
            ["SeekerAspic"] = 5, ["Salad"] = 5,
            ["FierySvinstew"] = 6, ["ScorchingMedley"] = 6, ["SpicyMarmalade"] = 6,
            ["MooseKebab"] = Unreachable, ["SmokedMooseMeat"] = Unreachable,
            ["MeadHealthMinor"] = 1, ["MeadStaminaMinor"] = 1, ["MeadPoisonResist"] = 1,
            ["MeadHealthMedium"] = 2, ["MeadFrostResist"] = 2, ["MeadStaminaMedium"] = 4,
            ["MeadHealthMajor"] = 5, ["MeadStaminaLingering"] = 5,
            ["BarleyWine"] = 4,
        };
    }
}
