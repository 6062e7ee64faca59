using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Reply lines for orders the parser rejects or cannot read, each a key with a Russian and an
/// English text. Most end by saying nothing was done or accepted, so the player knows no action
/// started. Ranges written as plain numbers are fixed in both texts, so changing an accepted range
/// means editing both languages.
/// </summary>
public static class DialogueParserTexts {

    public static readonly CoreLine EmptyInput = new(
        "core.parse.empty",
        "Напиши вопрос или короткое поручение.",
        "Type a question or a short order.");

    public static readonly CoreLine TooLong = new(
        "core.parse.toolong",
        "Сообщение слишком длинное. Раздели его на короткие поручения; ничего не выполнено.",
        "The message is too long. Split it into short orders; nothing was done.");

    public static readonly CoreLine MultiLine = new(
        "core.parse.multiline",
        "Не могу разобрать многострочную фразу: пиши команды по одной, в одну строку. Ничего не выполнено.",
        "I cannot read a multi-line phrase: write one command at a time, on one line. Nothing was done.");

    /// <summary>
    /// Two limits in one line: 1 to 20 for a plain order, and up to 200 only when the order also
    /// names chest delivery.
    /// </summary>
    public static readonly CoreLine HarvestAmount = new(
        "core.parse.harvest.amount",
        "Для добычи укажи от 1 до 20 единиц за раз или до 200 с доставкой в сундук («собери 100 дерева и доставь в сундук»); команда не принята.",
        "For harvesting give 1 to 20 units at a time, or up to 200 delivered to a chest (\"gather 100 wood and deliver it to the chest\"); command not accepted.");

    /// <summary>
    /// The three radius lines differ only in the closing clause, which matches what was refused: a
    /// command, a start or a goal.
    /// </summary>
    public static readonly CoreLine WorkRadiusCommand = new(
        "core.parse.radius.command",
        "Радиус работы — от 12 до 64 м. Число не изменено и команда не принята.",
        "The work radius is 12 to 64 m. The number was not changed and the command was not accepted.");

    public static readonly CoreLine WorkRadiusNothing = new(
        "core.parse.radius.nothing",
        "Радиус работы — от 12 до 64 м. Число не изменено и ничего не начато.",
        "The work radius is 12 to 64 m. The number was not changed and nothing was started.");

    public static readonly CoreLine WorkRadiusGoal = new(
        "core.parse.radius.goal",
        "Радиус работы — от 12 до 64 м. Число не изменено и цель не принята.",
        "The work radius is 12 to 64 m. The number was not changed and the goal was not accepted.");

    public static readonly CoreLine WorkRadiusTwiceNothing = new(
        "core.parse.radius.twice_nothing",
        "Радиус работы назван дважды. Назови его один раз; ничего не начато.",
        "The work radius was given twice. Give it once; nothing was started.");

    public static readonly CoreLine WorkRadiusTwiceGoal = new(
        "core.parse.radius.twice_goal",
        "Радиус работы назван дважды. Назови его один раз; цель не принята.",
        "The work radius was given twice. Give it once; the goal was not accepted.");

    public static readonly CoreLine GatherSimpler = new(
        "core.parse.gather.simpler",
        "Так сбор пока не умею. Скажи проще и рядом со мной, например «собери 10 кремня». Ничего не принято.",
        "I cannot gather that way yet. Say it simpler and near me, for example \"gather 10 flint\". Nothing was accepted.");

    public static readonly CoreLine GatherAmbiguous = new(
        "core.parse.gather.ambiguous",
        "Нужно добыть новые ресурсы, довести запас до этого числа или доставить имеющиеся? Для новой добычи скажи «добудь N древесины»; команда пока не принята.",
        "Should I harvest new resources, raise the stock to that number, or deliver what I already have? For new harvesting say \"chop N wood\"; command not accepted yet.");

    public static readonly CoreLine CraftAmount = new(
        "core.parse.craft.amount",
        "За раз можно заказать от 1 до 10 изделий. Команда не принята.",
        "You can order 1 to 10 items at a time. Command not accepted.");

    public static readonly CoreLine NotUnderstood = new(
        "core.parse.notunderstood",
        "Не могу надёжно разобрать всю фразу. Скажи короче и по одному делу, например «собери 20 дерева», или спроси «что ты умеешь». Ничего не выполнено.",
        "I cannot reliably read the whole phrase. Say it shorter, one task at a time, for example \"gather 20 wood\", or ask \"what can you do\". Nothing was done.");

    /// <summary>
    /// {0} and {1} are the lower and upper bound, filled in by the caller. The same holds for every
    /// two-placeholder line below.
    /// </summary>
    public static readonly CoreLine IslandRadius = new(
        "core.parse.survey.island_radius",
        "Радиус разведки острова — от {0} до {1} м. Число не изменено и команда не принята.",
        "The island scouting radius is {0} to {1} m. The number was not changed and the command was not accepted.");

