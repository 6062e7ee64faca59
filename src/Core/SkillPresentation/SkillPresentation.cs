/*
 * Maps the game's numeric skill types to display names in Russian and English, and turns one
 * skill's level data into strings ready to show. SkillUiNames.All is a fixed table of SkillName
 * records, and TryFind picks one by type number. A SkillUiRow pairs that name with the levels read
 * once from a SkillLevelView. Every number is formatted with the invariant culture, so digits and
 * the decimal point do not change with the player's locale.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Altarex.Valheim.LivingCompanion.Core.SkillPresentation;

/// <summary>
/// Player-facing skill names. The native Valheim name is carried beside the
/// text key so the companion can still answer when a translation is absent.
/// </summary>
public readonly struct SkillName
{
    public readonly int Type;
    public readonly string NativeName;
    public readonly string Key;
    public readonly string Russian;
    public readonly string English;

    public SkillName(int type, string nativeName, string key, string russian,
                     string english)
    {
        Type = type;
        NativeName = nativeName;
        Key = key;
        Russian = russian;
        English = english;
    }
}

public static class SkillUiNames
{
    /// <summary>
    /// Scans All in order and returns the first entry whose Type equals the argument. The type
    /// numbers have gaps (1–14, then 100–108 and 110), so an entry's position in All does not
    /// follow its type. On no match, name is default, whose strings are all null, and the result is
    /// false.
    /// </summary>
    public static bool TryFind(int type, out SkillName name)
    {
        foreach (var candidate in All)
        {
            if (candidate.Type == type)
            {
                name = candidate;
                return true;
            }
        }
        name = default;
        return false;
    }

    public static readonly ReadOnlyCollection<SkillName> All = Array.AsReadOnly(new[]
    {
        new SkillName(1, "Swords", "skills.name.swords", "Мечи", "Swords"),
        new SkillName(2, "Knives", "skills.name.knives", "Ножи", "Knives"),
        new SkillName(3, "Clubs", "skills.name.clubs", "Дубины", "Clubs"),
        new SkillName(4, "Polearms", "skills.name.polearms", "Древковое оружие", "Polearms"),
        new SkillName(5, "Spears", "skills.name.spears", "Копья", "Spears"),
        new SkillName(6, "Blocking", "skills.name.blocking", "Блокирование", "Blocking"),
        new SkillName(7, "Axes", "skills.name.axes", "Топоры", "Axes"),
        new SkillName(8, "Bows", "skills.name.bows", "Луки", "Bows"),
        new SkillName(9, "ElementalMagic", "skills.name.elemental_magic", "Стихийная магия", "Elemental magic"),
        new SkillName(10, "BloodMagic", "skills.name.blood_magic", "Магия крови", "Blood magic"),
        new SkillName(11, "Unarmed", "skills.name.unarmed", "Без оружия", "Unarmed"),
        new SkillName(12, "Pickaxes", "skills.name.pickaxes", "Кирки", "Pickaxes"),
        new SkillName(13, "WoodCutting", "skills.name.wood_cutting", "Рубка деревьев", "Wood cutting"),
        new SkillName(14, "Crossbows", "skills.name.crossbows", "Арбалеты", "Crossbows"),
        new SkillName(100, "Jump", "skills.name.jump", "Прыжки", "Jumping"),
        new SkillName(101, "Sneak", "skills.name.sneak", "Скрытность", "Sneaking"),
        new SkillName(102, "Run", "skills.name.run", "Бег", "Running"),
        new SkillName(103, "Swim", "skills.name.swim", "Плавание", "Swimming"),
        new SkillName(104, "Fishing", "skills.name.fishing", "Рыбалка", "Fishing"),
        new SkillName(105, "Cooking", "skills.name.cooking", "Кулинария", "Cooking"),
        new SkillName(106, "Farming", "skills.name.farming", "Земледелие", "Farming"),
        new SkillName(107, "Crafting", "skills.name.crafting", "Изготовление", "Crafting"),
        new SkillName(108, "Dodge", "skills.name.dodge", "Уклонение", "Dodging"),
        new SkillName(110, "Ride", "skills.name.ride", "Верховая езда", "Riding"),
    });
}

/// <summary>
/// One detached row of the player's skills: base level, effective level with
/// temporary modifiers, progress toward the next level, and whether the skill
/// has an earned record.
/// </summary>
public readonly struct SkillUiRow
{
    public readonly SkillName Name;
    public readonly float BaseLevel;
    public readonly float EffectiveLevel;
    public readonly float Progress;
    public readonly bool Earned;

    /// <summary>
    /// The game caps a skill value at 100.
    /// </summary>
    public bool Capped => BaseLevel >= 100f;
    /// <summary>
    /// Floors the base level before comparing. With base 23.7, an effective level of 23 gives
    /// false, while an effective level of 28 gives true.
    /// </summary>
    public bool HasEffectiveModifier => EffectiveLevel != Math.Floor(BaseLevel);
    /// <summary>
    /// Floors rather than rounds, so a base level of 23.9 shows as "23", matching the floored value
    /// used by HasEffectiveModifier.
    /// </summary>
    public string LevelText => Math.Floor(BaseLevel).ToString("0",
                                                             System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike LevelText, this does not floor: the "0" format rounds to the nearest whole number, so
    /// an effective level of 27.6 shows as "28".
    /// </summary>
    public string EffectiveText => EffectiveLevel.ToString("0",
                                                           System.Globalization.CultureInfo.InvariantCulture);
    public string PercentText
    {
        get
        {
            // Treats Progress as a fraction of one and truncates to one decimal place of a
            // percent. A progress of 0.4567 becomes floor(456.7) / 10 = 45.6. A progress of 0.5
            // becomes 50, which the "0.#" format prints as "50" with no trailing ".0".
            var percent = Math.Floor(Progress * 1000.0) / 10.0;
            return percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads each value from the view once at construction. The row keeps those numbers and does
    /// not follow later changes to the view.
    /// </summary>
    internal SkillUiRow(SkillName name,
                        Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillLevelView actual)
    {
        Name = name;
        BaseLevel = actual.BaseLevel;
        EffectiveLevel = actual.EffectiveLevel;
        Progress = actual.LevelPercentage;
        Earned = actual.HasEarnedRecord;
    }
}
