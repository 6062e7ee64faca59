/*
 * Builds a fixed table of creature records, Deathsquito through Goblin in alphabetical order of
 * their identifiers, for the partial AtlasData class. Each record is one positional AtlasCreature
 * constructor call holding identifiers, a localization token, a Russian display name, a faction,
 * numeric stats, a ten-slot AtlasResist, a CI-built item list, a trophy name, three AtlasBiomeSet
 * masks and spawn fields. No record depends on another or on shared state. Because every argument
 * is positional, inserting or reordering a value shifts every later field. Nullable reference
 * warnings are turned off for this file.
 */
#nullable disable

using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public static partial class AtlasData
{
    /// <summary>
    /// Each call builds and returns a new array and new records, so nothing one caller changes is
    /// seen by the next. Loadout items follow two patterns: ordinary items pass an empty set name
    /// with index -1, while AtlasLoadoutSlot.Set items share a set name and a numbered index. For
    /// example, DvergerMage lists Fire as 0, Ice as 1 and Healer as 2, and DvergerMageFire lists
    /// the same Fire items as Default. Entries whose source text is "none" or "variant of ..." end
    /// with counts 0, 0. Entries with source "none" also carry -1 and no biomes.
    /// </summary>
    private static AtlasCreature[] Creatures1() => new[]
    {
        // ---- Равнинные монстры (Plains Monsters) [Plains] ----
        new AtlasCreature(
            "Deathsquito", "$enemy_deathsquito", "Смертожал", AtlasFaction.PlainsMonsters, "", false, "", "",
            10f, 5f, 5f, true, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 30f, 20f, false, false, true, 0f, false, false, false, false,
            new[] { CI("Deathsquito_sting", AtlasLoadoutSlot.Default, "", -1, 1f) },
            "TrophyDeathsquito", AtlasBiomeSet.Plains, AtlasBiomeSet.None, AtlasBiomeSet.None, 4,
            "spawn rows", 1, 1),
        // ---- Лесные монстры (Forest Monsters) [Meadows, Black Forest] ----
        new AtlasCreature(
            "Deer", "$enemy_deer", "Олень", AtlasFaction.ForestMonsters, "", false, "", "",
            10f, 5f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            25f, 15f, 0f, true, true, true, 0f, false, false, false, false,
            Array.Empty<AtlasCreatureItem>(), "TrophyDeer",
            AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest, AtlasBiomeSet.None, AtlasBiomeSet.None,
            0, "spawn rows", 1, 3),
        // ---- Лесные монстры (Forest Monsters) [нет] ----
        new AtlasCreature(
            "Deer_White", "$enemy_deerwhite", "[enemy_deerwhite]",
            AtlasFaction.ForestMonsters, "", false, "", "",
            30f, 5f, 10f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 25f, 0f, true, true, true, 0f, false, false, false, false,
            Array.Empty<AtlasCreatureItem>(), "TrophyDeerWhite",
            AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Монстры (босс) (Boss) [Mountain] ----
        new AtlasCreature(
            "Dragon", "$enemy_dragon", "Матерь", AtlasFaction.Boss, "", true, "boss_moder",
            "defeated_dragon", 7500f, 5f, 6f, true, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            60f, 9999f, 30f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("dragon_taunt", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("dragon_bite", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("dragon_claw_left", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("dragon_claw_right", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("dragon_spit_shotgun", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("dragon_coldbreath", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyDragonQueen", AtlasBiomeSet.Mountain, AtlasBiomeSet.None, AtlasBiomeSet.None, 3,
            "boss altar", 0, 0),
        // ---- Нежить (Undead) [Swamp] ----
        new AtlasCreature(
            "Draugr", "$enemy_draugr", "Драугр", AtlasFaction.Undead, "", false, "", "",
            100f, 5f, 5f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_bow", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("ShieldWood", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("ShieldBanded", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDraugr", AtlasBiomeSet.Swamp, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Mountain | AtlasBiomeSet.Plains, AtlasBiomeSet.Meadows | AtlasBiomeSet.Swamp,
            2, "spawn rows", 1, 3),
        // ---- Нежить (Undead) [Swamp] ----
        new AtlasCreature(
            "Draugr_Elite", "$enemy_draugrelite", "Элитный драугр", AtlasFaction.Undead, "", false, "", "",
            200f, 5f, 6f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, false, true, false,
            new[] { CI("draugr_sword", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "TrophyDraugrElite", AtlasBiomeSet.Swamp, AtlasBiomeSet.None, AtlasBiomeSet.Meadows | AtlasBiomeSet.Swamp,
            2, "spawn rows", 1, 3),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Draugr_Elite_sleeping", "$enemy_draugrelite", "Элитный драугр", AtlasFaction.Undead, "", false, "", "",
            200f, 5f, 6f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, true, false, false,
            new[] { CI("draugr_sword", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "TrophyDraugrElite", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            2, "variant of Draugr_Elite", 0, 0),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Draugr_Ranged", "$enemy_draugr", "Драугр", AtlasFaction.Undead, "", false, "", "",
            100f, 5f, 5f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, false, false, false,
            new[] { CI("draugr_bow", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "TrophyDraugr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Meadows | AtlasBiomeSet.Swamp,
            0, "location spawners", 1, 3),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Draugr_Ranged_sleeping", "$enemy_draugr", "Драугр", AtlasFaction.Undead, "", false, "", "",
            100f, 5f, 5f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, true, false, false,
            new[] { CI("draugr_bow", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "TrophyDraugr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            0, "variant of Draugr_Ranged", 0, 0),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Draugr_sleeping", "$enemy_draugr", "Драугр", AtlasFaction.Undead, "", false, "", "",
            100f, 5f, 5f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Normal),
            30f, 9999f, 10f, false, false, true, 0f, true, true, false, false,
            new[]
            {
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_axe", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("draugr_bow", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("ShieldWood", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("ShieldBanded", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDraugr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            2, "variant of Draugr", 0, 0),
        // ---- Двергеры (Dvergers) [Mistlands] ----
        new AtlasCreature(
            "Dverger", "$enemy_dvergr", "Дверг-разбойник", AtlasFaction.Dverger, "", false, "", "",
            350f, 2f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, true,
            new[]
            {
                CI("DvergerArbalest", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerArbalest_shoot", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Dverger_melee", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitArbalest", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.Mistlands, AtlasBiomeSet.None, AtlasBiomeSet.Mistlands,
            5, "spawn rows", 1, 3),
        // ---- Двергеры (Dvergers) [Ashlands] ----
        new AtlasCreature(
            "DvergerAshlands", "$enemy_dvergr", "Дверг-разбойник", AtlasFaction.Dverger, "", false, "", "",
            1000f, 2f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, true, false, true, 0f, true, false, false, true,
            new[]
            {
                CI("DvergerArbalest", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerArbalest_shootAshlands", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Dverger_meleeAshlands", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitArbalest_Ashlands", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale_Redbeard", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale_Redhair", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.AshLands, AtlasBiomeSet.None, AtlasBiomeSet.AshLands,
            6, "spawn rows", 1, 3),
        // ---- Двергеры (Dvergers) [Deep North] ----
        new AtlasCreature(
            "DvergerDeepNorth", "$enemy_dvergr_deepnorth", "Плененный дверг", AtlasFaction.Dverger, "", false, "", "",
            1500f, 2f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, true, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("DvergerArbalest", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerArbalest_shootDeepNorth", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Dverger_meleeDeepNorth", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitArbalest_Ashlands", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale_Redbeard", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale_Redhair", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth,
            7, "location spawners", 1, 3),
        // ---- Двергеры (Dvergers) [Mistlands] ----
        new AtlasCreature(
            "DvergerMage", "$enemy_dvergr_mage", "Дверг-маг", AtlasFaction.Dverger, "", false, "", "",
            350f, 2f, 4f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("DvergerHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                // Набор 'Fire'
                CI("Dverger_melee", AtlasLoadoutSlot.Set, "Fire", 0, 1f),
                CI("DvergerStaffFire_fireball", AtlasLoadoutSlot.Set, "Fire", 0, 1f),
                CI("DvergerStaffFire", AtlasLoadoutSlot.Set, "Fire", 0, 1f),
                CI("DvergerSuitFire", AtlasLoadoutSlot.Set, "Fire", 0, 1f),
                CI("DvergerStaffFire_clusterbomb", AtlasLoadoutSlot.Set, "Fire", 0, 1f),
                // Набор 'Ice'
                CI("Dverger_melee", AtlasLoadoutSlot.Set, "Ice", 1, 1f),
                CI("DvergerStaffIce_icebolt", AtlasLoadoutSlot.Set, "Ice", 1, 1f),
                CI("DvergerStaffIce", AtlasLoadoutSlot.Set, "Ice", 1, 1f),
                CI("DvergerStaffNova", AtlasLoadoutSlot.Set, "Ice", 1, 1f),
                CI("DvergerSuitIce", AtlasLoadoutSlot.Set, "Ice", 1, 1f),
                // Набор 'Healer'
                CI("DvergerStaffSupport_buff", AtlasLoadoutSlot.Set, "Healer", 2, 1f),
                CI("DvergerStaffHeal_heal", AtlasLoadoutSlot.Set, "Healer", 2, 1f),
                CI("DvergerStaffHeal", AtlasLoadoutSlot.Set, "Healer", 2, 1f),
                CI("DvergerSuitSupport", AtlasLoadoutSlot.Set, "Healer", 2, 1f),
                CI("DvergerMistile", AtlasLoadoutSlot.Set, "Healer", 2, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Mistlands,
            5, "location spawners", 1, 3),
        // ---- Двергеры (Dvergers) [нет] ----
        new AtlasCreature(
            "DvergerMageFire", "$enemy_dvergr_mage", "Дверг-маг", AtlasFaction.Dverger, "", false, "", "",
            350f, 2f, 4f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Dverger_melee", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffFire_fireball", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffFire", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitFire", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffFire_clusterbomb", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Двергеры (Dvergers) [нет] ----
        new AtlasCreature(
            "DvergerMageIce", "$enemy_dvergr_mage", "Дверг-маг", AtlasFaction.Dverger, "", false, "", "",
            350f, 2f, 4f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Dverger_melee", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffIce_icebolt", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffNova", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitIce", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffIce", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Двергеры (Dvergers) [нет] ----
        new AtlasCreature(
            "DvergerMageSupport", "$enemy_dvergr_mage", "Дверг-маг", AtlasFaction.Dverger, "", false, "", "",
            350f, 2f, 4f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("DvergerStaffSupport_buff", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffHeal", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerStaffHeal_heal", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerSuitSupport", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerMistile", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("DvergerHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
                CI("DvergerHairFemale", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyDvergr", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Двергеры (Dvergers) [нет] ----
        new AtlasCreature(
            "DvergerTest", "$enemy_dverger", "[enemy_dverger]", AtlasFaction.Dverger, "", false, "", "",
            100f, 1f, 2f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("GoblinShaman_attack_poke", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("GoblinShaman_attack_fireball", AtlasLoadoutSlot.Default, "", -1, 1f),
                // Набор 'Bones'
                CI("GoblinShaman_Staff_Bones", AtlasLoadoutSlot.Set, "Bones", 0, 1f),
                CI("GoblinShaman_Headdress_antlers", AtlasLoadoutSlot.Set, "Bones", 0, 1f),
                // Набор 'Feathers'
                CI("GoblinShaman_Staff_Feathers", AtlasLoadoutSlot.Set, "Feathers", 1, 1f),
                CI("GoblinShaman_Headdress_feathers", AtlasLoadoutSlot.Set, "Feathers", 1, 1f),
            },
            "TrophyGoblinShaman", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Монстры (босс) (Boss) [Meadows] ----
        new AtlasCreature(
            "Eikthyr", "$enemy_eikthyr", "Эйктюр", AtlasFaction.Boss, "", true, "boss_eikthyr",
            "defeated_eikthyr", 500f, 5f, 8f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Normal),
            40f, 9999f, 9999f, false, false, true, 0f, true, true, false, false,
            new[]
            {
                CI("Eikthyr_antler", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Eikthyr_charge", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Eikthyr_stomp", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyEikthyr", AtlasBiomeSet.Meadows, AtlasBiomeSet.None, AtlasBiomeSet.None,
            0, "boss altar", 0, 0),
        // ---- Глубоконорвежские (Deep North) [Deep North] ----
        new AtlasCreature(
            "Elaking", "$enemy_elaking", "Элакинг", AtlasFaction.DeepNorth, "", false, "", "",
            350f, 1.6f, 6f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            50f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Elaking_AttackClaw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Elaking_AttackJump", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyElaking", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Swamp | AtlasBiomeSet.Mountain | AtlasBiomeSet.Plains | AtlasBiomeSet.Mistlands | AtlasBiomeSet.AshLands | AtlasBiomeSet.DeepNorth | AtlasBiomeSet.Ocean, AtlasBiomeSet.DeepNorth,
            7, "spawn rows", 1, 3),
        // ---- Глубоконорвежские (Deep North) [Deep North] ----
        new AtlasCreature(
            "ElakingLantern", "$enemy_elaking", "Элакинг", AtlasFaction.DeepNorth, "", false, "", "",
            350f, 1.6f, 6f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            50f, 9999f, 20f, false, false, true, 0f, true, false, true, false,
            new[] { CI("Elaking_AttackLantern", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "TrophyElaking", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth,
            7, "spawn rows", 1, 3),
        // ---- Глубоконорвежские (Deep North) [Deep North] ----
        new AtlasCreature(
            "ElakingMole", "$enemy_elakingmole", "Безглазый", AtlasFaction.DeepNorth, "", false, "",
            "elakingmole_defeated", 1400f, 1.5f, 2f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 9999f, 20f, false, false, true, 0f, true, true, false, false,
            new[]
            {
                CI("ElakingMole_AttackSandcloud", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("ElakingMole_AttackClaw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("ElakingMole_AttackClaw2", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyMole", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth,
            7, "location spawners", 1, 3),
        // ---- Монстры (босс) (Boss) [Ashlands] ----
        new AtlasCreature(
            "Fader", "$enemy_fader", "Прародитель", AtlasFaction.Boss, "", true, "boss_fader", "defeated_fader",
            25000f, 4f, 8f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 9999f, 100f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Fader_Fissure", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Bite", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Claw_Left", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Claw_Right", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Spin", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Flamebreath", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Meteors", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Roar", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_WallOfFire", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Meteors_Intense", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Fissure_Intense", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fader_Roar_Intense", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyFader", AtlasBiomeSet.AshLands, AtlasBiomeSet.None, AtlasBiomeSet.None,
            6, "boss altar", 0, 0),
        // ---- Демоны (Demons) [Ashlands] ----
        new AtlasCreature(
            "FallenValkyrie", "$enemy_fallenvalkyrie", "Падшая валькирия", AtlasFaction.Demon, "", false, "", "",
            1500f, 10f, 20f, true, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 9999f, 50f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("fallenvalkyrie_spit", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("fallenvalkyrie_claws", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("fallenvalkyrie_spin", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("fallenvalkyrie_taunt", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyFallenValkyrie", AtlasBiomeSet.AshLands, AtlasBiomeSet.None, AtlasBiomeSet.None,
            6, "spawn rows", 1, 1),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "FallenWarrior", "$enemy_fallenwarrior", "Павший воин", AtlasFaction.Undead, "", false, "", "",
            750f, 1.6f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 9999f, 10f, false, false, false, 0f, true, false, false, false,
            new[]
            {
                // Набор 'Bronze Armor Warrior'
                CI("FW_ArmorBronzeChest", AtlasLoadoutSlot.Set, "Bronze Armor Warrior", 0, 1f),
                CI("FW_ArmorBronzeLegs", AtlasLoadoutSlot.Set, "Bronze Armor Warrior", 0, 1f),
                CI("FW_HelmetBronze", AtlasLoadoutSlot.Set, "Bronze Armor Warrior", 0, 1f),
                CI("FW_AxeBronze", AtlasLoadoutSlot.Set, "Bronze Armor Warrior", 0, 1f),
                // Набор 'Fenring Knifer'
                CI("FW_ArmorFenringChest", AtlasLoadoutSlot.Set, "Fenring Knifer", 1, 1f),
                CI("FW_ArmorFenringLegs", AtlasLoadoutSlot.Set, "Fenring Knifer", 1, 1f),
                CI("FW_CapeWolf", AtlasLoadoutSlot.Set, "Fenring Knifer", 1, 1f),
                CI("FW_KnifeSkollAndHati", AtlasLoadoutSlot.Set, "Fenring Knifer", 1, 1f),
                // Набор 'Lightning Mage'
                CI("FW_ArmorMageChest_Ashlands", AtlasLoadoutSlot.Set, "Lightning Mage", 2, 1f),
                CI("FW_ArmorMageLegs_Ashlands", AtlasLoadoutSlot.Set, "Lightning Mage", 2, 1f),
                CI("FW_StaffLightning", AtlasLoadoutSlot.Set, "Lightning Mage", 2, 1f),
                // Набор 'Two-Handed Axe'
                CI("FW_BattleaxeCrystal", AtlasLoadoutSlot.Set, "Two-Handed Axe", 3, 1f),
                CI("FW_ArmorFenringChest", AtlasLoadoutSlot.Set, "Two-Handed Axe", 3, 1f),
                CI("FW_ArmorFenringLegs", AtlasLoadoutSlot.Set, "Two-Handed Axe", 3, 1f),
                // Набор 'Sword 'n Board'
                CI("FW_ShieldBlackmetalTower", AtlasLoadoutSlot.Set, "Sword 'n Board", 4, 1f),
                CI("FW_SwordBlackmetal", AtlasLoadoutSlot.Set, "Sword 'n Board", 4, 1f),
                CI("FW_ArmorPaddedCuirass", AtlasLoadoutSlot.Set, "Sword 'n Board", 4, 1f),
                CI("FW_ArmorPaddedGreaves", AtlasLoadoutSlot.Set, "Sword 'n Board", 4, 1f),
                CI("FW_CapeLinen", AtlasLoadoutSlot.Set, "Sword 'n Board", 4, 1f),
                // Набор 'Archer with Knife'
                CI("FW_ArmorTrollLeatherChest", AtlasLoadoutSlot.Set, "Archer with Knife", 5, 1f),
                CI("FW_ArmorTrollLeatherLegs", AtlasLoadoutSlot.Set, "Archer with Knife", 5, 1f),
                CI("FW_CapeTrollHide", AtlasLoadoutSlot.Set, "Archer with Knife", 5, 1f),
                CI("FW_BowDraugrFang", AtlasLoadoutSlot.Set, "Archer with Knife", 5, 1f),
                CI("FW_KnifeSilver", AtlasLoadoutSlot.Set, "Archer with Knife", 5, 1f),
                // Набор 'Fire Mage (also has a knife)'
                CI("FW_KnifeSilver", AtlasLoadoutSlot.Set, "Fire Mage (also has a knife)", 6, 1f),
                CI("FW_StaffFireball", AtlasLoadoutSlot.Set, "Fire Mage (also has a knife)", 6, 1f),
                CI("FW_ArmorMageChest", AtlasLoadoutSlot.Set, "Fire Mage (also has a knife)", 6, 1f),
                CI("FW_ArmorMageLegs", AtlasLoadoutSlot.Set, "Fire Mage (also has a knife)", 6, 1f),
            },
            "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Горные монстры (Mountain Monsters) [Mountain] ----
        new AtlasCreature(
            "Fenring", "$enemy_fenring", "Фенринг", AtlasFaction.MountainMonsters, "", false, "", "",
            300f, 5f, 7f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant,
                            AtlasModifier.Normal),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Fenring_taunt", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_claw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_jump", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyFenring", AtlasBiomeSet.Mountain, AtlasBiomeSet.None, AtlasBiomeSet.None,
            3, "spawn rows", 1, 1),
        // ---- Горные монстры (Mountain Monsters) [Mountain] ----
        new AtlasCreature(
            "Fenring_Cultist", "$enemy_fenringcultist", "Культист", AtlasFaction.MountainMonsters, "", false, "", "",
            200f, 5f, 5f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Weak,
                            AtlasModifier.Normal),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Fenring_attack_fireclaw_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_fireclaw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_flames", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyCultist", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Mountain,
            3, "location spawners", 1, 1),
        // ---- Горные монстры (Mountain Monsters) [нет] ----
        new AtlasCreature(
            "Fenring_Cultist_Hildir", "$enemy_fenringcultist_hildir", "<color=orange>Гейрафа</color>", AtlasFaction.MountainMonsters, "", false, "", "BossHildir2",
            3700f, 5f, 5f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Normal),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Fenring_attack_iceclaw_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_iceclaw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_frost", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_IceNova", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyCultist_Hildir", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Mountain,
            3, "location spawners", 1, 1),
        // ---- Горные монстры (Mountain Monsters) [нет] ----
        new AtlasCreature(
            "Fenring_Cultist_Hildir_nochest", "$enemy_fenringcultist_hildir", "<color=orange>Гейрафа</color>", AtlasFaction.MountainMonsters, "", false, "",
            "BossHildir2", 1850f, 5f, 5f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Normal),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Fenring_attack_iceclaw_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_iceclaw", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_frost", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("Fenring_attack_IceNova", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyCultist_Hildir", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            3, "variant of Fenring_Cultist_Hildir", 0, 0),
        // ---- Тренировочные манекены (Training Dummies) [нет] ----
        new AtlasCreature(
            "FrostWisp", "$enemy_frostwisp", "[enemy_frostwisp]", AtlasFaction.TrainingDummy, "", false, "",
            "", 100f, 5f, 5f, true, false, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak,
                            AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 9999f, 30f, true, false, true, 0f, false, false, false, false,
            Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.None,
            AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
        // ---- Монстры (босс) (Boss) [Deep North] ----
        new AtlasCreature(
            "FrozenKing", "$enemy_frozenking", "Келл Вестник Зимы", AtlasFaction.Boss, "", true, "boss_frozenking",
            "defeated_frozenking", 10000f, 5f, 8f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 9999f, 100f, false, false, true, 0f, true, true, false, false,
            new[]
            {
                CI("FrozenKing_ChainSlam_L", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainSlam_L_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainSlam_R", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainSlam_R_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainWhirl", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainRush", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_DoubleSweep", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7,
            "boss altar", 0, 0),
        // ---- Монстры (босс) (Boss) [нет] ----
        new AtlasCreature(
            "FrozenKing_p2", "$enemy_frozenking", "Келл Вестник Зимы", AtlasFaction.Boss, "", true, "boss_frozenking", "", 7000f,
            0f, 0f, false, false, false, false,
            new AtlasResist(AtlasModifier.Immune, AtlasModifier.Immune, AtlasModifier.Immune,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune,
                            AtlasModifier.Immune, AtlasModifier.Immune, AtlasModifier.Immune,
                            AtlasModifier.Immune),
            100f, 9999f, 100f, false, false, false, 0f, false, false, false, false,
            Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            7, "variant of FrozenKing", 0, 0),
        // ---- Монстры (босс) (Boss) [нет] ----
        new AtlasCreature(
            "FrozenKing_p3", "$enemy_frozenking_p3", "Келл Вестник Зимы", AtlasFaction.Boss, "", true, "boss_frozenking",
            "defeated_frozenking_p3", 30000f, 5f, 8f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 9999f, 100f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("FrozenKing_P3_ChainSlam_L_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_P3_ChainSlam_R_double", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_Punch_AOE", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_ChainFlurry", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_DoubleSweep", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_SpikeRain", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_tendrilspawn", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("FrozenKing_P3_ChainWhirl", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 7,
            "variant of FrozenKing", 0, 0),
        // ---- Тренировочные манекены (Training Dummies) [нет] ----
        new AtlasCreature(
            "Frysling", "$enemy_frysling", "Фрислинг", AtlasFaction.TrainingDummy, "", false, "",
            "killed_frysling", 100f, 5f, 6f, false, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune,
                            AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Immune),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[] { CI("frysling_snowball_attack", AtlasLoadoutSlot.Default, "", -1, 1f) },
            "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Нежить (Undead) [Black Forest] ----
        new AtlasCreature(
            "Ghost", "$enemy_ghost", "Дух", AtlasFaction.Undead, "", false, "", "",
            60f, 5f, 4f, false, false, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 30f, 20f, false, false, true, 0f, true, false, false, false,
            new[] { CI("Ghost_attack", AtlasLoadoutSlot.Default, "", -1, 1f) },
            "TrophyGhost", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.BlackForest,
            1, "location spawners", 1, 1),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Ghost_Void", "$enemy_ghost_void", "Пустота", AtlasFaction.Undead, "", false, "", "",
            600f, 5f, 4f, false, false, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 30f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("Ghost_attack", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("JotunWitch_projectile_lightningbolt", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
            },
            "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            -1, "none", 0, 0),
        // ---- Нежить (Undead) [Deep North] ----
        new AtlasCreature(
            "Ghost_old", "$enemy_ghost_void", "Пустота", AtlasFaction.Undead, "", false, "", "",
            60f, 5f, 4f, false, false, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 30f, 20f, false, false, true, 0f, true, false, false, false,
            new[] { CI("Ghost_attack", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f) },
            "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth,
            7, "location spawners", 1, 1),
        // ---- Нежить (Undead) [нет] ----
        new AtlasCreature(
            "Ghost_sleeping", "$enemy_ghost", "Дух", AtlasFaction.Undead, "", false, "", "",
            60f, 5f, 4f, false, false, false, false,
            new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune,
                            AtlasModifier.Weak),
            30f, 30f, 20f, false, false, true, 0f, true, true, false, false,
            new[] { CI("Ghost_attack", AtlasLoadoutSlot.Default, "", -1, 1f) },
            "TrophyGhost", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None,
            1, "variant of Ghost", 0, 0),
        // ---- Мистленд монстры (Mistland Monsters) [Mistlands] ----
        new AtlasCreature(
            "Gjall", "$enemy_gjall", "Гьялль", AtlasFaction.MistlandsMonsters, "", false, "", "",
            1500f, 5f, 2f, true, false, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            40f, 9999f, 30f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("gjall_attack_spit", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("gjall_attack_egg", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("gjall_attack_shake", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("gjall_attack_taunt", AtlasLoadoutSlot.Default, "", -1, 1f),
            },
            "TrophyGjall", AtlasBiomeSet.Mistlands, AtlasBiomeSet.None, AtlasBiomeSet.None,
            5, "spawn rows", 0, 3),
        // ---- Равнинные монстры (Plains Monsters) [Plains, Meadows, Black Forest, Mountain] ----
        new AtlasCreature(
            "Goblin", "$enemy_goblin", "Фулинг", AtlasFaction.PlainsMonsters, "", false, "", "",
            175f, 5f, 6f, false, true, false, false,
            new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal,
                            AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal,
                            AtlasModifier.Immune),
            30f, 9999f, 20f, false, false, true, 0f, true, false, false, false,
            new[]
            {
                CI("GoblinLoin", AtlasLoadoutSlot.Default, "", -1, 1f),
                CI("GoblinClub", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinClub", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinSpear", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinSword", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinSword", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinTorch", AtlasLoadoutSlot.RandomWeapon, "", -1, 1f),
                CI("GoblinHelmet", AtlasLoadoutSlot.RandomArmor, "", -1, 1f),
                CI("GoblinArmband", AtlasLoadoutSlot.RandomArmor, "", -1, 1f),
                CI("GoblinShoulders", AtlasLoadoutSlot.RandomArmor, "", -1, 1f),
                CI("GoblinLegband", AtlasLoadoutSlot.RandomArmor, "", -1, 1f),
                CI("ShieldWood", AtlasLoadoutSlot.RandomShield, "", -1, 1f),
            },
            "TrophyGoblin", AtlasBiomeSet.Plains,
            AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Mountain, AtlasBiomeSet.Plains,
            4, "spawn rows", 1, 3),
    };
}