    /// <summary>
    /// The example names 128 m literally. It stays a valid suggestion only while 128 lies within
    /// the bounds passed as {0} and {1}.
    /// </summary>
    public static readonly CoreLine WholeIsland = new(
        "core.parse.survey.whole_island",
        "Обход всего острова мне пока недоступен: осмотр конечный — радиус {0}–{1} м вокруг места, где я стою, с возвращением и отчётом. Скажи «осмотри окрестности в радиусе 128 м» или дальнюю разведку «разведай остров»; ничего не принято.",
        "I cannot walk the whole island yet: a survey is limited to a radius of {0}-{1} m around where I stand, with a return and a report. Say \"survey the area within 128 m\" or, for a far trip, \"scout the island\"; nothing was accepted.");

    public static readonly CoreLine SurveyRadiusTwice = new(
        "core.parse.survey.radius_twice",
        "Радиус осмотра назван дважды. Назови его один раз; команда не принята.",
        "The survey radius was given twice. Give it once; command not accepted.");

    public static readonly CoreLine SurveyRadius = new(
        "core.parse.survey.radius",
        "Радиус осмотра — от {0} до {1} м. Число не изменено и команда не принята.",
        "The survey radius is {0} to {1} m. The number was not changed and the command was not accepted.");

    public static readonly CoreLine RoutineRefusal = new(
        "core.parse.routine.refusal",
        "Просто «действуй сам» ничего не разрешает. Скажи конкретно: «можешь отдыхать дома ночью», «можешь работать поблизости» или «ешь сам, когда голоден». Ничего не изменено.",
        "Just \"act on your own\" permits nothing. Be specific: \"you may rest at home at night\", \"you may work nearby\" or \"eat on your own when hungry\". Nothing was changed.");

    public static readonly CoreLine FarmRadius = new(
        "core.parse.farm.radius",
        "Радиус огорода — от {0} до {1} м. Число не изменено и участок не выдан.",
        "The garden radius is {0} to {1} m. The number was not changed and no plot was given.");

    /// <summary>
    /// In single-placeholder lines {0} is the upper bound, and the lower bound of 1 is fixed in the
    /// text.
    /// </summary>
    public static readonly CoreLine FarmPlantAmount = new(
        "core.parse.farm.plant_amount",
        "Сажать можно от 1 до {0} растений за раз; команда не принята.",
        "You can plant 1 to {0} plants at a time; command not accepted.");

    public static readonly CoreLine FarmCropUnknown = new(
        "core.parse.farm.crop_unknown",
        "Не знаю такую культуру для огорода. Могу сажать то, что есть в игре на культиваторе: морковь, репу, лук, ячмень, лён, пуфы йотунов, магкап — и только настоящие семена из моего рюкзака; команда не принята.",
        "I do not know that garden crop. I can plant what the cultivator offers in the game: carrots, turnips, onions, barley, flax, Jotun puffs, magecap, and only real seeds from my pack; command not accepted.");

    public static readonly CoreLine SmeltAmountOnce = new(
        "core.parse.smelt.amount_once",
        "Назови количество один раз: например «переплавь 10 медной руды»; команда не принята.",
        "Give the amount once: for example \"smelt 10 copper\"; command not accepted.");

    public static readonly CoreLine SmeltUnits = new(
        "core.parse.smelt.units",
        "Для плавки укажи от 1 до {0} единиц; команда не принята.",
        "For smelting give 1 to {0} units; command not accepted.");

    public static readonly CoreLine ProcessWhat = new(
        "core.parse.smelt.process_what",
        "Назови, что переработать: например «спряди 10 льна», «смели ячмень» или «переработай мягкую ткань»; команда не принята.",
        "Name what to process: for example \"spin 10 flax\", \"grind barley\" or \"refine soft tissue\"; command not accepted.");

    public static readonly CoreLine CookingAmount = new(
        "core.parse.cooking.amount",
        "Назови продукт и количество от 1 до 64.",
        "Name a product and an amount from 1 to 64.");

    public static readonly CoreLine CharcoalUnits = new(
        "core.parse.charcoal.units",
        "Угля можно заказать от 1 до {0} единиц; команда не принята.",
        "You can order 1 to {0} units of charcoal; command not accepted.");

    public static readonly CoreLine PlayerNameLength = new(
        "core.parse.commander.name",
        "Назови имя игрока коротко (до 32 символов); команда не принята.",
        "Give the player's name briefly (up to 32 characters); command not accepted.");

    public static readonly CoreLine HomeWoodOnly = new(
        "core.parse.home.wood_only",
        "Носить домой частями пока умею только дерево. Для другого ресурса скажи «собери N ... и доставь в сундук»; ничего не начато.",
        "For now I can carry only wood home in portions. For another resource say \"gather N ... and deliver it to the chest\"; nothing was started.");

    public static readonly CoreLine HomeNeedAmount = new(
        "core.parse.home.need_amount",
        "Укажи количество, например «добудь 500 дерева и отнеси домой»; ничего не начато.",
        "Give an amount, for example \"chop 500 wood and bring it home\"; nothing was started.");

