// Writes src/Knowledge/Example.lckb, the knowledge base of the example host's world (example/Program.cs):
// its items, recipes, stations and pieces, pickables, trees and rocks, creatures and their spawns, the boss
// altar and Haldor's trades, under the example's prefab names. Run from the repository's root:
//   dotnet run --project tools/KnowledgeGen
using System;
using System.IO;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// Fills one KnowledgeDraft table by table, validates it with KnowledgeBase.TryCreate and writes
/// the encoded bytes. The only input it takes is an optional output path.
/// </summary>
static class KnowledgeGen
{
    /// <summary>
    /// Shorthand for an (item, amount) pair, used alike for recipe ingredients, station costs and
    /// piece resources.
    /// </summary>
    static KbIngredient I(string item, int amount) => new KbIngredient(item, amount);

    static void Main(string[] args)
    {
        // Rows refer to one another only by id strings, such as item ids in recipes and drops,
        // station ids, build table names and boss keys. A misspelt id is therefore caught only
        // when TryCreate runs, or is counted as an unresolved reference.
        var d = new KnowledgeDraft();
        // The game version the stand-in reports and no module identity, so the fingerprint reads WeakMatch.
        d.Header = new KbHeader(gameVersion: "1.0.20", gameVersionString: "1.0.20", dumpLanguage: "English", source: "example world");

        // Each tuple holds prefab id, localization token, English name, item type, maximum stack
        // and weight. Only maxStack and weight are passed by name, and every other KbItem field
        // keeps its default.
        foreach (var (id, token, english, type, stack, weight) in new[] {
            ("Wood", "$item_wood", "Wood", "Material", 50, 2f), ("Stone", "$item_stone", "Stone", "Material", 50, 2f),
            ("Resin", "$item_resin", "Resin", "Material", 50, 0.3f), ("CopperOre", "$item_copperore", "Copper ore", "Material", 30, 10f),
            ("Copper", "$item_copper", "Copper", "Material", 30, 10f), ("Coal", "$item_coal", "Coal", "Material", 50, 2f),
            ("RawMeat", "$item_boar_meat", "Boar meat", "Material", 20, 1f), ("CarrotSeeds", "$item_carrotseeds", "Carrot seeds", "Material", 100, 0.1f),
            ("Coins", "$item_coins", "Coins", "Material", 999, 0.01f), ("Feathers", "$item_feathers", "Feathers", "Material", 50, 0.1f),
            ("ChickenEgg", "$item_chicken_egg", "Egg", "Material", 20, 1f), ("LeatherScraps", "$item_leatherscraps", "Leather scraps", "Material", 50, 0.5f),
            ("DeerHide", "$item_deerhide", "Deer hide", "Material", 50, 1f), ("TrophyDeer", "$item_trophy_deer", "Deer trophy", "Trophy", 20, 2f),
            ("MeadBaseHealthMinor", "$item_meadbasehealthminor", "Mead base: Minor healing", "Material", 1, 1f),
            ("FishingBait", "$item_fishingbait", "Fishing bait", "AmmoNonEquipable", 100, 0.1f),
            ("Raspberry", "$item_raspberries", "Raspberries", "Consumable", 20, 0.3f), ("Carrot", "$item_carrot", "Carrot", "Consumable", 20, 0.3f),
            ("CookedMeat", "$item_boar_meat_cooked", "Cooked boar meat", "Consumable", 20, 0.3f),
            ("MeadHealthMinor", "$item_mead_hp_minor", "Minor healing mead", "Consumable", 10, 0.3f), ("Fish1", "$animal_fish1", "Perch", "Fish", 1, 0.3f),
            ("ArrowWood", "$item_arrow_wood", "Wood arrow", "Ammo", 100, 0.1f) })
            d.Items.Add(new KbItem(id, token, english, type, maxStack: stack, weight: weight));
        // Tools and weapons add skill, tier, chop and pickaxe values and a build table name. The
        // antler pickaxe's tier 2 equals the 2 given to rock4_copper, and the stone axe's 0 equals
        // the beech's. The Hammer, Hoe and Cultivator names (for example "Hammer_pieces") must
        // match the table each piece below lists as its last argument.
        foreach (var (id, token, english, type, skill, weight, tier, chop, pickaxe, table) in new[] {
            ("AxeStone", "$item_axe_stone", "Stone axe", "OneHandedWeapon", "Axes", 2f, 0, 15f, 0f, ""),
            ("PickaxeAntler", "$item_pickaxe_antler", "Antler pickaxe", "TwoHandedWeapon", "Pickaxes", 2f, 2, 0f, 18f, ""),
            ("Club", "$item_club", "Club", "OneHandedWeapon", "Clubs", 2f, 0, 0f, 0f, ""),
            ("KnifeButcher", "$item_knife_butcher", "Butcher knife", "OneHandedWeapon", "Knives", 0.3f, 0, 0f, 0f, ""),
            ("SwordBronze", "$item_sword_bronze", "Bronze sword", "OneHandedWeapon", "Swords", 0.8f, 0, 0f, 0f, ""),
            ("Torch", "$item_torch", "Torch", "Torch", "Clubs", 1f, 0, 0f, 0f, ""),
            ("Hammer", "$item_hammer", "Hammer", "Tool", "", 2f, 0, 0f, 0f, "Hammer_pieces"),
            ("Hoe", "$item_hoe", "Hoe", "Tool", "", 2f, 0, 0f, 0f, "Hoe_pieces"),
            ("Cultivator", "$item_cultivator", "Cultivator", "Tool", "Farming", 2f, 0, 0f, 0f, "Cultivator_pieces"),
            ("Bow", "$item_bow", "Crude bow", "Bow", "Bows", 1f, 0, 0f, 0f, ""),
            ("FishingRod", "$item_fishingrod", "Fishing rod", "OneHandedWeapon", "Fishing", 1f, 0, 0f, 0f, "") })
            d.Items.Add(new KbItem(id, token, english, type, skill, tier, chop, pickaxe, weight: weight, buildPieces: table));

        // The workbench's recipes (a station level of 0 reads as 1); the hammer needs no station, as in the game.
        foreach (var (output, amount, station, ingredients) in new[] {
            ("AxeStone", 1, "piece_workbench", new[] { I("Wood", 5), I("Stone", 4) }), ("Hammer", 1, "", new[] { I("Wood", 3), I("Stone", 2) }),
            ("Club", 1, "piece_workbench", new[] { I("Wood", 6) }), ("ArrowWood", 20, "piece_workbench", new[] { I("Wood", 8) }),
            ("Torch", 1, "piece_workbench", new[] { I("Wood", 1), I("Resin", 1) }) })
            d.Recipes.Add(new KbRecipe("Recipe_" + output, output, amount, station, station.Length > 0 ? 1 : 0, ingredients));

        // The workbench appears twice, as this station row with a build range of 20 and again
        // below as a hammer piece, both at a cost of 10 wood.
        d.Stations.Add(new KbStation("piece_workbench", "$piece_workbench", "Workbench", "", new[] { I("Wood", 10) }, buildRange: 20f));
        // Each tuple gives the station id a piece names (empty for the workbench itself and the
        // campfire) and its resources. Every row gets the "Hammer_pieces" table, which ties it to
        // the hammer item above.
        foreach (var (id, token, english, station, resources) in new[] {
            ("piece_workbench", "$piece_workbench", "Workbench", "", new[] { I("Wood", 10) }),
            ("piece_chest_wood", "$piece_chestwood", "Chest", "piece_workbench", new[] { I("Wood", 10) }),
            ("bed", "$piece_bed", "Bed", "piece_workbench", new[] { I("Wood", 8) }),
            ("fire_pit", "$piece_firepit", "Campfire", "", new[] { I("Stone", 5), I("Wood", 2) }),
            ("piece_groundtorch_wood", "$piece_groundtorchwood", "Standing wood torch", "piece_workbench", new[] { I("Wood", 2), I("Resin", 2) }),
            ("smelter", "$piece_smelter", "Smelter", "piece_workbench", new[] { I("Stone", 20) }),
            ("charcoal_kiln", "$piece_charcoalkiln", "Charcoal kiln", "piece_workbench", new[] { I("Stone", 20) }),
            ("piece_cookingstation", "$piece_cookingstation", "Cooking station", "piece_workbench", new[] { I("Wood", 2) }),
            ("fermenter", "$piece_fermenter", "Fermenter", "piece_workbench", new[] { I("Wood", 30) }),
            ("portal_wood", "$piece_portal", "Portal", "piece_workbench", new[] { I("Wood", 20) }),
            ("wood_floor", "$piece_woodfloor", "Wood floor 2x2", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_pole", "$piece_woodpole", "Wood pole", "piece_workbench", new[] { I("Wood", 1) }),
            ("wood_pole2", "$piece_woodpole2", "Wood pole 2m", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_beam", "$piece_woodbeam", "Wood beam 2m", "piece_workbench", new[] { I("Wood", 2) }),
            ("woodwall", "$piece_woodwall", "Wood wall", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_wall_half", "$piece_woodwallhalf", "Wood wall half", "piece_workbench", new[] { I("Wood", 1) }),
            ("wood_roof", "$piece_woodroof", "Wood roof 26", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_roof_top", "$piece_woodrooftop", "Wood roof top 26", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_roof_45", "$piece_woodroof45", "Wood roof 45", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_stair", "$piece_woodstair", "Wood stair", "piece_workbench", new[] { I("Wood", 2) }),
            ("wood_fence", "$piece_woodfence", "Wood fence", "piece_workbench", new[] { I("Wood", 1) }),
            ("wood_door", "$piece_wooddoor", "Wood door", "piece_workbench", new[] { I("Wood", 4) }) })
            d.Pieces.Add(new KbPiece(id, token, english, "", station, resources, new[] { "Hammer_pieces" }));
        // The hoe and cultivator pieces pass null for resources. Only the carrot seedling lists
        // one, a single CarrotSeeds.
        d.Pieces.Add(new KbPiece("mud_road_v2", "$piece_levelground", "Level ground", "", "", null, new[] { "Hoe_pieces" }));
        d.Pieces.Add(new KbPiece("path_v2", "$piece_path", "Pathen", "", "", null, new[] { "Hoe_pieces" }));
        d.Pieces.Add(new KbPiece("cultivate_v2", "$piece_cultivate", "Cultivate", "", "", null, new[] { "Cultivator_pieces" }));
        d.Pieces.Add(new KbPiece("sapling_carrot", "$piece_sapling_carrot", "Carrot seedling", "", "", new[] { I("CarrotSeeds", 1) }, new[] { "Cultivator_pieces" }));

        // Conversion ids read "station:input", so this row is "smelter:CopperOre" turning
        // CopperOre into Copper with Coal as fuel, holding at most 10 ore and 20 fuel.
        d.Conversions.Add(new KbConversion("smelter:CopperOre", "smelter", "CopperOre", "Copper", "Smelter", "Smelter", 1, "Coal", 1f, 5f, maxInput: 10, maxFuel: 20));
        // The kiln passes the same "Smelter" type as the smelter and differs only in its display
        // name, input, output and maxInput of 25.
        d.Conversions.Add(new KbConversion("charcoal_kiln:Wood", "charcoal_kiln", "Wood", "Coal", "Smelter", "Charcoal kiln", 1, secondsPerProduct: 5f, maxInput: 25));
        // Only the cooking station sets requiresFire and a skill (Cooking), with 25 seconds per
        // product.
        d.Conversions.Add(new KbConversion("piece_cookingstation:RawMeat", "piece_cookingstation", "RawMeat", "CookedMeat", "CookingStation", "Cooking station", 1,
            secondsPerProduct: 25f, requiresFire: true, skill: "Cooking"));
        // maxInput 1 with producedAmount 6: one mead base goes in and six MeadHealthMinor come
        // out, with secondsPerProduct 60.
        d.Conversions.Add(new KbConversion("fermenter:MeadBaseHealthMinor", "fermenter", "MeadBaseHealthMinor", "MeadHealthMinor", "Fermenter", "Fermenter", 1,
            secondsPerProduct: 60f, producedAmount: 6, maxInput: 1));

        // Nature: the beech (its log drops the wood), the copper rock, the raspberry bush and the grown carrot.
        d.Pickables.Add(new KbPickable("RaspberryBush", "Pickable", 300f, new[] { new KbDrop("Raspberry") }));
        // The carrot passes 0 where the raspberry bush passes 300, and each drops its one item.
        d.Pickables.Add(new KbPickable("Pickable_Carrot", "Pickable", 0f, new[] { new KbDrop("Carrot") }));
        // The beech base is chopped and drops Resin (1 and 2). Its logPrefab names the Beech_log
        // row that follows, and only that log's table yields Wood.
        d.Destructibles.Add(new KbDestructible("Beech1", KbDestructibleKind.TreeBase, 30f, 0, new[] { "chop" },
            new KbDropTable(1, 1, 1f, false, new[] { new KbDropEntry("Resin", 1, 2) }), logPrefab: "Beech_log"));
        // The log's single entry gives Wood with 10 and 10 as its two amounts, and it passes 60
        // where the base passes 30.
        d.Destructibles.Add(new KbDestructible("Beech_log", KbDestructibleKind.TreeLog, 60f, 0, new[] { "chop" },
            new KbDropTable(1, 1, 1f, false, new[] { new KbDropEntry("Wood", 10, 10) })));
        // The copper rock is worked with the pickaxe. Its table passes 1 and 2 where the trees
        // pass 1 and 1, and it lists CopperOre and Stone.
        d.Destructibles.Add(new KbDestructible("rock4_copper", KbDestructibleKind.MineRock5, 30f, 2, new[] { "pickaxe" },
            new KbDropTable(1, 2, 1f, false, new[] { new KbDropEntry("CopperOre", 1, 2), new KbDropEntry("Stone", 1, 2) })));
        // Each vegetation id is prefab plus "@Meadows", with 1 as the per-zone minimum and the
        // tuple's number as the maximum. For example, Beech1 becomes "Beech1@Meadows" with 1 to 40
        // per zone.
        foreach (var (prefab, most) in new[] { ("Beech1", 40f), ("RaspberryBush", 6f), ("Pickable_Carrot", 2f), ("rock4_copper", 3f) })
            d.Vegetation.Add(new KbVegetation(prefab + "@Meadows", prefab, KbBiome.Meadows, perZoneMin: 1f, perZoneMax: most, altitudeMin: 0f));

        // Boar and hen are marked tameable, and both can drop RawMeat, the cooking station's
        // input.
        d.Creatures.Add(new KbCreature("Boar", "$enemy_boar", "Boar", "AnimalsVeg", "", health: 10f, tameable: true,
            drops: new[] { new KbDrop("LeatherScraps", 1, 2), new KbDrop("RawMeat", 1, 2) }));
        d.Creatures.Add(new KbCreature("Hen", "$enemy_hen", "Hen", "AnimalsVeg", "", health: 5f, tameable: true,
            drops: new[] { new KbDrop("Feathers", 1, 2), new KbDrop("RawMeat", 1, 1) }));
        // The deer names TrophyDeer as its trophy and drops it with a fourth argument of 0.5. That
        // item is also the altar's offering below, so hunting deer leads to the boss.
        d.Creatures.Add(new KbCreature("Deer", "$enemy_deer", "Deer", "AnimalsVeg", "", health: 10f, trophy: "TrophyDeer",
            drops: new[] { new KbDrop("DeerHide", 1, 1), new KbDrop("RawMeat", 1, 2), new KbDrop("TrophyDeer", 1, 1, 0.5f) }));
        // The only ordinary enemy given attack values: 12 maximum damage and one attack.
        d.Creatures.Add(new KbCreature("Greydwarf", "$enemy_greydwarf", "Greydwarf", "ForestMonsters", "", health: 40f, maxAttackDamage: 12f, attackCount: 1,
            drops: new[] { new KbDrop("Resin", 1, 2), new KbDrop("Stone", 1, 1, 0.5f) }));
        // Passed positionally, true, "" and "defeated_eikthyr" sit before health 500. The same key
        // string appears on the altar row, linking the two.
        d.Creatures.Add(new KbCreature("Eikthyr", "$enemy_eikthyr", "Eikthyr", "Boss", "", true, "", "defeated_eikthyr", 500f, maxAttackDamage: 30f, attackCount: 1));
        // The meadows' spawn lists (the example spawns by the host's "spawn" line; the hunt reads the interval).
        foreach (var (creature, night, groupMax, interval) in new[] { ("Boar", true, 2, 150f), ("Deer", false, 1, 150f), ("Greydwarf", true, 3, 120f) })
            d.Spawns.Add(new KbSpawn(creature + "@Meadows", creature, KbBiome.Meadows, altitudeMin: 0f, groupMax: groupMax, maxSpawned: 2,
                interval: interval, atNight: night));

        // The boss's altar stands in the Eikthyrnir location; Haldor sells his wares for coins.
        d.Locations.Add(new KbLocation("Eikthyrnir", "Eikthyrnir", "Eikthyrnir", KbBiome.Meadows, quantity: 1, unique: true));
        // The part's reference "offeraltar_deer" is the same id as the altar row next, which
        // places that altar inside the Eikthyrnir location.
        d.Parts.Add(new KbLocationPart("Eikthyrnir:offeraltar_deer", "Eikthyrnir", KbPartKind.OfferingBowl, reference: "offeraltar_deer", name: "$piece_offerbowl_eikthyr"));
        // The altar takes 2 TrophyDeer and names Eikthyr and "defeated_eikthyr", matching the
        // creature row above.
        d.Altars.Add(new KbAltar("offeraltar_deer", "prefab", "offeraltar_deer", "Mystical altar", "TrophyDeer", 2, "Eikthyr", "", "defeated_eikthyr"));
        // Trade ids are "Haldor:" plus the item. For example, ("Wood", 10, 20) gives "Haldor:Wood"
        // with stack 10 and price 20, and every item named must exist in the item table.
        foreach (var (item, stack, price) in new[] { ("Wood", 10, 20), ("FishingBait", 20, 35), ("ArrowWood", 50, 50) })
            d.Trades.Add(new KbTrade("Haldor:" + item, "Haldor", item, stack, price, traderEnglish: "Haldor"));
        // The biome row whose enum value the vegetation, spawn and location rows above all use.
        d.Biomes.Add(new KbBiomeInfo("Meadows", "Meadows", KbBiome.Meadows));

        // If validation fails, every error goes to standard error and the process exits with code
        // 1 before any file is written.
        if (!KnowledgeBase.TryCreate(d, out KnowledgeBase kb, out var errors))
        {
            foreach (string error in errors) System.Console.Error.WriteLine(error);
            Environment.Exit(1);
        }
        // An optional first argument replaces the output path. The default is relative, so it only
        // lands in src/Knowledge when run from the repository root.
        string path = args.Length > 0 ? args[0] : Path.Combine("src", "Knowledge", "Example.lckb");
        // WriteAllBytes replaces any existing file at the path.
        File.WriteAllBytes(path, KnowledgeCodec.Encode(kb));
        // Unresolved references are listed here but do not fail the run. A count above zero still
        // exits normally after the file is written.
        System.Console.WriteLine(path + ": " + kb.TotalRows + " rows, " + kb.UnresolvedReferenceCount + " unresolved references" +
            (kb.UnresolvedReferenceCount > 0 ? ": " + string.Join("; ", kb.UnresolvedReferences) : ""));
    }
}
