/*
 * Builds the paged item picker. Build merges four name sources in a fixed group order, drops
 * invalid and repeated names, and stops at MaximumItems in total. The page helpers count pages,
 * clamp a page number and step around them in a ring. Page splits one page into display lines by
 * group and row width. Caption gives a localization key plus Russian and English fallback texts
 * for each group. PageOf and Page expect the list returned by Build, and callers should pass the
 * same pageSize to every helper so page numbers agree.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Композиция страницы подбора предметов для действий компаньона.
    // Чистая часть: порядок групп, страницы и строки.
    public static class UiCraftPickerModel
    {
        public const int PageSize = 6;
        public const int PerRow = 3;
        /// <summary>
        /// This cap covers all groups together, so a long early group can crowd out later ones.
        /// </summary>
        public const int MaximumItems = 48;
        public const int MaximumPrefabCharacters = 128;

        // Имя префаба: только буквы, цифры, '_' и '-', не длиннее предела.
        public static bool Valid(string prefab)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            if (string.IsNullOrEmpty(prefab) || prefab.Length > MaximumPrefabCharacters)
            {
                return false;
            }
            foreach (char character in prefab)
            {
                if (!char.IsLetterOrDigit(character) && character != '_' && character != '-')
                {
                    return false;
                }
            }
            return true;
        }

        // Группы идут по порядку; повторы и недопустимые имена отбрасываются,
        // всего не больше MaximumItems.
        public static List<UiCraftPick> Build(
            IEnumerable<string>? proposed,
            IEnumerable<string>? worn,
            IEnumerable<string>? allowed,
            IEnumerable<string>? basic)
        {
            var result = new List<UiCraftPick>();
            // Ordinal matching keeps "Sword" and "sword" as separate entries. A name already taken
            // by an earlier group is skipped in later ones, so it keeps the earlier group.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Add(proposed, UiCraftPickGroup.Proposed);
            Add(worn, UiCraftPickGroup.Worn);
            Add(allowed, UiCraftPickGroup.Allowed);
            Add(basic, UiCraftPickGroup.Basic);
            return result;

            // The local function shares result and seen with Build. The order of the four calls
            // above is the order the groups appear in.
            void Add(IEnumerable<string>? items, UiCraftPickGroup group)
            {
                if (items == null)
                {
                    return;
                }
                foreach (string item in items)
                {
                    // This check runs before each item, so once the list is full every remaining
                    // group returns at once.
                    if (result.Count >= MaximumItems)
                    {
                        return;
                    }
                    // Valid is checked first, so rejected names never enter the seen set.
                    if (Valid(item) && seen.Add(item))
                    {
                        result.Add(new UiCraftPick(item, group));
                    }
                }
            }
        }

        public static int PageCount(int items, int pageSize = PageSize)
        {
            // Ceiling division; a pageSize of 0 or less is treated as 1. For example, 13 items at
            // 6 per page give 3 pages. Zero items still count as one page, so page 0 is always
            // valid.
            return items > 0 ? (items + Math.Max(1, pageSize) - 1) / Math.Max(1, pageSize) : 1;
        }

        public static int ClampPage(int page, int items, int pageSize = PageSize)
        {
            // For example, with 13 items page -5 becomes 0 and page 99 becomes 2.
            return Math.Max(0, Math.Min(page, PageCount(items, pageSize) - 1));
        }

        // Кольцо: за последней страницей снова первая, и наоборот.
        public static int Step(int page, int delta, int items, int pageSize = PageSize)
        {
            int count = PageCount(items, pageSize);
            // The page is clamped before the step. C# '%' keeps the sign, so a negative result is
            // wrapped. With 3 pages: page 0 and delta -1 gives -1, which wraps to 2; page 2 and
            // delta +1 gives 0.
            int next = (ClampPage(page, items, pageSize) + delta) % count;
            return next >= 0 ? next : next + count;
        }

        public static int PageOf(IReadOnlyList<UiCraftPick>? list, string prefab, int pageSize = PageSize)
        {
            if (list == null || prefab == null)
            {
                return 0;
            }
            for (int index = 0; index < list.Count; index++)
            {
                if (string.Equals(list[index].Prefab, prefab, StringComparison.Ordinal))
                {
                    // Index 7 with 6 items per page is page 1. A prefab that is not found also
                    // returns 0, the same as one found on the first page.
                    return index / Math.Max(1, pageSize);
                }
            }
            return 0;
        }

        // Строки страницы: предметы одной группы, не больше perRow в строке.
        // Флаг Continued — группа продолжается с прошлой страницы.
        public static List<UiCraftPickLine> Page(
            IReadOnlyList<UiCraftPick>? list,
            int page,
            int pageSize = PageSize,
            int perRow = PerRow)
        {
            var result = new List<UiCraftPickLine>();
            if (list == null || list.Count == 0)
            {
                return result;
            }
            pageSize = Math.Max(1, pageSize);
            perRow = Math.Max(1, perRow);
            page = ClampPage(page, list.Count, pageSize);
            int start = page * pageSize;
            int end = Math.Min(list.Count, start + pageSize);
            UiCraftPickLine? current = null;
            for (int index = start; index < end; index++)
            {
                UiCraftPick entry = list[index];
                bool newGroup = current == null || current.Group != entry.Group;
                // A new line starts when the group changes or the current line already holds
                // perRow items. With 4 Worn then 2 Allowed and perRow 3, the lines are Worn(3)
                // with a caption, Worn(1) without one, and Allowed(2) with a caption.
                if (newGroup || current!.Items.Count >= perRow)
                {
                    current = new UiCraftPickLine
                    {
                        Group = entry.Group,
                        Caption = newGroup,
                        Continued = newGroup && index == start && index > 0 && list[index - 1].Group == entry.Group,
                    };
                    result.Add(current);
                }
                // current is set on the first pass, because newGroup is true while it is null.
                current!.Items.Add(entry);
            }
            return result;
        }

        public static (string Key, string Russian, string English) Caption(UiCraftPickGroup group)
        {
            // Basic also serves as the catch-all for any other group value.
            return group switch
            {
                UiCraftPickGroup.Proposed => ("economy.pick.proposed", "Предлагаю улучшить", "Upgrade proposed"),
                UiCraftPickGroup.Worn => ("economy.pick.worn", "Надето и в руках", "Worn and held"),
                UiCraftPickGroup.Allowed => ("economy.pick.allowed", "Уже разрешено", "Already allowed"),
                _ => ("economy.pick.basic", "Простые рецепты", "Basic recipes"),
            };
        }
    }
}
