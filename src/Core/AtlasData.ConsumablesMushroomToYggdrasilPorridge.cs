/*
 * Supplies fixed catalogue rows for consumable items, plus the creature list, to the rest of the
 * partial AtlasData class. Consumables2 and Consumables3 each build and return a new array of
 * AtlasItem entries whose constructor arguments are written out by position. BuildCreatures
 * collects five creature arrays and passes them through Join. No method here reads or writes
 * shared state, and each one rebuilds its result on every call. Across both consumable methods the
 * entries run in ascending order of their first string, from MushroomJotunPuffs to WolfMeatSkewer
 * and then YggdrasilPorridge in Consumables3.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static partial class AtlasData
    {
        /// <summary>
        /// Builds forty consumable entries. Several argument groups are the same in every row:
        /// AtlasItemType.Consumable, AtlasSkill.Swords, two D calls with eleven zeros each, the
        /// block from 50f to 1f, System.Array.Empty&lt;AtlasModPair&gt;(), and the tail from 0f,
        /// 0f, false to 2f, 0f, 2f. Array.Empty returns one cached zero-length instance, so no row
        /// allocates its own empty array. Only two rows, Pukeberries and RottenMeat, put a
        /// non-empty string ("Puke") in the last of the four string slots. Both of them also pass
        /// zero for all three floats that follow it.
        /// </summary>
        private static AtlasItem[] Consumables2()
        {
            // Each row whose AtlasObtain value contains Craft passes a non-negative int just
            // before that value, from 0 for QueensJam up to 7 for SealSoup and SmokedMooseMeat.
            // Every row without Craft, whether Loot-only or None, passes -1 there. For example,
            // OnionSoup has Craft | Loot with 2, while Onion has Loot with -1. Flags are combined
            // with bitwise OR, as in the four Craft | Loot rows. Six Loot-only rows pass an
            // identical A("swing_axe", ...) call: the four wild mushrooms, RoyalJelly and
            // Vineberry. The other thirty-four rows pass null in that slot. Only ShocklateSmoothie
            // and SparklingShroomshake set the first boolean to true.
            return new AtlasItem[]
            {
                new AtlasItem(
                    "MushroomJotunPuffs", "$item_jotunpuffs", "Гриб Йотунов",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    25f, 25f, 0f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "MushroomMagecap", "$item_magecap", "Волшебный гриб",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    25f, 25f, 25f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "MushroomOmelette", "$item_mushroomomelette", "Омлет с грибами",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 4, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    28f, 85f, 0f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "MushroomSmokePuff", "$item_smokepuff", "Дымчатый гриб",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    15f, 15f, 0f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "MushroomYellow", "$item_mushroomyellow", "Желтый гриб",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    10f, 30f, 0f, 600f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "NeckTailGrilled", "$item_necktailgrilled", "Жареный хвост никса",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    25f, 8f, 0f, 1200f, 2f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Oat", "$item_oat", "Овсяная крупа",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    33f, 33f, 0f, 1800f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "OatMilk", "$item_oatmilk", "Овсяное молоко",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    37f, 110f, 0f, 1500f, 5f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "OatmealLingonberryJam", "$item_oatmeallingonberryjam", "Овсянка",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    39f, 115f, 85f, 1800f, 5f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Onion", "$item_onion", "Лук",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.3f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    13f, 40f, 0f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "OnionSoup", "$item_onionsoup", "Луковый суп",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 2, AtlasObtain.Craft | AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    20f, 60f, 0f, 1200f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "OvenPancake", "$item_ovenpancake", "Запеченный блин",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    37f, 18f, 105f, 1800f, 5f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Pancakes", "$item_pancakes", "Блины",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    39f, 115f, 0f, 1800f, 5f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "PiquantPie", "$item_piquantpie", "Пряный пирог",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    105f, 35f, 0f, 1800f, 6f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Poteitr", "$item_poteitr", "Картофэйтр",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    35f, 35f, 35f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Pukeberries", "$item_pukeberries", "Тошника",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "Puke",
                    0f, 0f, 0f, 600f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "PulledBear", "$item_pulledbear", "Рваная медвежатина",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 1, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    37f, 16f, 0f, 1800f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "QueensJam", "$item_queensjam", "Королевский джем",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 0, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    14f, 40f, 0f, 1200f, 2f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Raspberry", "$item_raspberries", "Малина",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    7f, 20f, 0f, 600f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "RoastedCrustPie", "$item_roastedcrustpie", "Пирог с поджаристой коркой",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    34f, 100f, 0f, 1800f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "RottenMeat", "$item_meat_rotten", "Гнилое мясо",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "Puke",
                    0f, 0f, 0f, 600f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "RoyalJelly", "$item_royaljelly", "Маточное молочко",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    15f, 15f, 0f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "Salad", "$item_salad", "Салат",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 4, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    26f, 80f, 0f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Sausages", "$item_sausages", "Колбаски",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, 1, AtlasObtain.Craft | AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    55f, 18f, 0f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "ScorchingMedley", "$item_scorchingmedley", "Обжигающий салат",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 6, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    32f, 95f, 0f, 1500f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SealSoup", "$item_sealsoup", "Суп из тюленьего мяса",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 7, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    110f, 37f, 0f, 1800f, 7f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SeekerAspic", "$item_seekeraspic", "Холодец из искателя",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    28f, 14f, 85f, 1800f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SerpentMeatCooked", "$item_serpentmeatcooked", "Приготовленное мясо змея",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 10f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    70f, 23f, 0f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SerpentStew", "$item_serpentstew", "Рагу из змея",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 3, AtlasObtain.Craft | AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    80f, 26f, 0f, 1800f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "ShocklateSmoothie", "$item_shocklatesmoothie", "Немытая Мэри",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 2, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    16f, 50f, 0f, 1200f, 1f, true,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SizzlingBerryBroth", "$item_sizzlingberrybroth", "Шипящая похлебка из ягод",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 6, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    28f, 14f, 85f, 1500f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SmokedFish", "$item_smokedfish", "Копченая рыба",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    30f, 16f, 95f, 1500f, 5f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SmokedMooseMeat", "$item_smokedmoosemeat", "Копченое мясо лося",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 7, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    105f, 35f, 0f, 1500f, 7f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SparklingShroomshake", "$item_sparklingshroomshake", "Грибная шипучка",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 6, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    30f, 15f, 90f, 1500f, 4f, true,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "SpicyMarmalade", "$item_spicymarmalade", "Пряный мармелад",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 6, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    30f, 90f, 0f, 1500f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "TurnipStew", "$item_turnipstew", "Рагу из репы",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 1, AtlasObtain.Craft | AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    18f, 55f, 0f, 1500f, 2f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "VikingCupcake", "$item_vikingcupcake", "Сдобная булка с глазурью",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, -1, AtlasObtain.None,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    43f, 43f, 0f, 1800f, 4f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "Vineberry", "$item_vineberry", "Гроздь лозовых ягод",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.1f, -1, AtlasObtain.Loot,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    30f, 30f, 30f, 900f, 1f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    A("swing_axe", AtlasAttackType.Horizontal, 2.4f, 90f, 20f, 0f, 0f, 1f, 1f, 0, true, "", 10f, 1, 1, false),
                    null
                ),
                new AtlasItem(
                    "WolfJerky", "$item_wolfjerky", "Вяленая волчатина",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, 3, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    33f, 33f, 0f, 1800f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
                new AtlasItem(
                    "WolfMeatSkewer", "$item_wolf_skewer", "Волк на шпажке",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 0.5f, 3, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    65f, 21f, 0f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
            };
        }

        /// <summary>
        /// Returns a one-element array holding YggdrasilPorridge, which continues the name order
        /// after WolfMeatSkewer. It uses the same argument layout as Consumables2, with Craft
        /// paired with 5 and null for the attack slot. Like Consumables2, it creates a new array
        /// and a new entry on every call, so callers never share an instance through this method.
        /// </summary>
        private static AtlasItem[] Consumables3()
        {
            // The second string is not always derived from the first. Raspberry uses
            // $item_raspberries, RottenMeat uses $item_meat_rotten and WolfMeatSkewer uses
            // $item_wolf_skewer. A new row therefore needs its key typed in rather than built from
            // the first string. This row pairs $item_yggdrasilporridge with YggdrasilPorridge, and
            // its three floats 27f, 13f, 80f sit in the same positions as those of the other rows.
            return new AtlasItem[]
            {
                new AtlasItem(
                    "YggdrasilPorridge", "$item_yggdrasilporridge", "Иггдрасильская каша",
                    AtlasItemType.Consumable, AtlasSkill.Swords, 0, 1, 1f, 5, AtlasObtain.Craft,
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    D(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
                    50f, 4f, 10f, 0f, 1.5f, 0f, 10f, 1f,
                    System.Array.Empty<AtlasModPair>(), "", 0, "", "", "",
                    27f, 13f, 80f, 1500f, 3f, false,
                    0f, 0f, false, 100f, 50f, "", 2f, 0f, 2f,
                    null,
                    null
                ),
            };
        }

        /// <summary>
        /// Produces the creature catalogue by calling the five builders Creatures0 through
        /// Creatures4 and handing their arrays to Join. The result of Join is returned as is, with
        /// no filtering or sorting here. Every call runs all five builders again, just as the
        /// consumable methods rebuild their arrays.
        /// </summary>
        private static AtlasCreature[] BuildCreatures()
        {
            // C# evaluates arguments from left to right, so Creatures0 runs first and Creatures4
            // last. All five arrays exist before Join is entered. The explicit type argument fixes
            // the element type as AtlasCreature. Reordering the arguments changes the order in
            // which the arrays reach Join.
            return Join<AtlasCreature>(
                Creatures0(),
                Creatures1(),
                Creatures2(),
                Creatures3(),
                Creatures4()
            );
        }
    }
}
