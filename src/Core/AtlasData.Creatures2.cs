/*
 * Builds a fixed table of creature records as plain data, with no logic beyond construction. The
 * only method returns a new array, in which each record is one positional AtlasCreature
 * constructor call. Each call packs strings, numbers and flags, a ten-value AtlasResist, and an
 * item list made through the CI helper. That list is either built inline or given as Array.Empty,
 * which is why System is imported. The arguments are matched by position alone, so inserting,
 * dropping or reordering one argument in any record shifts every argument after it. No state is
 * shared, and the method can be called in any order.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class AtlasData
    {
        /// <summary>
        /// Each call runs every constructor again and returns a fresh array of fresh objects, so a
        /// caller may change the result without touching what a later call gets. The cost is that
        /// every record and item list is rebuilt per call. The entries are not strictly sorted by
        /// their first string: Altarex_LivingCompanion_v1 sits between Greyling and Hare. So code
        /// that searches this array must not assume an order. An entry is found only if its first
        /// string matches exactly, including case and underscores, such as Moose_calf against
        /// Seal_Pup.
        /// </summary>
        private static AtlasCreature[] Creatures2()
        {
            // Several patterns in the data must stay consistent when editing. In the item lists,
            // every non-Set item passes -1 as its integer. Set items pass a non-negative number
            // that is shared by the items listed with it; for example, GoblinBrute uses 0 through
            // 3, and GoblinShaman pairs 0 with "Bones" and 1 with "Feathers". Names may repeat,
            // both within a list (GoblinClubDeepNorth twice) and across numbers
            // (GoblinBrute_HipCloth under 0, 1, 2 and 3), and the plain array keeps every copy.
            // Biome arguments such as Meadows | BlackForest are joined by bitwise OR. Entries
            // whose trailing string is "none" pass -1 just before it and 0, 0 after it.
            return new AtlasCreature[]
            {
                new AtlasCreature("GoblinArcher", "$enemy_goblin", "Фулинг", AtlasFaction.PlainsMonsters, "", false, "", "", 175.0f, 5.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinLoin", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinSpear", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinHelmet", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinArmband", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinShoulders", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinLegband", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("ShieldWood", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f)
}, "TrophyGoblin", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Plains, 4, "location spawners", 1, 3),
                new AtlasCreature("GoblinBrute", "$enemy_goblinbrute", "Фулинг-берсерк", AtlasFaction.PlainsMonsters, "", false, "", "", 800.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinBrute_Attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_RageAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_Taunt", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_ArmGuard", AtlasLoadoutSlot.Set, "", 0, 1.0f),
CI("GoblinBrute_Backbones", AtlasLoadoutSlot.Set, "", 0, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Set, "", 0, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Set, "", 0, 1.0f),
CI("GoblinBrute_LegBones", AtlasLoadoutSlot.Set, "", 0, 1.0f),
CI("GoblinBrute_ExecutionerCap", AtlasLoadoutSlot.Set, "", 1, 1.0f),
CI("GoblinBrute_ArmGuard", AtlasLoadoutSlot.Set, "", 1, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Set, "", 1, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Set, "", 1, 1.0f),
CI("GoblinBrute_LegBones", AtlasLoadoutSlot.Set, "", 1, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Set, "", 2, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Set, "", 3, 1.0f),
CI("GoblinBrute_ArmGuard", AtlasLoadoutSlot.Set, "", 3, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Set, "", 3, 1.0f),
CI("GoblinBrute_LegBones", AtlasLoadoutSlot.Set, "", 3, 1.0f)
}, "TrophyGoblinBrute", AtlasBiomeSet.Plains, AtlasBiomeSet.None, AtlasBiomeSet.Plains, 4, "spawn rows", 1, 3),
                new AtlasCreature("GoblinBruteBros", "$enemy_goblinbrute_hildircombined", "<color=orange>Зил и Тангр</color>", AtlasFaction.PlainsMonsters, "", false, "", "BossHildir3", 4200.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinBruteBros_Attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBruteBros_RageAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_Taunt", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_fireball_hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_protect_hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGoblinBruteBrosBrute", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Plains, 4, "location spawners", 1, 1),
                new AtlasCreature("GoblinBruteBros_nochest", "$enemy_goblinbrute_hildircombined", "<color=orange>Зил и Тангр</color>", AtlasFaction.PlainsMonsters, "", false, "", "BossHildir3", 2100.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinBruteBros_Attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBruteBros_RageAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_Taunt", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_fireball_hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_protect_hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGoblinBruteBrosBrute", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "variant of GoblinBruteBros", 0, 0),
                new AtlasCreature("GoblinBrute_Hildir", "$enemy_goblinbrute_hildir", "<color=orange>Тангр</color>", AtlasFaction.PlainsMonsters, "", false, "", "", 800.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinBrute_Attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_RageAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_Taunt", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_HipCloth", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinBrute_ShoulderGuard", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "variant of GoblinBrute", 0, 0),
                new AtlasCreature("GoblinDeepNorth", "$enemy_goblin_deepnorth", "Захваченный фулинг", AtlasFaction.PlainsMonsters, "", false, "", "", 250.0f, 5.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinLoin", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinClubDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinClubDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinSpearDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinSwordDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinSwordDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinTorchDeepNorth", AtlasLoadoutSlot.RandomWeapon, "", -1, 1.0f),
CI("GoblinHelmet", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinArmband", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinShoulders", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("GoblinLegband", AtlasLoadoutSlot.RandomArmor, "", -1, 1.0f),
CI("ShieldWood", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f)
}, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth, 7, "location spawners", 1, 3),
                new AtlasCreature("GoblinKing", "$enemy_goblinking", "Яглут", AtlasFaction.Boss, "", true, "boss_goblinking", "defeated_goblinking", 10000.0f, 5.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.VeryResistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Normal), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, true, false, false, new AtlasCreatureItem[] {
CI("GoblinKing_Beam", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinKing_Meteors", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinKing_Nova", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinKing_Taunt", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGoblinKing", AtlasBiomeSet.Plains, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "boss altar", 0, 0),
                new AtlasCreature("GoblinShaman", "$enemy_goblinshaman", "Фулинг-шаман", AtlasFaction.PlainsMonsters, "", false, "", "", 100.0f, 1.0f, 2.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 40.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinShaman_attack_protect", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_poke", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_fireball", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_Staff_Bones", AtlasLoadoutSlot.Set, "Bones", 0, 1.0f),
CI("GoblinShaman_Headdress_antlers", AtlasLoadoutSlot.Set, "Bones", 0, 1.0f),
CI("GoblinShaman_Staff_Feathers", AtlasLoadoutSlot.Set, "Feathers", 1, 1.0f),
CI("GoblinShaman_Headdress_feathers", AtlasLoadoutSlot.Set, "Feathers", 1, 1.0f)
}, "TrophyGoblinShaman", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.Plains, 4, "location spawners", 1, 1),
                new AtlasCreature("GoblinShaman_Hildir", "$enemy_goblin_hildir", "<color=orange>Зил</color>", AtlasFaction.PlainsMonsters, "", false, "", "", 2400.0f, 1.0f, 2.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 40.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinShaman_attack_protect", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_poke", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_fireball", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_Staff_Hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGoblinBruteBrosShaman", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "variant of GoblinShaman", 0, 0),
                new AtlasCreature("GoblinShaman_Hildir_nochest", "$enemy_goblin_hildir", "<color=orange>Зил</color>", AtlasFaction.PlainsMonsters, "", false, "", "", 1200.0f, 1.0f, 2.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 40.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("GoblinShaman_attack_protect", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_poke", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_attack_fireball", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("GoblinShaman_Staff_Hildir", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGoblinBruteBrosShaman", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "variant of GoblinShaman_Hildir", 0, 0),
                new AtlasCreature("Goblin_Gem", "$enemy_gemgoblin", "Злобный фулинг", AtlasFaction.ForestMonsters, "", false, "", "", 1000.0f, 5.0f, 12.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 25.0f, 15.0f, 0.0f, true, true, true, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Greydwarf", "$enemy_greydwarf", "Грейдворф", AtlasFaction.ForestMonsters, "", false, "", "", 40.0f, 5.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, true, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("Greydwarf_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_throw", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGreydwarf", AtlasBiomeSet.BlackForest, AtlasBiomeSet.Meadows, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest, 1, "spawn rows", 1, 3),
                new AtlasCreature("Greydwarf_Elite", "$enemy_greydwarfbrute", "Грейдворф-дикарь", AtlasFaction.ForestMonsters, "", false, "", "", 150.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] { CI("Greydwarf_elite_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "TrophyGreydwarfBrute", AtlasBiomeSet.BlackForest, AtlasBiomeSet.Meadows, AtlasBiomeSet.BlackForest, 1, "spawn rows", 1, 3),
                new AtlasCreature("Greydwarf_Frozen", "$enemy_greydwarf", "Грейдворф", AtlasFaction.DeepNorth, "", false, "", "", 100.0f, 5.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, true, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("Greydwarf_attack_frozen", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_throw_frozen", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGreydwarf", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "spawn rows", 1, 3),
                new AtlasCreature("Greydwarf_Shaman", "$enemy_greydwarfshaman", "Грейдворф-шаман", AtlasFaction.ForestMonsters, "", false, "", "", 60.0f, 5.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("Greydwarf_shaman_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_shaman_heal", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGreydwarfShaman", AtlasBiomeSet.BlackForest, AtlasBiomeSet.Meadows, AtlasBiomeSet.BlackForest, 1, "spawn rows", 1, 3),
                new AtlasCreature("Greydwarf_Shaman_Frozen", "$enemy_greydwarfshaman", "Грейдворф-шаман", AtlasFaction.DeepNorth, "", false, "", "", 120.0f, 5.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("Greydwarf_shaman_attack_frozen", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_attack_frozen", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Greydwarf_shaman_heal_frozen", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyGreydwarfShaman", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "spawn rows", 1, 3),
                new AtlasCreature("Greyling", "$enemy_greyling", "Грейлинг", AtlasFaction.ForestMonsters, "", false, "", "", 20.0f, 5.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, true, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] { CI("Greyling_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "", AtlasBiomeSet.Meadows, AtlasBiomeSet.None, AtlasBiomeSet.None, 0, "spawn rows", 1, 1),
                new AtlasCreature("Altarex_LivingCompanion_v1", "Напарник", "Напарник", AtlasFaction.Players, "", false, "", "", 75.0f, 1.6f, 7.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 50.0f, 9999.0f, 0.0f, false, false, true, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Hare", "$enemy_hare", "Заяц", AtlasFaction.AnimalsVeg, "", false, "", "", 10.0f, 1.0f, 7.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 25.0f, 15.0f, 0.0f, true, true, true, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "TrophyHare", AtlasBiomeSet.Mistlands, AtlasBiomeSet.None, AtlasBiomeSet.None, 5, "spawn rows", 1, 3),
                new AtlasCreature("Hatchling", "$enemy_drake", "Дракон", AtlasFaction.MountainMonsters, "", false, "", "", 100.0f, 5.0f, 3.0f, true, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 40.0f, 9999.0f, 30.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] { CI("hatchling_spit_cold", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "TrophyHatchling", AtlasBiomeSet.Mountain, AtlasBiomeSet.None, AtlasBiomeSet.Mountain, 3, "spawn rows", 1, 1),
                new AtlasCreature("Hen", "$enemy_hen", "Курица", AtlasFaction.ForestMonsters, "chicken", false, "", "", 10.0f, 3.0f, 6.0f, false, true, true, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 20.0f, 20.0f, 6.0f, true, true, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] { CI("boar_base_attack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Hive", "$enemy_hive", "[enemy_hive]", AtlasFaction.Boss, "", true, "boss_hive", "defeated_hive", 10000.0f, 0.0f, 0.0f, false, true, false, false, new AtlasResist(AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.VeryResistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryResistant, AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Normal), 50.0f, 9999.0f, 9999.0f, false, false, true, 0.0f, true, true, false, false, new AtlasCreatureItem[] {
CI("hive_attack_aoe", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("hive_attack_punch", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("hive_attack_throw", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("hive_attack_ranged", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophySeekerQueen", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("JotunWarrior", "$enemy_jotun_warrior", "Криген", AtlasFaction.DeepNorth, "", false, "", "jotun_killed", 1300.0f, 2.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.VeryResistant, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Ignore), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("JotunHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale2", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale3", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale4", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale5", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale6", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale7", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale8", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunWarrior2HSword_attack_slash", AtlasLoadoutSlot.Set, "2 Handed Sword", 0, 1.0f),
CI("JotunWarrior2HSword_attack_dodge", AtlasLoadoutSlot.Set, "2 Handed Sword", 0, 1.0f),
CI("JotunWarrior2HSword_attack_cleave", AtlasLoadoutSlot.Set, "2 Handed Sword", 0, 1.0f),
CI("JotunWarrior2HSword_attack_charge", AtlasLoadoutSlot.Set, "2 Handed Sword", 0, 1.0f),
CI("JotunWarrior2HAxe_attack_slash", AtlasLoadoutSlot.Set, "2 Handed Axe", 1, 1.0f),
CI("JotunWarrior2HAxe_attack_dodge", AtlasLoadoutSlot.Set, "2 Handed Axe", 1, 1.0f),
CI("JotunWarrior2HAxe_attack_cleave", AtlasLoadoutSlot.Set, "2 Handed Axe", 1, 1.0f),
CI("JotunWarrior2HAxe_attack_charge", AtlasLoadoutSlot.Set, "2 Handed Axe", 1, 1.0f)
}, "TrophyJotunWarrior", AtlasBiomeSet.None, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Swamp | AtlasBiomeSet.Mountain | AtlasBiomeSet.Plains | AtlasBiomeSet.Mistlands | AtlasBiomeSet.AshLands | AtlasBiomeSet.DeepNorth | AtlasBiomeSet.Ocean, AtlasBiomeSet.DeepNorth, 7, "location spawners", 1, 3),
                new AtlasCreature("JotunWarriorDualWield", "$enemy_jotun_warrior", "Криген", AtlasFaction.DeepNorth, "", false, "", "jotun_killed", 1300.0f, 2.0f, 4.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.VeryResistant, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Ignore), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("JotunHairMale", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale2", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale3", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale4", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale5", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale6", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale7", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunHairMale8", AtlasLoadoutSlot.RandomShield, "", -1, 1.0f),
CI("JotunWarrior1HAxe_attack_dodger", AtlasLoadoutSlot.Set, "1 Handed Axe", 0, 1.0f),
CI("JotunWarrior1HAxe_attack_slashdw", AtlasLoadoutSlot.Set, "1 Handed Axe", 0, 1.0f),
CI("JotunWarrior1HAxe_attack_slash", AtlasLoadoutSlot.Set, "1 Handed Axe", 0, 1.0f),
CI("JotunWarrior1HAxe_attack_dodge", AtlasLoadoutSlot.Set, "1 Handed Axe", 0, 1.0f),
CI("JotunWarrior1HAxe_attack_cleave", AtlasLoadoutSlot.Set, "1 Handed Axe", 0, 1.0f)
}, "TrophyJotunWarrior", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.DeepNorth, 7, "location spawners", 1, 3),
                new AtlasCreature("JotunWitch", "$enemy_jotun_witch", "Хексен", AtlasFaction.DeepNorth, "", false, "", "jotun_killed", 800.0f, 1.5f, 4.0f, true, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.VeryResistant, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("JotunWitch_attack_magicblast", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("JotunWitch_attack_lightningbolt", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("JotunWitch_attack_dodge", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("JotunWitch_attack_dodge2", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("JotunWitch_attack_dodge_down", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("JotunWitch_attack_dodge_up", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyJotunWitch", AtlasBiomeSet.None, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Swamp | AtlasBiomeSet.Mountain | AtlasBiomeSet.Plains | AtlasBiomeSet.Mistlands | AtlasBiomeSet.AshLands | AtlasBiomeSet.DeepNorth | AtlasBiomeSet.Ocean, AtlasBiomeSet.DeepNorth, 7, "location spawners", 1, 3),
                new AtlasCreature("Leech", "$enemy_leech", "Пиявка", AtlasFaction.Undead, "", false, "", "", 60.0f, 5.0f, 2.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, false, 0.0f, false, false, false, false, new AtlasCreatureItem[] { CI("Leech_BiteAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "TrophyLeech", AtlasBiomeSet.Swamp, AtlasBiomeSet.None, AtlasBiomeSet.None, 2, "spawn rows", 1, 3),
                new AtlasCreature("Leech_cave", "$enemy_leech", "Пиявка", AtlasFaction.Undead, "", false, "", "", 60.0f, 5.0f, 2.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 30.0f, 9999.0f, 20.0f, false, false, false, 0.0f, false, false, false, false, new AtlasCreatureItem[] { CI("Leech_BiteAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "TrophyLeech", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Lox", "$enemy_lox", "Быкоящер", AtlasFaction.PlainsMonsters, "lox", false, "", "", 1000.0f, 2.0f, 7.0f, false, true, true, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 25.0f, 15.0f, 6.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("lox_bite", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("lox_stomp", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyLox", AtlasBiomeSet.Plains, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "spawn rows", 1, 1),
                new AtlasCreature("Lox_Calf", "$enemy_loxcalf", "Детеныш быкоящера", AtlasFaction.PlainsMonsters, "lox", false, "", "", 100.0f, 2.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 15.0f, 15.0f, 0.0f, false, false, true, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 4, "variant of Lox", 0, 0),
                new AtlasCreature("Mistile", "$enemy_mistile", "Красный огонек", AtlasFaction.Dverger, "", false, "", "", 1.0f, 4.0f, 4.0f, true, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 30.0f, 20.0f, false, false, true, 0.0f, false, false, false, false, new AtlasCreatureItem[] { CI("Mistile_kamikaze", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Moose", "$enemy_moose", "Лось", AtlasFaction.DeepNorth, "moose", false, "", "", 1000.0f, 2.22f, 12.6f, false, true, true, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 25.0f, 15.0f, 6.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("moose_horns", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("moose_hooves", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("moose_horns_sweep", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyMoose", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "spawn rows", 1, 3),
                new AtlasCreature("Moose_calf", "$enemy_moosecalf", "Лосенок", AtlasFaction.DeepNorth, "moose", false, "", "", 1000.0f, 2.22f, 12.6f, false, true, false, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 15.0f, 15.0f, 0.0f, false, false, true, 0.0f, false, false, false, false, new AtlasCreatureItem[] { CI("moose_horns", AtlasLoadoutSlot.Default, "", -1, 1.0f), CI("moose_hooves", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "variant of Moose", 0, 0),
                new AtlasCreature("Moose_spiritcaller", "$spiritcaller_moose", "", AtlasFaction.Players, "", false, "", "", 1100.0f, 2.22f, 12.6f, false, true, true, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 15.0f, 40.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("spiritmoose_hooves", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("spiritmoose_horns", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("spiritmoose_horns_sweep", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Morgen", "$enemy_morgen", "Морген", AtlasFaction.Demon, "", false, "", "", 1600.0f, 3.0f, 8.6f, false, false, false, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Normal), 30.0f, 9999.0f, 30.0f, false, false, true, 0.0f, true, true, false, false, new AtlasCreatureItem[] {
CI("Morgen_bite", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_roll_right", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_roll_left", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_1", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_2", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_3", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_4", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_bodyslam", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyMorgen", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.AshLands, 6, "location spawners", 1, 3),
                new AtlasCreature("Morgen_NonSleeping", "$enemy_morgen", "Морген", AtlasFaction.Demon, "", false, "", "", 1600.0f, 3.0f, 8.6f, false, false, false, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Normal), 30.0f, 9999.0f, 30.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("Morgen_bite", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_roll_right", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_roll_left", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_1", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_2", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_3", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_swipe_4", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("Morgen_bodyslam", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophyMorgen", AtlasBiomeSet.AshLands, AtlasBiomeSet.None, AtlasBiomeSet.None, 6, "spawn rows", 1, 1),
                new AtlasCreature("Neck", "$enemy_neck", "Никс", AtlasFaction.ForestMonsters, "", false, "", "", 5.0f, 5.0f, 5.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Resistant, AtlasModifier.Immune), 20.0f, 20.0f, 6.0f, true, true, false, 0.0f, true, false, false, false, new AtlasCreatureItem[] { CI("Neck_BiteAttack", AtlasLoadoutSlot.Default, "", -1, 1.0f) }, "TrophyNeck", AtlasBiomeSet.Meadows, AtlasBiomeSet.None, AtlasBiomeSet.None, 0, "spawn rows", 1, 3),
                new AtlasCreature("Player", "Human", "Human", AtlasFaction.Players, "", false, "", "", 100.0f, 1.6f, 7.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Immune, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 0.0f, 0.0f, 0.0f, false, false, false, 0.0f, false, false, false, false, new AtlasCreatureItem[] {
CI("Torch", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("ArmorRagsChest", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none", 0, 0),
                new AtlasCreature("Seal", "$enemy_seal", "Тюлень", AtlasFaction.DeepNorth, "", false, "", "", 400.0f, 2.0f, 3.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Weak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 1.0f, 2.0f, 0.0f, true, true, false, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "TrophySeal", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "spawn rows", 1, 3),
                new AtlasCreature("Seal_Pup", "$enemy_seal_baby", "Детеныш тюленя", AtlasFaction.DeepNorth, "", false, "", "", 200.0f, 0.5f, 1.0f, false, true, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 1.0f, 2.0f, 0.0f, true, true, true, 0.0f, false, false, false, false, Array.Empty<AtlasCreatureItem>(), "", AtlasBiomeSet.DeepNorth, AtlasBiomeSet.None, AtlasBiomeSet.None, 7, "spawn rows", 1, 1),
                new AtlasCreature("Seeker", "$enemy_seeker", "Искатель", AtlasFaction.MistlandsMonsters, "", false, "", "", 200.0f, 5.0f, 6.0f, false, true, false, false, new AtlasResist(AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Resistant, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune), 30.0f, 9999.0f, 30.0f, false, false, true, 0.0f, true, false, false, false, new AtlasCreatureItem[] {
CI("seeker_takeoff", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_land", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_pincers", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_claw_left", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_claw_right", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_groundslam", AtlasLoadoutSlot.Default, "", -1, 1.0f),
CI("seeker_groundslam_flying", AtlasLoadoutSlot.Default, "", -1, 1.0f)
}, "TrophySeeker", AtlasBiomeSet.Mistlands, AtlasBiomeSet.Meadows | AtlasBiomeSet.BlackForest | AtlasBiomeSet.Swamp | AtlasBiomeSet.Mountain | AtlasBiomeSet.Plains, AtlasBiomeSet.Mistlands, 5, "spawn rows", 1, 3)
            };
        }
    }
}
