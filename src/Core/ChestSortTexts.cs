/*
 * Holds every chest-sorting message as a keyed pair of Russian and English text, indexes the pairs
 * once by key, and formats lookups with the invariant culture. Several entries are pipe-separated
 * word lists rather than messages: categories, skip reasons, stop reasons and rights. The helper
 * methods split these lists and pick a word by position, so the order of the words is part of the
 * contract with the enums and indices that select them. The other helpers build counted phrases,
 * using English singular and plural and Russian one, few and many forms, and cap long notes at a
 * fixed length.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Player-facing wording for sorting the chests by category.
/// </summary>
public static class ChestSortTexts
{
    /// <summary>
    /// Each entry is built from a key, the Russian text and the English text. Templates use
    /// composite-format placeholders such as {0}, so a caller must pass enough arguments for the
    /// highest placeholder, or string formatting throws. The stranded, unplaced, skipped and
    /// hover.right texts begin with a space, so they can be concatenated directly after another
    /// sentence.
    /// </summary>
    public static readonly GatherLimitTexts.Entry[] All =
    {
        new("chestsort.off",
            "Сортировка сундуков выключена в настройках.",
            "Chest sorting is switched off in the settings."),
        new("chestsort.busy",
            "Я уже работаю с сундуками. Скажи «стой», если нужно остановиться.",
            "I am already working on the chests. Say stop if you want me to quit."),
        new("chestsort.nochests",
            "Рядом с домом нет сундуков, которые мне можно разбирать. Поставь сундук у дома (не под чужим защитным столбом) и повтори.",
            "There are no chests near home that I may sort. Put a chest by the house (not under someone else's ward) and try again."),
        new("chestsort.nothing",
            "В сундуках уже порядок: переносить нечего.",
            "The chests are already tidy: nothing to move."),
        new("chestsort.start",
            "Берусь за сундуки: перемещений — {0}, сундуков в деле — {1}.",
            "Starting on the chests: {0} moves, {1} chests involved."),
        new("chestsort.start.tidy",
            "Навожу порядок внутри сундуков: {0}.",
            "Tidying inside the chests: {0}."),
        new("chestsort.done",
            "Разложил {0} по {1}.",
            "Sorted {0} across {1}."),
        new("chestsort.done.tidy",
            "Навёл порядок внутри сундуков: {0}.",
            "Tidied inside {0} chests."),
        new("chestsort.abort",
            "Остановился: {0}. Разложено {1} из {2} шт.",
            "Stopped: {0}. Sorted {1} of {2} units."),
        new("chestsort.status",
            "Разбираю сундуки: {0}{1}",
            "Sorting chests: {0}{1}"),
        new("chestsort.status.tidy",
            "навожу порядок в сундуке",
            "tidying a chest"),
        new("chestsort.cancelled",
            "Останавливаюсь: всё, что несу, верну в сундук.",
            "Stopping: whatever I carry goes back into its chest."),
        new("chestsort.restored",
            "Вернул в сундуки то, что нёс.",
            "Put back into the chests what I carried."),
        new("chestsort.stranded", " В рюкзаке осталось: {0}.", " Still in my pack: {0}."),
        new("chestsort.unplaced", " Осталось на местах: {0} шт. Повтори приказ, чтобы разложить остальное.",
            " Left in place: {0} units. Repeat the order to sort the rest."),
        new("chestsort.skipped", " Пропущено сундуков: {0}.", " Chests skipped: {0}."),
        new("chestsort.why",
            "пришла другая команда|рядом опасность|пора в укрытие|вышло время|сундук недоступен|сундук пропал|ошибка|слишком долгий проход|меня сразили",
            "another command came|danger nearby|time to take shelter|out of time|a chest became unavailable|a chest is gone|an error|the run got too long|I was felled"),
        new("chestsort.label.ok",
            "Запомнено: этот сундук — «{0}».",
            "Noted: this chest is for \"{0}\"."),
        new("chestsort.label.cleared",
            "Метка снята: этот сундук снова без категории.",
            "Label removed: this chest has no category again."),
        new("chestsort.label.nochest",
            "Не вижу сундука рядом с тобой: подойди к нему и посмотри на него.",
            "I see no chest next to you: walk up to it and look at it."),
        new("chestsort.label.refused",
            "Этот сундук мне не разобрать: {0}.",
            "I may not sort this chest: {0}."),
        new("chestsort.cats",
            "оружие|броня|инструменты|еда|ингредиенты|руда и металл|дерево и камень|кожа, ткань и трофеи|семена и посадки|зелья|прочее|для разбора",
            "weapons|armor|tools|food|ingredients|ore and metal|wood and stone|hides, cloth and trophies|seeds and plants|potions|miscellaneous|to be sorted"),
        new("chestsort.skips",
            "на нём табличка «не трогать»|им кто-то пользуется|нет доступа|чужой защитный столб|это повозка или корабль|не подходит|нет права «складывать»",
            "it has a keep-out sign|someone is using it|no access|a foreign ward protects it|it is a cart or a ship|not eligible|no Deposit right"),
        new("chestsort.note", "Сундуки: {0}", "Chests: {0}"),
        new("chestsort.auto",
            "Пока тихо, наведу порядок в сундуках у дома.",
            "While it is quiet, I will tidy the chests at home."),
        new("chestsort.hover.pad",
            "Метка сундука: {0}",
            "Chest label: {0}"),
        new("chestsort.hover.padkeys",
            "Метка сундука: {0} · следующая: {1} + {2}, предыдущая: {1} + {3}",
            "Chest label: {0} · next: {1} + {2}, back: {1} + {3}"),
        new("chestsort.hover",
            "Метка сундука: {0} [<color=yellow><b>{1}</b></color>] сменить (Shift — назад)",
            "Chest label: {0} [<color=yellow><b>{1}</b></color>] change (Shift: back)"),
        new("chestsort.hover.sign",
            "Метка с таблички: {0} (клавишей её не сменить)",
            "Label from a sign: {0} (the key cannot change it)"),
        new("chestsort.hover.none", "нет метки", "no label"),
        new("chestsort.hover.right",
            " · без приказа мне нужно право «{0}»",
            " · without an order I need the {0} right"),
        new("chestsort.rights", "складывать|брать", "Deposit|Take"),
        new("chestsort.key.nocompanion",
            "Рядом нет напарника, который запомнил бы метку.",
            "There is no companion nearby to remember the label."),
        new("chestsort.key.sign",
            "Рядом табличка «{0}»: она главнее клавиши. Поменяй или убери табличку.",
            "A sign here says \"{0}\", and the sign wins over the key. Change or remove the sign."),
        new("chestsort.key.full",
            "Меток уже {0}: больше не запомню. Сними метку с ненужного сундука.",
            "{0} labels are already saved; I cannot remember more. Clear the label of a chest you do not need."),
        new("chestsort.rights.take",
            "Чтобы разбирать этот сундук дома сам, мне нужно право «брать» из него: скажи «бери из этого сундука» или разреши его во вкладке «Правила» (поговори со мной, E). По приказу «отсортируй сундуки» право не нужно.",
            "To empty this chest at home on my own I need the Take right for it: say \"take from this chest\" or allow it in the Rules tab (talk to me, E). An order such as \"sort my chests\" needs no right."),
        new("chestsort.rights.put",
            "Чтобы класть вещи в этот сундук дома сам, мне нужно право «складывать» в него: скажи «складывай в этот сундук» или разреши его во вкладке «Правила» (поговори со мной, E). По приказу «отсортируй сундуки» право не нужно.",
            "To put things into this chest at home on my own I need the Deposit right for it: say \"store things in this chest\" or allow it in the Rules tab (talk to me, E). An order such as \"sort my chests\" needs no right."),
        new("chestsort.sortme.none",
            "В сундуке для разбора остались вещи, для которых нет сундука с меткой: {0}. Посмотри на подходящий сундук и нажми [{1}], чтобы дать ему метку, — тогда разложу.",
            "Some things in the sort chest have no labelled chest to go to: {0}. Look at a suitable chest and press [{1}] to label it, and I will sort them."),
        new("chestsort.sortme.full",
            "Сундук с меткой «{0}» заполнен или не принимает эти вещи, поэтому они остались в сундуке для разбора.",
            "The chest labelled \"{0}\" is full or does not take these items, so they stay in the sort chest."),
        new("chestsort.sortme.right",
            "Сундук с меткой «{0}» закрыт для меня: нет права «складывать». Разреши его во вкладке «Правила» (поговори со мной, E) или скажи рядом с ним «складывай в этот сундук».",
            "The chest labelled \"{0}\" is closed to me: I have no deposit right for it. Allow Deposit for it in the Rules tab (talk to me, E), or say \"store things in this chest\" next to it."),
        new("chestsort.sortme.take",
            "Сундук для разбора закрыт для меня: нет права «брать». Разреши его во вкладке «Правила» (поговори со мной, E) или скажи рядом с ним «бери из этого сундука».",
            "I may not take from the sort chest: I have no take right for it. Allow Take for it in the Rules tab (talk to me, E), or say \"take from this chest\" next to it."),
        new("chestsort.categories.invalid",
            "Файл категорий сундуков {0} не прочитан ({1}). Работают встроенные категории.",
            "The chest categories file {0} could not be read ({1}). The built-in categories stay in use."),
    };

    /// <summary>
    /// Built during static initialisation from All, with ordinal, case-sensitive keys. A duplicate
    /// key in All makes ToDictionary throw, which fails the type's initialisation, so every key in
    /// the table must be unique.
    /// </summary>
    private static readonly Dictionary<string, GatherLimitTexts.Entry> Index = All.ToDictionary(
        e => e.Key, StringComparer.Ordinal);

    /// <summary>
    /// Gives the caller the raw entry, with both languages unformatted. It returns false and a
    /// default entry when the key is unknown.
    /// </summary>
    public static bool TryGet(string key, out GatherLimitTexts.Entry entry) =>
        Index.TryGetValue(key, out entry);

    /// <summary>
    /// Formats the Russian text with the given arguments. An unknown key comes back as the key
    /// itself, unformatted, so a missing entry shows up as its key instead of throwing.
    /// </summary>
    public static string Ru(string key, params object[] args) =>
        Index.TryGetValue(key, out var e)
            ? string.Format(CultureInfo.InvariantCulture, e.Ru, args)
            : key;

    /// <summary>
    /// English counterpart of Ru, with the same fallback: En("chestsort.done", "3 stacks", "2
    /// chests") yields "Sorted 3 stacks across 2 chests.", while an unknown key returns that key.
    /// </summary>
    public static string En(string key, params object[] args) =>
        Index.TryGetValue(key, out var e)
            ? string.Format(CultureInfo.InvariantCulture, e.En, args)
            : key;

    /// <summary>
    /// The short name of a category as the chat shows it, in the player's own language.
    /// </summary>
    public static string CategoryName(ChestSortCategory category, bool english)
    {
        // The list is split again on every call. Positions follow the word order in
        // chestsort.cats, so that order has to match the category enum.
        var names = (english ? Index["chestsort.cats"].En : Index["chestsort.cats"].Ru).Split('|');
        // The enum is mapped with an offset of one: a category with value 1 takes the first word,
        // value 2 the second, and so on.
        var i = (int)category - 1;
        // A value below 1 or past the twelfth word gives "?" rather than throwing.
        return i < 0 || i >= names.Length ? "?" : names[i];
    }

    /// <summary>
    /// Turns a skip reason into its phrase through the position that SkipWord assigns to it.
    /// </summary>
    public static string SkipName(ChestSortSkip skip, bool english)
    {
        // The skip list has seven phrases, in the order that SkipWord's indices expect.
        var names = (english ? Index["chestsort.skips"].En : Index["chestsort.skips"].Ru).Split('|');
        // SkipWord gives NotOwner the same phrase as NoAccess (index 2). Any reason it does not
        // list gets index 5, the not-eligible phrase.
        var i = SkipWord(skip);
        // Only the upper bound is checked, because SkipWord never returns a negative index. An
        // index past the list gives "?".
        return i >= names.Length ? "?" : names[i];
    }

    /// <summary>
    /// Which word group a skip reason belongs to.
    /// </summary>
    public static int SkipWord(ChestSortSkip skip) => skip switch
    {
        ChestSortSkip.KeepSign => 0,
        ChestSortSkip.InUse => 1,
        ChestSortSkip.NoAccess => 2,
        ChestSortSkip.ForeignWard => 3,
        ChestSortSkip.Vehicle => 4,
        ChestSortSkip.NotOwner => 2,
        ChestSortSkip.NoRight => 6,
        _ => 5,
    };

    /// <summary>
    /// Names why a sorting run stopped, using a plain integer index into chestsort.why rather than
    /// an enum.
    /// </summary>
    public static string WhyName(int index, bool english)
    {
        var names = (english ? Index["chestsort.why"].En : Index["chestsort.why"].Ru).Split('|');
        // An out-of-range index falls back to the last phrase, so an unexpected value still yields
        // a readable reason. With the nine phrases, both -1 and 9 give the ninth.
        return index < 0 || index >= names.Length ? names[names.Length - 1] : names[index];
    }

    /// <summary>
    /// Prefixes the number to the matching word. English uses "stack" only for exactly 1, so 0
    /// gives "0 stacks". Russian goes through Plural: 1 and 21 take the singular, 2 to 4 and 22 the
    /// few form, and 5 and 11 to 14 the many form.
    /// </summary>
    public static string Stacks(int n, bool english) =>
        n.ToString(CultureInfo.InvariantCulture) + " " +
        (english ? (n == 1 ? "stack" : "stacks") : Plural(n, "стак", "стака", "стаков"));

    /// <summary>
    /// Dative form for the "across"/"по" slot of chestsort.done. Russian keeps the singular only
    /// when the number ends in 1 but not in 11, so 21 gives "21 сундуку" and 11 gives "11
    /// сундукам".
    /// </summary>
    public static string ChestsAcross(int n, bool english) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + (english
            ? (n == 1 ? "chest" : "chests")
            : (n % 10 == 1 && n % 100 != 11 ? "сундуку" : "сундукам"));

    /// <summary>
    /// Chooses among three Russian plural forms by the last one and last two digits. Taking the
    /// absolute value makes a negative count pick the same form as its positive counterpart.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        var m10 = Math.Abs(n) % 10;
        var m100 = Math.Abs(n) % 100;
        // The teens 11 to 14 always take the many form, which is why this check comes first:
        // without it, 12 would pick the few form and 111 the one form.
        if (m100 >= 11 && m100 <= 14) return many;
        if (m10 == 1) return one;
        if (m10 >= 2 && m10 <= 4) return few;
        // Traces: 3 is few, 101 is one, and 25 and 0 are many.
        return many;
    }

    /// <summary>
    /// A long scan list under a label would run off the screen. Keep a prefix
    /// and say there is more, rather than cutting a report short silently.
    /// </summary>
    public static string Trim(string text) =>
        text.Length > MaximumNoteCharacters ? text.Substring(0, MaximumNoteCharacters - 1) + "…" : text;

    /// <summary>
    /// Trim keeps MaximumNoteCharacters − 1 characters and adds one ellipsis character. A
    /// 400-character note therefore comes back exactly 360 characters long, and a note of 360 or
    /// fewer characters is returned unchanged.
    /// </summary>
    public const int MaximumNoteCharacters = 360;
}
