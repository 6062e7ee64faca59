/*
 * Holds the charcoal job's messages, each as a dotted key with a Russian and an English template,
 * and maps the job's phase and block enums to those keys. Lookup goes through TryGet against a
 * dictionary built once from the All array. PhaseKey and BlockKey only return key strings, so
 * those strings must match keys in All for a lookup to find text. Filling the numbered slots such
 * as {0} is left to whoever reads an entry. A slot may sit in a different position in each
 * language, but its number keeps the same meaning.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

public static class CharcoalTexts
{
    /// <summary>
    /// One message: a lookup key and the same text in two languages. As a readonly struct, an Entry
    /// cannot change after construction.
    /// </summary>
    public readonly struct Entry
    {
        public readonly string Key;
        /// <summary>
        /// Ru and En are templates, so under composite formatting a literal brace in them would
        /// have to be doubled.
        /// </summary>
        public readonly string Ru;
        public readonly string En;

        /// <summary>
        /// No argument is checked here; a null key would make Build throw when it indexes the map.
        /// </summary>
        public Entry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }

    /// <summary>
    /// Keys must be unique, because Build keeps only the last entry for each key. charcoal.fed
    /// places slots 1 and 2 before slot 0 in English, which indexed slots allow.
    /// charcoal.status.line needs six arguments, 0 through 5, and the charcoal.phase entries take
    /// none. The charcoal.phase and charcoal.block keys must match the strings returned by PhaseKey
    /// and BlockKey.
    /// </summary>
    public static readonly Entry[] All =
    {
        new("charcoal.order.accepted",
            "Принято: сделаю {0}× угля в «{1}». Дерево возьму своё или нарублю, а пока печь горит, займусь другим делом и вернусь за углём.",
            "Understood: I will make {0}x coal in the \"{1}\". I use my own wood or chop some, and while the kiln burns I do other work and come back for the coal."),
        new("charcoal.order.nokiln",
            "Углевыжигательной печи у базы не вижу. Построить её? Нужны верстак рядом и материалы из рецепта; скажи «построй углевыжигательную печь», и я спрошу подтверждение. Сам ничего не ставлю.",
            "I see no charcoal kiln near the base. Shall I build one? It needs a workbench nearby and the recipe's materials; say \"build a charcoal kiln\" and I will ask for confirmation. I place nothing on my own."),
        new("charcoal.order.notready",
            "Угольная работа сейчас недоступна: нужен живой командир рядом и готовое состояние.",
            "Charcoal work is unavailable right now: I need my commander nearby and a ready state."),
        new("charcoal.order.busy",
            "Угольное поручение уже идёт: скажи «что с углём» или «отмени уголь».",
            "A coal order is already running: say \"coal status\" or \"cancel coal\"."),
        new("charcoal.order.amount",
            "Угля можно заказать от 1 до {0} за раз; команда не принята.",
            "You can order from 1 to {0} coal at a time; the command is not accepted."),
        new("charcoal.status.none",
            "Угольных поручений нет.",
            "No coal order."),
        new("charcoal.status.line",
            "Уголь: цель {0}, забрано из печи {1}, горит в печи {2}, сложено в сундук {3}, потеряно {4}; {5}.",
            "Coal: target {0}, collected from the kiln {1}, burning in the kiln {2}, put into a chest {3}, lost {4}; {5}."),
        new("charcoal.phase.planning", "решаю, что дальше", "deciding what is next"),
        new("charcoal.phase.gathering", "добываю дерево для печи", "getting wood for the kiln"),
        new("charcoal.phase.feeding", "иду кормить печь", "walking to feed the kiln"),
        new("charcoal.phase.burning", "печь горит, я занят другим", "the kiln burns, I am doing other work"),
        new("charcoal.phase.collecting", "иду за углём", "walking to collect the coal"),
        new("charcoal.phase.storing", "несу уголь в сундук", "carrying the coal to a chest"),
        new("charcoal.phase.done", "готово", "done"),
        new("charcoal.phase.blocked", "остановлено", "stopped"),
        new("charcoal.phase.cancelled", "отменено", "cancelled"),
        new("charcoal.fed",
            "Загрузил в «{0}» {1}× {2}: печь прогорит примерно за {3} с. Пока она горит, занимаюсь другим.",
            "Loaded {1}x {2} into the \"{0}\": it burns for about {3} s. Meanwhile I do other work."),
        new("charcoal.detached",
            "Дрова в печи; она горит сама, а я занят другим.",
            "The wood is in the kiln; it burns on its own and I do other work."),
        new("charcoal.collect.go",
            "Иду забрать уголь из «{0}».",
            "Going to collect the coal from the \"{0}\"."),
        new("charcoal.order.kilnbusy",
            "В печи ещё {0}× моего дерева или угля: сначала заберу их (скажи «продолжай плавку»), потом возьмусь за новое.",
            "{0}x of my wood or coal is still in the kiln: I collect it first (say \"continue smelting\"), then I take on new work."),
        new("charcoal.collected",
            "Забрал из печи {0}× угля (проверено по рюкзаку).",
            "Collected {0}x coal from the kiln (verified by the pack)."),
        new("charcoal.stored",
            "Сложил {0}× угля в сундук.",
            "Put {0}x coal into the chest."),
        new("charcoal.ask.chest",
            "Не знаю сундука, куда мне разрешено класть уголь. Дай право «класть» в меню хозяйства; пока ношу уголь с собой ({0} ед.).",
            "I know no chest I may put coal into. Give the \"put\" right in the economy menu; meanwhile I carry the coal ({0})."),
        new("charcoal.gather",
            "Нужно дерево для печи: добываю {0}× {1}.",
            "The kiln needs wood: getting {0}x {1}."),
        new("charcoal.finished",
            "Уголь готов: сделал {0}×, в сундук сложено {1}, у меня с собой {2}.",
            "The coal is done: made {0}x, {1} put into chests, {2} with me."),
        new("charcoal.cancelled",
            "Угольное поручение отменено. В печи может остаться {0}× дерева или угля: я их не трогаю.",
            "The coal order is cancelled. {0}x wood or coal may stay in the kiln: I do not touch it."),
        new("charcoal.cancelled.none",
            "Угольное поручение отменено; в печи ничего моего не осталось.",
            "The coal order is cancelled; nothing of mine is left in the kiln."),
        new("charcoal.none_to_cancel",
            "Нет угольного поручения, которое можно отменить.",
            "There is no coal order to cancel."),
        new("charcoal.resumed",
            "Продолжаю угольное поручение.",
            "Resuming the coal order."),
        new("charcoal.block.nokiln",
            "Углевыжигательной печи нет: построй её или разреши мне построить (скажи «построй углевыжигательную печь»).",
            "There is no charcoal kiln: build one or let me build it (say \"build a charcoal kiln\")."),
        new("charcoal.block.forbidden",
            "Эта печь под защитой, трогать её мне нельзя.",
            "This kiln is protected; I may not touch it."),
        new("charcoal.block.unsupported",
            "С этой печью я работать не умею.",
            "I cannot operate this kiln."),
        new("charcoal.block.noinput",
            "Нет дерева для печи.",
            "There is no wood for the kiln."),
        new("charcoal.block.overweight",
            "Рюкзак полон: уголь некуда деть. Дай право класть в сундук или освободи место.",
            "My pack is full: nowhere to put the coal. Give a chest put right or free some space."),
        new("charcoal.block.noprogress",
            "Несколько попыток подряд ничего не дали; остановился. Скажи «продолжай уголь», когда будет готово.",
            "Several tries in a row gave nothing; I stopped. Say \"continue coal\" when ready."),
        new("charcoal.block.budget",
            "Угольное поручение слишком затянулось; остановился.",
            "The coal order took too long; I stopped."),
        new("charcoal.block.inconsistent",
            "Счёт дерева и угля не сошёлся; остановился, ничего не трогаю.",
            "The wood and coal count does not add up; I stopped and touch nothing."),
        new("charcoal.block.nosource",
            "В рюкзаке нет дерева, и деревьев поблизости я не знаю.",
            "There is no wood in my pack and I know no trees nearby."),
        new("charcoal.block.other",
            "Угольное поручение остановлено.",
            "The coal order stopped."),
        new("charcoal.fuel.fetch",
            "Беру из сундука {0}× угля для плавильни; потом начну плавку.",
            "Taking {0}x coal from a chest for the smelter; then I start the smelting."),
        new("charcoal.fuel.none",
            "В известных сундуках, откуда мне разрешено брать, угля нет.",
            "No chest I may take from holds coal."),
        new("charcoal.fuel.noroom",
            "Для угля в рюкзаке нет места рядом со съестным и оружием.",
            "There is no room in the pack for coal next to the food and weapons."),
    };

    /// <summary>
    /// This field must stay after All: static field initializers run in textual order, so placing
    /// it first would make Build read a null array and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, Entry> ByKey = Build();

    private static Dictionary<string, Entry> Build()
    {
        // Keys compare ordinally, so lookup is case-sensitive and independent of culture.
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var entry in All)
        {
            // The indexer overwrites instead of throwing, so a repeated key silently replaces the
            // earlier entry.
            map[entry.Key] = entry;
        }

        return map;
    }

    /// <summary>
    /// For an unknown key this returns false and a default Entry whose fields are null; a null key
    /// throws from the dictionary.
    /// </summary>
    public static bool TryGet(string key, out Entry entry)
    {
        return ByKey.TryGetValue(key, out entry);
    }

    /// <summary>
    /// Maps a phase to its charcoal.phase key. Planning has no case of its own and falls to the
    /// default.
    /// </summary>
    public static string PhaseKey(CharcoalPhase phase)
    {
        switch (phase)
        {
            case CharcoalPhase.Gathering:
                return "charcoal.phase.gathering";
            case CharcoalPhase.Feeding:
                return "charcoal.phase.feeding";
            case CharcoalPhase.Burning:
                return "charcoal.phase.burning";
            case CharcoalPhase.Collecting:
                return "charcoal.phase.collecting";
            case CharcoalPhase.Storing:
                return "charcoal.phase.storing";
            case CharcoalPhase.Done:
                return "charcoal.phase.done";
            case CharcoalPhase.Blocked:
                return "charcoal.phase.blocked";
            case CharcoalPhase.Cancelled:
                return "charcoal.phase.cancelled";
            // The default also catches any value outside the listed cases, so every phase yields a
            // key that exists in All.
            default:
                return "charcoal.phase.planning";
        }
    }

    /// <summary>
    /// Maps a block reason to its charcoal.block key. NoKiln through NoSource each have their own
    /// text.
    /// </summary>
    public static string BlockKey(CharcoalBlock block)
    {
        switch (block)
        {
            case CharcoalBlock.NoKiln:
                return "charcoal.block.nokiln";
            case CharcoalBlock.KilnForbidden:
                return "charcoal.block.forbidden";
            case CharcoalBlock.KilnUnsupported:
                return "charcoal.block.unsupported";
            case CharcoalBlock.NoInput:
                return "charcoal.block.noinput";
            case CharcoalBlock.Overweight:
                return "charcoal.block.overweight";
            case CharcoalBlock.NoProgress:
                return "charcoal.block.noprogress";
            case CharcoalBlock.Budget:
                return "charcoal.block.budget";
            case CharcoalBlock.Inconsistent:
                return "charcoal.block.inconsistent";
            case CharcoalBlock.NoSource:
                return "charcoal.block.nosource";
            // Any value not listed gets the generic text, so every block value yields a key that
            // exists in All.
            default:
                return "charcoal.block.other";
        }
    }
}
