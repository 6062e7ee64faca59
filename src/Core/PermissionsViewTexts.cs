/*
 * Holds the fixed table of bilingual texts for the rights-and-routine view and serves them by key.
 * When the type initializes, the All array is copied into an ordinal dictionary, and TryGet and
 * Format read from that dictionary. BlockKey and SectionKey build lookup keys from enum member
 * names, so a caller can turn a refusal reason or a section into a key without spelling it out.
 * Format asks a caller-supplied translator for the text and substitutes the Russian form when the
 * translator returns null or empty. It then fills any placeholders using invariant-culture
 * formatting.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Russian-first text of the rights-and-routine view. Each entry carries its
/// Russian and English form; Russian is the fallback, so a missing translation
/// still renders readable text.
///
/// Every rule says explicitly which phrase grants or revokes what, because many
/// of these rights can only be changed by a phrase and the view must never
/// pretend otherwise.
/// </summary>
public static class PermissionsViewTexts
{
    /// <summary>
    /// One row of the table: an immutable value holding the lookup key and both language forms.
    /// Because it is a struct, it is copied into the dictionary and copied out again through
    /// TryGet. A default Entry has null strings, because the constructor does not run for it.
    /// </summary>
    public readonly struct Entry
    {
        /// <summary>
        /// The lookup key, matched case-sensitively by ordinal comparison. BlockKey and SectionKey
        /// rely on the dotted prefixes perm.block. and perm.section.
        /// </summary>
        public string Key { get; }
        /// <summary>
        /// The Russian form. Format uses it when the translator returns null or empty, and again
        /// when the chosen form fails to format.
        /// </summary>
        public string Ru { get; }
        /// <summary>
        /// The English form. Within this class it is read only as the third argument handed to the
        /// translator.
        /// </summary>
        public string En { get; }

        /// <summary>
        /// Stores the three strings as given, without checking them. Placeholder counts in the two
        /// forms are not compared against each other here.
        /// </summary>
        public Entry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }

    /// <summary>
    /// The source table, read once during type initialization by Build. Most entries are plain
    /// text, but some need arguments when formatted. perm.last, perm.how, perm.banner.view,
    /// perm.campaign.on, perm.campaign.off and perm.state.trusted_list each take {0}.
    /// perm.state.farm_plot takes {0}, {1} and {2}: for example, 6.5, 4 and 10 give "plot: radius
    /// 6.5 m, plants 4 of 10". The five per-right campaign phrase keys share identical text, so
    /// editing one leaves the others unchanged.
    /// </summary>
    public static readonly Entry[] All =
    {
        new("perm.tab", "Права", "Rights"),
        new("perm.tab.tip",
            "Права и распорядок: что напарник делает сам, а что только по твоему слову",
            "Rights and routine: what the companion does on its own and what only on your word"),

        new("perm.title", "Права и распорядок", "Rights and daily routine"),
        new("perm.intro",
            "Здесь видно, что я делаю сам, а что только по твоему слову. Каждый " +
            "переключатель делает то же, что соответствующая фраза; без разрешения " +
            "я ничего из этого сам не начинаю.",
            "Here you can see what I do on my own and what only on your word. Each " +
            "switch does exactly what the matching phrase does; without a permission " +
            "I start none of this myself."),
        new("perm.loading", "Читаю сохранённые права…", "Reading the saved rights…"),
        new("perm.unavailable",
            "Права сейчас прочитать не удалось: состояние напарника недоступно.",
            "The rights could not be read: the companion's state is unavailable."),
        new("perm.last", "Последний ответ: {0}", "Last answer: {0}"),
        new("perm.how", "Фразой: {0}", "By phrase: {0}"),

        new("perm.banner.ok",
            "Ты рядом: переключатели меняют сохранённые права сразу.",
            "You are nearby: the switches change the saved rights at once."),
        new("perm.banner.view", "Только просмотр: {0}", "View only: {0}"),

        new("perm.section.self", "Сам по себе", "On its own"),
        new("perm.section.routine", "Распорядок дня", "Daily routine"),
        new("perm.section.other", "Связь и хозяйство", "Contact and household"),
        new("perm.section.campaign", "Автономные кампании", "Autonomous campaigns"),
        new("perm.campaign.intro",
            "Одна долгая цель по твоему слову («иди добудь бронзовый сет»). Всё " +
            "выключено, пока ты не разрешишь; без первого права остальные не действуют. " +
            "Что даёт каждое: наведи курсор.",
            "One long goal on your word (\"go and get the bronze set\"). Everything is " +
            "off until you allow it; without the first right the others do nothing. " +
            "What each one allows: hover it."),
        new("perm.campaign.on", "Хорошо: право «{0}» включено. Остальные права кампании не тронуты.",
            "Done: the right \"{0}\" is on. The other campaign rights are untouched."),
        new("perm.campaign.off", "Понял: право «{0}» выключено. Остальные права кампании не тронуты.",
            "Understood: the right \"{0}\" is off. The other campaign rights are untouched."),
        new("perm.campaign.refused",
            "Не удалось изменить право кампании: нужен твой командирский доступ рядом " +
            "со мной, и состояние должно сохраниться.",
            "Could not change the campaign right: I need your commander access next to " +
            "me, and the state must save."),

        // Refusal reasons.
        new("perm.block.nocommander",
            "ты не командир этого напарника, он сейчас не под твоим управлением, или тебя нет в игре",
            "you are not this companion's commander, it is not under your control right now, or you are dead"),
        new("perm.block.networkgame",
            "сетевая игра: права и поручения проверены только в одиночной игре",
            "network game: rights and orders are only supported in single-player"),
        new("perm.block.far", "напарник далеко. Менять права можно лично: до 3 м и с прямой видимостью. Издали права только видны",
            "the companion is far away. Rights are changed in person: within 3 m and in line of sight. From afar they are view-only"),
        new("perm.block.notready",
            "нет прямой видимости или журналы напарника ещё не готовы",
            "there is no clear line of sight, or the companion's journals are not ready yet"),
        new("perm.block.journallocked",
            "журнал вещей занят: незавершённую передачу нужно сверить на вкладке «Поручения»",
            "the item journal is busy: reconcile the unfinished transfer in the Tasks tab"),
        new("perm.block.dead", "напарник погиб", "the companion is dead"),
        new("perm.block.modulemissing", "модуль недоступен", "the module is not available"),
        new("perm.block.storagefaulted",
            "сохранённое состояние повреждено или не прочитано; исходные данные не тронуты",
            "the saved state is damaged or unread; the original data is untouched"),
        new("perm.block.configdisabled",
            "выключено в настройках мода (Reports / Enabled); включить можно только там",
            "switched off in the mod settings (Reports / Enabled); it can be turned on only there"),
        new("perm.block.alreadyset", "уже действует", "already in effect"),
        new("perm.block.nothingtoclose", "участка нет, закрывать нечего", "there is no plot, nothing to close"),
        new("perm.block.phraseonly", "меняется только фразой владельца", "changed only by the owner's phrase"),
        new("perm.block.configonly", "включается только в настройках мода", "switched only in the mod settings"),
        new("perm.block.trustedentry", "меняется только фразой владельца «доверяю Имя»", "changed only by the owner's phrase \"trust Name\""),

        // A right's state words.
        new("perm.state.allowed", "разрешено", "allowed"),
        new("perm.state.notallowed", "не разрешено", "not allowed"),
        new("perm.state.forbidden", "запрещено", "forbidden"),

        // Right states.
        new("perm.state.campaign_inert", "разрешено, но без первого права не действует", "allowed, but inert without the first right"),
        new("perm.state.trips_default", "разрешено по умолчанию (ты ещё не выбирал)", "allowed by default (you have not chosen yet)"),
        new("perm.state.trips_withdrawn", "запрещено тобой (пока не разрешишь снова)", "withdrawn by you (until you allow it again)"),
        new("perm.state.trips_previous", "запрещено прежним командиром (реши сам)", "withdrawn by a previous commander (your call)"),
        new("perm.state.trips_unreadable", "запись права повреждена: считается запрещённым", "the stored right is unreadable: treated as forbidden"),
        new("perm.state.unknown", "неизвестно", "unknown"),
        new("perm.state.repair_default", "по умолчанию: только по приказу и для текущей добычи",
            "default: only on order and for the current harvest"),
        new("perm.state.reports_on", "докладываю", "I report"),
        new("perm.state.reports_off", "молчу", "I stay silent"),
        new("perm.state.noleave_on", "действует", "in effect"),
        new("perm.state.noleave_off", "есть самостоятельные дела", "some routine is allowed"),
        new("perm.state.farm_none", "участка нет", "no plot"),
        new("perm.state.farm_plot", "участок: радиус {0} м, растений {1} из {2}",
            "plot: radius {0} m, plants {1} of {2}"),
        new("perm.state.trusted_none", "кроме тебя никого", "nobody but you"),
        new("perm.state.trusted_list", "доверенные: {0}", "trusted: {0}"),
        new("perm.state.trusted_bad", "список повреждён: слушаюсь только владельца", "the list is damaged: I obey only the owner"),
        new("perm.state.lang_on", "включён", "enabled"),
        new("perm.state.lang_off", "выключен", "disabled"),

        // Notes shown under a right.
        new("perm.note.nohome",
            "Дома нет: задай его на вкладке «Правила» («Считай своё нынешнее место домом»), иначе это не сработает.",
            "No home is set: set it in the Rules tab (\"Make your current place home\"), otherwise this will not take effect."),
        new("perm.note.farm_faulted",
            "Журнал огорода помечен ошибкой: его можно закрыть и потом отдать участок заново.",
            "The garden journal is flagged faulty: you can close it and hand over a plot again."),
        new("perm.note.guests", "Гостям разрешено разговаривать со мной.", "Guests are allowed to talk to me."),

        // Autonomy rights.
        new("perm.autoeat.title", "Есть самому, когда голоден", "Eat on its own when hungry"),
        new("perm.autoeat.explain",
            "Съедаю свою еду из рюкзака, когда голоден. Последнюю порцию и защищённую " +
            "еду не трогаю, чужую еду и вещи тоже.",
            "I eat my own food from my pack when I am hungry. I keep the last portion and " +
            "protected food, and I never touch other people's food or items."),
        new("perm.autoeat.phrase", "«ешь сам когда голоден» разрешает, «не ешь сам» запрещает",
            "\"eat on your own when hungry\" allows it, \"do not eat on your own\" forbids it"),

        new("perm.repair.title", "Чинить своё снаряжение", "Repair its own gear"),
        new("perm.repair.explain",
            "Когда прочность упала до 20% или ниже, иду к ближайшей станции в " +
            "загруженной зоне и чиню только свои вещи; материалы не нужны. Инструмент " +
            "текущей добычи чиню всегда, если ты не запретил.",
            "When durability drops to 20% or less I go to the nearest station in the " +
            "loaded area and repair only my own items; no materials are needed. I always " +
            "repair the tool of the current harvest unless you forbid it."),
        new("perm.repair.phrase",
            "«разрешаю чинить» разрешает, «не чини» запрещает; разовый ремонт: «почини инструменты»",
            "\"allow repairs\" allows it, \"do not repair\" forbids it; a one-off repair: \"repair your tools\""),

        new("perm.haul.title", "Относить добытое в сундук", "Carry the haul to a chest"),
        new("perm.haul.explain",
            "При перегрузе или выполненной норме сам несу добытое в разрешённый сундук " +
            "и возвращаюсь к работе; число ходок за поручение ограничено. Еда, оружие, " +
            "инструмент и экипировка остаются у меня. Нужен сундук с правом «складывать».",
            "When overloaded or when the quota is done I carry the gathered load to a " +
            "permitted chest and go back to work; the number of trips per task is " +
            "limited. Food, weapons, tools and worn gear stay with me. I need a chest " +
            "with the deposit right."),
        new("perm.haul.phrase", "«разрешаю относить собранное сам» разрешает, «не относи собранное сам» запрещает",
            "\"you may carry the gathered load yourself\" allows it, \"do not carry the gathered load yourself\" forbids it"),

        new("perm.rest.title", "Отдыхать дома ночью", "Rest at home at night"),
        new("perm.rest.explain",
            "Вечером иду к домашней точке и отдыхаю у подтверждённого костра с " +
            "укрытием, утром возвращаюсь к тебе или на пост. Опасность, твоя команда и " +
            "разговор важнее.",
            "In the evening I walk to the home point and rest at a confirmed sheltered " +
            "fire, in the morning I return to you or to my post. Danger, your command " +
            "and a conversation come first."),
        new("perm.rest.phrase", "«можешь отдыхать дома ночью» разрешает, «не отдыхай дома ночью» запрещает",
            "\"you may rest at home at night\" allows it, \"do not rest at home at night\" forbids it"),

        new("perm.work.title", "Работать поблизости днём", "Work near home by day"),
        new("perm.work.explain",
            "Днём повторяю твой прошлый сбор конкретного ресурса возле дома: радиус не " +
            "больше 32 м, не больше двух кругов в день. Нужны домашняя точка и " +
            "сохранённое поручение на сбор.",
            "By day I repeat your last gathering of a specific resource near home: " +
            "radius at most 32 m, at most two rounds a day. I need a home point and a " +
            "saved gathering order."),
        new("perm.work.phrase", "«можешь работать поблизости» разрешает, «не работай сам» запрещает",
            "\"you may work nearby\" allows it, \"do not work without orders\" forbids it"),

        new("perm.noleave.title", "Не уходить без команды", "Do not leave without orders"),
        new("perm.noleave.explain",
            "Сразу снимает отдых дома и работу поблизости: без твоей команды я никуда " +
            "не иду. Еду это не меняет: она настраивается отдельно.",
            "Withdraws resting at home and working nearby at once: I go nowhere without " +
            "your command. It does not change eating, which has its own switch."),
        new("perm.noleave.phrase", "«не уходи без команды»; всё сразу, включая еду: «отключи распорядок»",
            "\"do not leave without orders\"; everything at once, eating included: \"turn off the routine\""),
        new("perm.noleave.button", "Снять отдых и работу", "Withdraw resting and working"),

        new("perm.trips.title", "Уходить далеко самому по поручению",
            "Go far on its own for a task"),
        new("perm.trips.explain",
            "Для дальнего поручения, которое ты дал сам (поход за ресурсом, разведка), " +
            "могу уйти за пределы загруженной местности: пока я там, игра держит " +
            "загруженными зоны вокруг меня. Только в одиночной игре или в твоём мире без " +
            "других игроков, не дальше и не дольше заданного в настройках; при нехватке " +
            "кадров сворачиваюсь и возвращаюсь к тебе.",
            "For a far task you gave yourself (fetching a resource, scouting) I may leave " +
            "the loaded area: while I am out there the game keeps the zones around me " +
            "loaded. Only in a singleplayer world or a world you host with no other " +
            "players, no farther and no longer than the settings allow; if the frame rate " +
            "drops I shrink the area and come back to you."),
        new("perm.trips.phrase", "«можешь уходить далеко сам» разрешает, «не уходи далеко один» запрещает",
            "\"you may go far on your own\" allows it, \"do not go far alone\" forbids it"),
        new("perm.note.trips_default",
            "Пока ты не выбирал, это право включено по умолчанию. «Не уходи далеко " +
            "один» или выключатель запретят его насовсем, пока не разрешишь снова.",
            "Until you choose, this right is on by default. \"Do not go far alone\" or " +
            "the switch withdraws it for good until you allow it again."),
        new("perm.note.trips_config",
            "Сейчас это выключено в настройках мода ([ActiveWorld] Enabled=false): право " +
            "сохранится, но пока оно не включено там, далеко я один не уйду.",
            "This is switched off in the mod settings ([ActiveWorld] Enabled=false): the " +
            "right is saved, but until it is switched on there I will not go far alone."),
        // Autonomous campaigns.
        new("perm.campauto.title", "Кампании: вести цель самому", "Campaigns: pursue a goal on my own"),
        new("perm.campauto.explain",
            "Главное право: без него кампания только предлагается и ничего сама не " +
            "делает. С ним иду по плану один этап за раз; опасность, твоя команда и " +
            "разговор важнее, снять право можно в любой момент.",
            "The master right: without it a campaign is only proposed and does nothing by itself. " +
            "With it I follow the plan one stage at a time; danger, your command and a " +
            "conversation come first, and you can withdraw it at any moment."),
        new("perm.campauto.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),
        new("perm.campboss.title", "Кампании: бой с боссами", "Campaigns: boss fights"),
        new("perm.campboss.explain",
            "Можно призвать босса на алтаре и сразиться с ним, когда я готов (здоровье, " +
            "еда, снаряжение). Самое опасное из прав; нужно и первое право.",
            "I may summon a boss at its altar and fight it when I am ready (health, food, " +
            "gear). The most dangerous right; the first right is needed too."),
        new("perm.campboss.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),
        new("perm.campdungeon.title", "Кампании: заходить в подземелья", "Campaigns: enter dungeons"),
        new("perm.campdungeon.explain",
            "Можно зайти в склеп или другое подземелье за нужной добычей и вернуться. Нужно и первое право.",
            "I may enter a crypt or another dungeon for the loot a plan needs and come back. The first right is needed too."),
        new("perm.campdungeon.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),
        new("perm.campbuild.title", "Кампании: строить станции", "Campaigns: build stations"),
        new("perm.campbuild.explain",
            "Можно ставить верстак, плавильню, кузницу и постройки, которых не хватает плану. Материалы" +
            " расходуются настоящие. Нужно и первое право.",
            "I may place the workbench, smelter, forge and structures a plan lacks. Real materials are spent. The first right is needed too."),
        new("perm.campbuild.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),
        new("perm.campfar.title", "Кампании: уходить далеко от базы", "Campaigns: travel far from base"),
        new("perm.campfar.explain",
            "Без этого права кампания держится в безопасном радиусе вокруг базы. С ним могу идти за поиском и добычей дальше, в " +
            "пределах дальнего выхода из настроек мода. Нужно и первое право.",
            "Without it a campaign stays within the safe radius around the base. With it I may go farther for a search or a haul, within the far-trip limits of the mod settings. The first right is needed too."),
        new("perm.campfar.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),
        new("perm.campbox.title", "Кампании: брать материалы из сундуков", "Campaigns: use chests for materials"),
        new("perm.campbox.explain",
            "Можно брать материалы из сундуков, которые ты разрешил, и складывать готовое в разрешённый сундук. " +
            "Чужие и неразрешённые сундуки не трогаю. Нужно и первое право.",
            "I may take materials from chests you permitted and put finished goods into a permitted chest. Other chests stay untouched. The first right is needed too."),
        new("perm.campbox.phrase", "«разрешаю кампании» включает все права кампании сразу, «запрещаю кампании» выключает все; отдельное право меняется только этим переключателем", "\"allow campaigns\" turns all campaign rights on at once, \"forbid campaigns\" turns them all off; one right is changed by its switch only"),

        new("perm.reports.title", "Докладывать самому", "Report on its own"),
        new("perm.reports.explain",
            "Коротко сообщаю итог поручения, блокировку и решение, которое нужно от " +
            "тебя; не в бою и не во время разговора. Ответ «да», «нет» или «позже» " +
            "относится к последнему вопросу.",
            "I briefly tell you a task's outcome, a block and a decision I need from " +
            "you; never in a fight or during a conversation. A short answer yes, no or " +
            "later refers to my last question."),
        new("perm.reports.phrase", "«докладывай» включает, «не докладывай» выключает",
            "\"reports on\" turns it on, \"do not report\" turns it off"),

        new("perm.farm.title", "Огород", "Garden plot"),
        new("perm.farm.explain",
            "Участок, который ты отдал под огород: сажаю на нём настоящие семена и " +
            "собираю созревшее. Участок задаётся только фразой на том месте, где я " +
            "стою (радиус 3–12 м); здесь его можно закрыть.",
            "The plot you handed over for a garden: I plant real seeds on it and pick " +
            "what ripens. A plot is handed over only by a phrase at the spot where I " +
            "stand (radius 3-12 m); here you can close it."),
        new("perm.farm.phrase",
            "«можешь вести огород здесь» отдаёт участок, «закрой огород» закрывает, «что с огородом» показывает",
            "\"tend the garden here\" hands the plot over, \"close the garden\" closes it, \"garden status\" shows it"),
        new("perm.farm.button", "Закрыть огород", "Close the garden"),

        new("perm.trusted.title", "Доверенные", "Trusted players"),
        new("perm.trusted.explain",
            "Доверенные могут звать, останавливать и отводить меня, но не трогают вещи, " +
            "карту и опасные поручения. Список меняет только владелец, лично и рядом со " +
            "мной.",
            "Trusted players may call, stop and pull me back, but they do not touch my " +
            "items, the map or dangerous orders. Only the owner changes the list, in " +
            "person and next to me."),
        new("perm.trusted.phrase",
            "«доверяю Имя» добавляет, «не доверяю Имя» убирает, «кому ты доверяешь» показывает",
            "\"trust Name\" adds, \"do not trust Name\" removes, \"who do you trust\" shows"),

        new("perm.language.title", "Языковой модуль", "Language module"),
        new("perm.language.explain",
            "Необязательный внешний модуль для свободной речи. Бой и навигация его не " +
            "ждут; любое действие всё равно проходит обычные проверки прав и расстояния.",
            "An optional external module for free speech. Combat and navigation never " +
            "wait for it; every action still passes the usual checks of rights and " +
            "distance."),
        new("perm.language.phrase",
            "в конфигурации мода: LanguageModule / Enabled (по умолчанию выключен)",
            "in the mod config: LanguageModule / Enabled (off by default)"),
    };

    /// <summary>
    /// Built from All when the type initializes. Static initializers run in text order, so this
    /// field must stay below All. If it were placed above, Build would iterate a null array and the
    /// type would fail to initialize. Because Entry is a value type, the dictionary holds copies,
    /// so writing a new element into All afterwards does not change what TryGet or Format return.
    /// </summary>
    private static readonly Dictionary<string, Entry> ByKey = Build();

    /// <summary>
    /// Indexes All by key into a fresh dictionary. It runs once, as the initializer of ByKey, and
    /// nothing writes to the map afterwards.
    /// </summary>
    private static Dictionary<string, Entry> Build()
    {
        // Ordinal comparison makes lookups exact and case-sensitive: "perm.Tab" does not find
        // "perm.tab". Results also do not depend on the current culture.
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Walks All in declaration order; that order matters only when two entries share a key.
        foreach (Entry entry in All)
        {
            // Uses indexer assignment rather than Add, so a duplicated key does not throw.
            // Instead, the entry later in All replaces the earlier one.
            map[entry.Key] = entry;
        }

        return map;
    }

    /// <summary>The entry for a key; false for a key that is not defined.</summary>
    public static bool TryGet(string key, out Entry entry)
    {
        // A read-only lookup in the prebuilt map. A null key throws ArgumentNullException from the
        // dictionary rather than returning false. On a miss, entry is set to default with null
        // strings.
        return ByKey.TryGetValue(key, out entry);
    }

    /// <summary>
    /// Turns a refusal reason into its text key, so each reason needs a perm.block entry named
    /// after its member in lower case.
    /// </summary>
    public static string BlockKey(PermissionBlock block)
    {
        // For example, a member named JournalLocked would become perm.block.journallocked, which
        // All defines. None yields the empty string, which Format returns unchanged as an unknown
        // key. A member with no matching entry also reaches Format as an unknown key and is shown
        // as the raw key text. The same happens to a numeric value that has no member name, since
        // ToString then returns the digits.
        return block != PermissionBlock.None ? "perm.block." + block.ToString().ToLowerInvariant() : "";
    }

    /// <summary>
    /// Builds a section heading key from the member name, using the same lower-casing rule as
    /// BlockKey but with no special case for any member.
    /// </summary>
    public static string SectionKey(PermissionSection section)
    {
        // A member named Routine would give perm.section.routine. The table defines headings for
        // self, routine, other and campaign; any other name passes through Format as a raw key.
        return "perm.section." + section.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Formats a defined text through the given translator; an unknown key is
    /// returned as it is. Arguments are formatted with the invariant culture.
    /// </summary>
    public static string Format(string key, Func<string, string, string, string> translate,
        params object[] args)
    {
        // Looks up the entry first, so the translator is consulted only for keys defined in All. A
        // null key throws here, just as in TryGet.
        if (!ByKey.TryGetValue(key, out Entry entry))
        {
            // An unknown key comes back verbatim and untranslated, and any args are ignored. This
            // includes the empty string that BlockKey returns for None.
            return key;
        }

        // A missing translation falls back to Russian.
        string format = translate(entry.Key, entry.Ru, entry.En);
        // Only null and empty count as missing. A whitespace-only result from the translator is
        // kept and shown as it is.
        if (string.IsNullOrEmpty(format))
        {
            // The Russian form then also decides which arguments the placeholders below consume.
            format = entry.Ru;
        }

        // With no arguments, or with args passed explicitly as null, the text skips string.Format,
        // so braces stay literal. For example, Format("perm.last", t) with no arguments yields
        // "Last answer: {0}" in English. Braces in the text cannot throw on this path.
        if (args == null || args.Length == 0)
        {
            return format;
        }

        // string.Format throws FormatException when the chosen text has unbalanced braces or names
        // an index beyond args, such as {1} with one argument. Only that exception is caught.
        // Surplus arguments are ignored without error.
        try
        {
            // The invariant culture renders numbers such as a 6.5 m radius with a dot in both
            // languages, whatever the player's locale.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch (FormatException)
        {
            // Never show a half-filled sentence; fall back to the Russian form.
            return string.Format(CultureInfo.InvariantCulture, entry.Ru, args);
        }
    }
}
