namespace Altarex.Valheim.LivingCompanion;

using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Reads item data for repair decisions; the only field it ever changes is durability.
/// </summary>
internal static class RepairItemOps
{
    // Пустого префаба не бывает на практике, но проверка дешевле и не даст обращению к null.
    internal static string Prefab(ItemDrop.ItemData item)
    {
        // Unity's bool check also treats a destroyed prefab as absent.
        if (!item.m_dropPrefab) return "";
        return item.m_dropPrefab.name;
    }

    // Изношена — только вещь с настоящей, конечной прочностью и реальным износом: снаряжение без
    // износа, данные без конечного положительного максимума и абсолютно целая вещь сюда не попадают.
    internal static bool Worn(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_useDurability && RepairRules.Finite(item.m_durability) && RepairRules.Finite(item.GetMaxDurability()) && item.GetMaxDurability() > 0 && item.m_durability < item.GetMaxDurability();

    // Класс — по типу и урону: инструмент — свой тип или урон рубки или кирки, щит — свой тип,
    // броня — один из пяти типов одежды, оружие — одноручное, двуручное, лук и факел, остальное — прочее.
    internal static RepairKind KindOf(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        HitData.DamageTypes damage = item.GetDamage();
        // Checked first, so a weapon-typed item with chop or pickaxe damage counts as a tool.
        if (type == ItemDrop.ItemData.ItemType.Tool || damage.m_chop > 0 || damage.m_pickaxe > 0) return RepairKind.Tool;
        if (type == ItemDrop.ItemData.ItemType.Shield) return RepairKind.Shield;
        if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Hands) return RepairKind.Armor;
        if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Torch) return RepairKind.Weapon;
        return RepairKind.Other;
    }

    // Снимок данных для правила; рецепт приходит функцией, потому что его находят в другом классе.
    internal static RepairItemFacts Describe(ItemDrop.ItemData item, Func<ItemDrop.ItemData, Recipe> recipeOf, int worldLevel, bool requiredByTask)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        // Only repairable items look up a recipe; others report no stations and level 0.
        Recipe recipe = shared.m_canBeReparied ? recipeOf(item) : null;
        // Станция ремонта и станция изготовления берутся из рецепта по отдельности.
        string station = recipe != null && recipe.m_repairStation ? recipe.m_repairStation.m_name : "";
        string crafting = recipe != null && recipe.m_craftingStation ? recipe.m_craftingStation.m_name : "";
        // The key is prefab:quality:x,y, so two same-quality items of one prefab differ only by
        // slot. The next-to-last flag is true when the item's world level is below worldLevel.
        return new RepairItemFacts(Prefab(item) + ":" + item.m_quality + ":" + item.m_gridPos.x + "," + item.m_gridPos.y, shared.m_name, KindOf(item), shared.m_useDurability, shared.m_canBeReparied, shared.m_questItem, item.m_durability, item.GetMaxDurability(), recipe != null, station, crafting, recipe != null ? recipe.m_minStationLevel : 0, item.m_worldLevel < worldLevel, requiredByTask);
    }

    // Отпечаток — префаб, имя, стек, качество, вариант, уровень мира, статусы, ячейка, изготовитель и
    // пользовательские данные: смена одного из них — признак, что предмет стал другим.
    internal static string Fingerprint(ItemDrop.ItemData item) => Prefab(item) + "|" + item.m_shared.m_name + "|" + item.m_stack + "|" + item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel + "|" + item.m_equipped + "|" + item.m_pickedUp + "|" + item.m_cheated + "|" + item.m_gridPos.x + "," + item.m_gridPos.y + "|" + item.m_crafterID + "|" + item.m_crafterName + "|" + string.Join(";", item.m_customData.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));

    // Прочность поднимается до максимума; все остальные поля предмета не меняются. В before — прежняя
    // прочность; ложь значит, что предмет целый, не подлежит ремонту или его данные нечитаемы.
    internal static bool Restore(ItemDrop.ItemData item, out float before)
    {
        // before is set even when false is returned, and a null item gives 0.
        before = item?.m_durability ?? 0;
        if (item?.m_shared == null || !item.m_shared.m_canBeReparied || !Worn(item)) return false;
        item.m_durability = item.GetMaxDurability();
        return true;
    }

    // Прирост навыка — доля починенной прочности относительно максимума. Нечитаемая прочность или
    // максимум, как и нулевой максимум, навыка не дают.
    internal static float CraftingSkillGain(float before, float max)
    {
        if (!RepairRules.Finite(before) || !RepairRules.Finite(max) || max <= 0) return 0;
        // Before 30 and max 120 give 0.75; durability above max is clamped to 0.
        return Math.Max(0, 1f - (before / max));
    }
}
