/*
 * Holds the Russian and English default texts for handing items to the companion, and for the
 * reasons a hand-over is refused, rolled back or held. Register passes every row to
 * CompanionLocalization as defaults. Text and Format look a key up in the same array and pass its
 * two defaults to CompanionLocalization along with the key. Text(GiveReason) first turns the
 * reason into a key through InventoryGiveRules.Key. A key missing from the array is passed with
 * the key itself as both defaults.
 */
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class InventoryGiveTranslationDefaults
{
    /// <summary>
    /// Each row is key, Russian, English. items.give_invalid and give.reason.amountinvalid carry
    /// identical sentences under separate keys. items.gave_selected, give.rolled_back and give.held
    /// each have one {0} placeholder. The last three rows are lowercase fragments with no closing
    /// stop, unlike the other reasons.
    /// </summary>
    internal static readonly (string Key, string Russian, string English)[] Entries =
    {
        ("items.give_quantity", "Отдать количество", "Give quantity"),
        ("items.give_all", "Всё", "All"),
        ("items.give_selected", "Отдать выбранное", "Give selected"),
        ("items.give_invalid", "Укажи целое число от 1 до количества в этой ячейке.",
            "Enter a whole number from 1 to the quantity in this slot."),
        ("items.gave_selected", "Принял {0} ед. выбранного предмета. Теперь они в моём рюкзаке.",
            "I received {0} units of the selected item. They are now in my pack."),
        ("items.give_remote", "Издали твой рюкзак только виден. Отдать предмет можно при встрече: до 3 м, с прямой видимостью.",
            "From afar your pack is view-only. You can hand an item over when we meet: within 3 m and in line of sight."),
        ("give.rolled_back", "Передача отказала ({0}); оба рюкзака и сохранение напарника возвращены без потери предметов.",
            "The hand-over failed ({0}); both packs and my saved items were restored with nothing lost."),
        ("give.held", "Передача удержана для проверки ({0}); исходные снимки хранятся в памяти.",
            "The hand-over is held for review ({0}); the original snapshots are kept in memory."),
        ("give.reason.busy", "Передача уже выполняется.", "A transfer is already in progress."),
        ("give.reason.quotestale", "Предмет или количество изменились; выбери предмет заново.",
            "The item or quantity changed; select the item again."),
        ("give.reason.outofreach",
            "Подойди ко мне на 3 метра с прямой видимостью и готовым журналом вещей, чтобы отдать предмет.",
            "Come within 3 m with a clear line of sight and a ready item journal to hand an item over."),
        ("give.reason.actionbusy", "Передача недоступна во время атаки, уклонения или плавания.",
            "Handing over is unavailable during an attack, a dodge or swimming."),
        ("give.reason.amountinvalid", "Укажи целое число от 1 до количества в этой ячейке.",
            "Enter a whole number from 1 to the quantity in this slot."),
        ("give.reason.questitem", "Квестовые предметы передать нельзя.",
            "Quest items cannot be handed over."),
        ("give.reason.equippedwholestack",
            "Предмет надет или в руках: сними его, тогда отдам. Часть стека отдать можно.",
            "That item is worn or held: take it off first. A part of a stack can be given."),
        ("give.reason.invaliditem", "Этот предмет нельзя передать: игра не принимает его данные.",
            "This item cannot be handed over: the game does not accept its data."),
        ("give.reason.npcweight", "Мой рюкзак станет слишком тяжёлым для такого количества. Отдай меньше.",
            "My pack would become too heavy for that quantity. Give less."),
        ("give.reason.npcnoroom", "В моём рюкзаке нет места для всего количества, либо стеки с разными данными не объединить.",
            "My pack has no room for the whole quantity, or stacks with different data cannot be merged."),
        ("give.reason.savedmismatch", "Сохранённые вещи напарника требуют сверки; передача не начата.",
            "My saved items need reconciliation; the transfer did not start."),
        ("give.reason.trialfailed", "Пробная передача отказала; предметы остались на местах.",
            "The trial transfer was refused; the items stay where they are."),
        ("give.reason.changedduringcheck", "Вещи изменились во время проверки; ничего не передано.",
            "Items changed during the check; nothing was handed over."),
        ("give.reason.evidenceunavailable", "Не удалось снять точный снимок вещей.",
            "An exact snapshot of the items could not be taken."),
        ("give.reason.liveendpointsdiffer", "рюкзаки отличаются от пробной передачи",
            "the packs differ from the trial transfer"),
        ("give.reason.npcsavenotacknowledged", "сохранение моих вещей не подтвердилось",
            "saving my items was not acknowledged"),
        ("give.reason.callbackchangedgameplay", "игра изменила переданные данные",
            "the game changed the transferred data")
    };

    /// <summary>
    /// Find does a linear scan of Entries for the key. CompanionLocalization.Text then receives the
    /// key plus the two defaults that were found, or the key twice when nothing matched.
    /// </summary>
    internal static string Text(string key)
    {
        (string russian, string english) = Find(key);
        return CompanionLocalization.Text(key, russian, english);
    }

    /// <summary>
    /// If the key that InventoryGiveRules.Key returns for this reason has no row here, the key
    /// string itself becomes both defaults.
    /// </summary>
    internal static string Text(GiveReason reason) => Text(InventoryGiveRules.Key(reason));

    /// <summary>
    /// Same lookup as Text. The args go on to CompanionLocalization.Format together with both
    /// defaults.
    /// </summary>
    internal static string Format(string key, params object[] args)
    {
        (string russian, string english) = Find(key);
        return CompanionLocalization.Format(key, russian, english, args);
    }

    /// <summary>
    /// The count is turned into text with the invariant culture before formatting, so 12 reaches
    /// the {0} slot as "12" whatever the current culture is.
    /// </summary>
    internal static string Gave(int units) =>
        Format("items.gave_selected", units.ToString(CultureInfo.InvariantCulture));

    internal static void Register()
    {
        // Rows are registered in array order, one RegisterDefaults call per row.
        foreach ((string key, string russian, string english) in Entries)
        {
            CompanionLocalization.RegisterDefaults(key, russian, english);
        }
    }

    /// <summary>
    /// Keys are compared with == (ordinal), and the first matching row wins. With no match, the key
    /// is returned in both positions so callers still get non-empty defaults.
    /// </summary>
    private static (string Russian, string English) Find(string key)
    {
        foreach ((string entryKey, string russian, string english) in Entries)
        {
            if (entryKey == key)
            {
                return (russian, english);
            }
        }

        return (key, key);
    }
}