    public static readonly CoreLine HomeQuantity = new(
        "core.parse.home.quantity",
        "Домой за один приказ ношу от 1 до {0} единиц. Число не изменено и ничего не начато.",
        "I carry 1 to {0} units home per order. The number was not changed and nothing was started.");

    public static readonly CoreLine GoalNeedAmount = new(
        "core.parse.goal.need_amount",
        "Укажи количество для цели, например «собери 100 дерева и доставь в сундук»; цель не принята.",
        "Give an amount for the goal, for example \"gather 100 wood and deliver it to the chest\"; the goal was not accepted.");

    public static readonly CoreLine GoalQuantity = new(
        "core.parse.goal.quantity",
        "Для одной цели укажи от 1 до {0} единиц. Число не изменено и цель не принята.",
        "For one goal give 1 to {0} units. The number was not changed and the goal was not accepted.");

    public static readonly CoreLine TinDelivery = new(
        "core.parse.tin.delivery",
        "Оловянную руду добываю до 20 за раз; доставку олова в сундук целью пока не веду. Скажи «накопай 20 олова», а потом «отнеси собранное в сундук». Ничего не принято.",
        "I mine up to 20 tin at a time; I do not run chest delivery of tin as a goal yet. Say \"mine 20 tin\" and then \"put the gathered items in the chest\". Nothing was accepted.");

    public static readonly CoreLine GatherQuestionAmount = new(
        "core.parse.gatherq.amount",
        "Для вопроса о добыче укажи количество от 1 до {0}; ничего не принято.",
        "For a harvesting question give an amount from 1 to {0}; nothing was accepted.");

    public static readonly CoreLine TaskAmount = new(
        "core.parse.task.amount",
        "Для задачи укажи количество от 1 до {0}; ничего не принято.",
        "For a task give an amount from 1 to {0}; nothing was accepted.");

    public static readonly CoreLine LevelTwice = new(
        "core.parse.level.twice",
        "Уровень назван дважды; ничего не принято.",
        "The level was given twice; nothing was accepted.");

    public static readonly CoreLine ChestNotBuilding = new(
        "core.parse.chest.notbuilding",
        "Сундук я ставлю сам, когда он нужен для поручения: скажи «собери 100 дерева и поставь сундук, если нужно». Скрафтить сундук в рюкзак: «сделай сундук».",
        "I place the chest myself when an order needs one: say \"gather 100 wood and deliver it to the chest and place a chest if needed\". To craft a chest into my pack: \"make a chest\".");

    public static readonly CoreLine BothSides = new(
        "core.parse.build.bothsides",
        "Укажи обе стороны, например «построй дом 6 на 8»; ничего не спланировано.",
        "Give both sides, for example \"build a house 6 by 8\"; nothing was planned.");

    public static readonly CoreLine SideRange = new(
        "core.parse.build.siderange",
        "Размер стороны — от 2 до 24 м; число не принято, ничего не спланировано.",
        "A side must be 2 to 24 m; the number was not accepted, nothing was planned.");

    /// <summary>
    /// Here 0 is inside the accepted range and means no limit, unlike the amount lines, where the
    /// minimum is 1.
    /// </summary>
    public static readonly CoreLine LimitRange = new(
        "core.parse.limit.range",
        "Лимит — число от 0 до {0}; 0 снимает лимит. Ничего не изменено.",
        "The limit is a number from 0 to {0}; 0 lifts the limit. Nothing was changed.");

    /// <summary>
    /// The text ties side to radius, so a 10 m side is a 5 m radius. The bounds passed in are side
    /// lengths.
    /// </summary>
    public static readonly CoreLine TerraformSide = new(
        "core.parse.terraform.side",
        "Размер участка — от {0} до {1} м по стороне (радиус — вдвое меньше). Число не изменено, работа не начата.",
        "The plot size is {0} to {1} m per side (the radius is half of that). The number was not changed, work not started.");

    public static readonly CoreLine FishCount = new(
        "core.parse.fishing.count",
        "Сколько рыбы ловить — от 1 до {0}. Число не принято, рыбалка не начата.",
        "How many fish to catch: 1 to {0}. The number was not accepted, fishing not started.");

    /// <summary>
    /// Static initializers run in declaration order, so this line must stay below every line it
    /// gathers. A line declared after it would still be null when Collect runs.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(DialogueParserTexts));

    /// <summary>
    /// Detects the not-understood reply in either language. Null or empty input gives false.
    /// </summary>
    public static bool IsNotUnderstood(string message) {
        if (string.IsNullOrEmpty(message)) {
            return false;
        }

        // The prefixes also match replies that start the same way but go on differently. The exact
        // comparison covers whatever CoreText.Text returns for NotUnderstood. All comparisons are
        // ordinal, so case and every letter must match exactly.
        return message.StartsWith("Не могу надёжно разобрать", StringComparison.Ordinal)
            || message.StartsWith("I cannot reliably read", StringComparison.Ordinal)
            || string.Equals(message, CoreText.Text(NotUnderstood), StringComparison.Ordinal);
    }
}
