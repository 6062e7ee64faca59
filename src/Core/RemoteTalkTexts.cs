/*
 * Holds remote-talk and alert messages as keys with a Russian and an English template, and hands
 * out the formatted text. Say looks a key up through TryGet, picks the language by a flag and
 * fills {0}-style placeholders using the invariant culture. Keys lists the keys in table order.
 * LevelKey maps an alert level to its description key; a caller can pass that key's text as the
 * argument of alert.level.set or alert.level.status.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

public static class RemoteTalkTexts
{
    /// <summary>
    /// Lookup returns the first entry with a matching key, so a later entry that repeats a key is
    /// never reached. Placeholder counts differ per entry: rtalk.queued takes a name, the order
    /// text and minutes, and rtalk.refuse.follow_far takes the current and the allowed distance.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry("rtalk.box.hint", "Сказать напарнику…", "Tell your companion…"),
        new Entry("rtalk.box.keys", "Enter — сказать · Esc — закрыть", "Enter: send · Esc: close"),
        new Entry("rtalk.box.to", "Кому: {0}", "To: {0}"),

        new Entry("rtalk.disabled", "Дальняя связь выключена в настройках", "Remote talk is switched off in the settings"),
        new Entry("rtalk.err.empty", "Скажи что-нибудь: фраза пуста", "Say something: the phrase is empty"),
        new Entry("rtalk.err.multiline", "Одна короткая фраза в одну строку", "One short phrase on one line"),
        new Entry("rtalk.err.long", "Слишком длинно: до {0} знаков", "Too long: up to {0} characters"),
        new Entry("rtalk.err.nocompanion", "Некому передать: напарника рядом с тобой в мире нет", "Nobody to talk to: you have no companion in this world"),
        new Entry("rtalk.err.ambiguous", "Несколько напарников с именем «{0}»: имя не выбрано, приказ не передан", "Several companions are called \"{0}\": none chosen, the order was not sent"),
        new Entry("rtalk.err.noname", "Начни с имени напарника: «{0}, …»", "Start with the companion's name: \"{0}, ...\""),
        new Entry("rtalk.err.player", "Связь недоступна: тебя нет в игре или ты мёртв", "No link: you are not in the game or you are dead"),
        new Entry("rtalk.err.multiplayer", "Дальняя связь работает только в одиночной игре", "Remote talk works in singleplayer only"),
        new Entry("rtalk.err.dead", "{0} мёртв: приказ не передан", "{0} is dead: the order was not sent"),
        new Entry("rtalk.err.state", "{0} сейчас не может принять приказ: состояние не готово", "{0} cannot take an order now: its state is not ready"),

        new Entry("rtalk.refuse.person", "Это нужно сказать лично: подойди ко мне", "That has to be said in person: come to me"),
        new Entry("rtalk.refuse.consent", "Права и разрешения я принимаю только лично: подойди", "I take rights and permissions in person only: come to me"),
        new Entry("rtalk.refuse.items", "Вещи и еду передают из рук в руки: подойди", "Items and food are handed over in person: come to me"),
        new Entry("rtalk.refuse.materials", "Для этого нужны твои материалы и ты рядом: подойди", "That needs your materials and you beside me: come to me"),
        new Entry("rtalk.refuse.map", "Картами обмениваются лично: подойди", "Maps are exchanged in person: come to me"),
        new Entry("rtalk.refuse.follow_far", "Я в {0} м от тебя: так далеко за тобой не иду (до {1} м). Скажи «домой» или подойди ближе", "I am {0} m from you: I do not follow from so far (up to {1} m). Say \"home\" or come closer"),

        new Entry("rtalk.queued", "{0} не слышит (вне загруженной зоны). Приказ «{1}» записан и дойдёт, когда ты подойдёшь; хранится {2} мин", "{0} cannot hear you (outside the loaded area). The order \"{1}\" is stored and arrives when you come near; kept {2} min"),
        new Entry("rtalk.queued_dropped", "Очередь полна ({0}): самый старый приказ отброшен", "The queue is full ({0}): the oldest order was dropped"),
        new Entry("rtalk.queued_same", "Такой приказ уже ждёт: срок продлён", "The same order is already waiting: its time was extended"),
        new Entry("rtalk.queued_failed", "Приказ записать не удалось: {0} остаётся без него", "The order could not be stored: {0} stays without it"),
        new Entry("rtalk.delivered", "получил отложенный приказ: «{0}»", "received the stored order: \"{0}\""),
        new Entry("rtalk.expired", "Отложенный приказ «{0}» устарел и не выполнен", "The stored order \"{0}\" expired and was not carried out"),

        new Entry("rtalk.where", "Я в {0} м от тебя, {1}", "I am {0} m from you, {1}"),
        new Entry("rtalk.where_near", "Я рядом с тобой", "I am right beside you"),
        new Entry("rtalk.rest_started", "Иду отдыхать", "Going to rest"),
        new Entry("rtalk.rest_failed", "Отдыхать сейчас негде: {0}", "Nowhere to rest now: {0}"),
        new Entry("rtalk.rest_stay_failed", "Не могу остановиться для отдыха: команда «стоять» не принята", "I cannot stop to rest: the stay order was not taken"),

        new Entry("alert.level.off", "Предупреждения выключены", "Alerts are off"),
        new Entry("alert.level.important", "Предупреждаю о важном: бой, здоровье, поломки, еда, застрял, угроза базе", "Alerting on important things: fights, health, breakage, food, stuck, base threats"),
        new Entry("alert.level.all", "Предупреждаю обо всём: и о важном, и о находках, итогах поручений, укрытии", "Alerting on everything: the important things plus finds, finished tasks and shelter"),
        new Entry("alert.level.set", "Хорошо. {0}", "Understood. {0}"),
        new Entry("alert.level.status", "Сейчас: {0}", "Now: {0}"),

        new Entry("alert.downed", "Мне совсем плохо: здоровье {0}%! Нужна помощь", "I am in a bad way: health {0}%! I need help"),
        new Entry("alert.attacked", "На меня напали, здоровье {0}%", "I am under attack, health {0}%"),
        new Entry("alert.inventory_full", "Рюкзак полон: нужно разгрузиться", "My pack is full: I need to unload"),
        new Entry("alert.tool_broken", "Инструмент сломан или почти износился: {0}. Нужен ремонт", "A tool is broken or nearly worn out: {0}. It needs repair"),
        new Entry("alert.out_of_food", "Еда кончилась", "I am out of food"),
        new Entry("alert.stuck", "Я застрял: {0}", "I am stuck: {0}"),
        new Entry("alert.base_threat", "Угроза базе: {0}", "The base is under threat: {0}"),
        new Entry("alert.task_done", "Поручение выполнено: {0}", "Task finished: {0}"),
        new Entry("alert.rare.boss_altar", "Нашёл алтарь босса. Отметил на карте", "Found a boss altar. Marked on the map"),
        new Entry("alert.rare.ore", "Нашёл новую рудную жилу. Отметил на карте", "Found a new ore vein. Marked on the map"),
        new Entry("alert.shelter.night", "Наступила ночь: ушёл в укрытие", "Night fell: I went to shelter"),
        new Entry("alert.shelter.storm", "Шторм: ушёл в укрытие", "A storm: I went to shelter"),

        new Entry("rtalk.greet", "Привет! Слышу тебя. Скажи, что делать: «иди за мной», «стой», «где ты», «доложи»", "Hi! I hear you. Tell me what to do: \"follow me\", \"stay\", \"where are you\", \"report\""),
        new Entry("rtalk.greet.check", "Связь есть, слышу тебя хорошо", "The link is good, I hear you clearly"),
        new Entry("rtalk.thanks", "Не за что. Я на связи", "No problem. I am on the radio"),
        new Entry("rtalk.greet.far", "{0} не слышит (вне загруженной зоны). Скажи приказ: он дойдёт, когда ты подойдёшь", "{0} cannot hear you (outside the loaded area). Give an order: it arrives when you come near"),

        new Entry("rtalk.err.unknown", "Не понял. Скажи коротко: «иди за мной», «стой», «где ты», «доложи», «сруби 10 дерева»", "I did not get that. Keep it short: \"follow me\", \"stay\", \"where are you\", \"report\", \"chop 10 wood\""),

        new Entry("alert.detail.none", "причина не уточнена", "reason not known"),
        new Entry("rtalk.activity.far", "вне зоны", "out of range"),
    };

    /// <summary>
    /// Scans the whole table with an ordinal, case-sensitive match on each call. On a miss both
    /// outputs are empty strings, not null.
    /// </summary>
    public static bool TryGet(string key, out string ru, out string en)
    {
        foreach (var e in All)
        {
            if (string.Equals(e.Key, key, StringComparison.Ordinal))
            {
                ru = e.Ru;
                en = e.En;
                return true;
            }
        }

        ru = en = "";
        return false;
    }

    public static string Say(string key, bool russian, params object[] args)
    {
        // An unknown key is returned as is, so a missing text shows up on screen as the key, e.g.
        // "rtalk.err.foo", instead of throwing.
        if (!TryGet(key, out var ru, out var en))
            return key;
        // The flag alone picks the template, with no fallback to the other language.
        var template = russian ? ru : en;
        try
        {
            // With no arguments the template is returned untouched, so its braces are never
            // parsed. The invariant culture formats float arguments such as distances as 12.5
            // rather than 12,5, whatever the machine locale.
            return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            // Too few arguments for the placeholders throws FormatException, e.g. rtalk.where
            // given one value for {0} and {1}. The raw template, placeholders included, is shown
            // instead.
            return template;
        }
    }

    /// <summary>
    /// Deferred iterator: on each enumeration it yields every key in table order, repeats included.
    /// </summary>
    public static IEnumerable<string> Keys
    {
        get
        {
            foreach (var e in All)
                yield return e.Key;
        }
    }

    /// <summary>
    /// Any level other than Off and Important, undefined enum values included, maps to the
    /// all-alerts text.
    /// </summary>
    public static string LevelKey(RemoteAlertLevel level) => level switch
    {
        RemoteAlertLevel.Off => "alert.level.off",
        RemoteAlertLevel.Important => "alert.level.important",
        _ => "alert.level.all",
    };

    /// <summary>
    /// Immutable triple of a key and its two templates. Say fills whichever template it picks with
    /// the same argument list.
    /// </summary>
    public readonly struct Entry
    {
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }

        public Entry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }
}
