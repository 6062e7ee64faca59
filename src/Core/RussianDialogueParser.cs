/*
 * Turns one line of player chat, in Russian or English, into a DialogueParseResult that holds
 * either a DialogueIntent or a rejection message. Parse first checks and normalizes the raw text.
 * It then tries, in order, a fixed-phrase table, a repeated-stop check, a long chain of
 * specialized phrase parsers, and finally its own regexes for harvesting, gathering and crafting.
 * The first stage that claims the text decides the result, so reordering stages changes which
 * intent wins when several stages could accept the same phrase. This class keeps only read-only
 * static tables and regexes, so it holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Parse is the only public method; the other members are its lookup data and helpers.
    /// </summary>
    public static class RussianDialogueParser
    {
        /// <summary>
        /// Upper limit on the raw input length, checked before normalization. A 241-character line
        /// is rejected even if trimming would shorten it.
        /// </summary>
        public const int MaximumTextCharacters = 240;

        /// <summary>
        /// Optional Russian radius suffix appended to the harvest patterns, such as " в радиусе 12
        /// м" or " радиусом 7,5 метров". The named group radius takes one or two digits with an
        /// optional single decimal after '.' or ','. Its leading space means it attaches directly
        /// after the resource word.
        /// </summary>
        private const string RadiusRu = @"(?: (?:в радиусе|радиусом) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:м|метров|метра))?";
        /// <summary>
        /// English counterpart of the radius suffix, such as " within 8 m" or " radius of 12.5
        /// metres". It uses the same radius group, so the shared harvest code reads it the same
        /// way.
        /// </summary>
        private const string RadiusEn = @"(?: (?:within|radius of|radius) (?<radius>[0-9]{1,2}(?:[.,][0-9])?) ?(?:m|meters|metres))?";
        /// <summary>
        /// Whole-phrase lookup from normalized text to an intent kind, with ordinal comparison.
        /// Keys must already be in the shape Normalize produces: lowercase, 'е' instead of 'ё',
        /// single spaces, no trailing '.', '!' or '?'. A key written any other way can never match.
        /// A hit ends parsing at once with amount 0 and no target. Several phrasings map to the
        /// same kind, and the table is checked before every other stage, so an exact key here
        /// overrides any later parser. Duplicate keys would make the collection initializer throw
        /// during type initialization.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntentKind> Exact = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal)
        {
            { "что ты делаешь", DialogueIntentKind.Status },
            { "чем занимаешься", DialogueIntentKind.Status },
            { "статус", DialogueIntentKind.Status },
            { "почему остановился", DialogueIntentKind.WhyStopped },
            { "почему ты остановился", DialogueIntentKind.WhyStopped },
            { "почему ты перестал работать", DialogueIntentKind.WhyStopped },
            { "почему перестал работать", DialogueIntentKind.WhyStopped },
            { "почему не пошел за мной через портал", DialogueIntentKind.WhyStopped },
            { "почему ты не пошел за мной через портал", DialogueIntentKind.WhyStopped },
            { "почему не пошла за мной через портал", DialogueIntentKind.WhyStopped },
            { "почему ты не пошла за мной через портал", DialogueIntentKind.WhyStopped },
            { "почему не пошел через портал", DialogueIntentKind.WhyStopped },
            { "почему ты не пошел через портал", DialogueIntentKind.WhyStopped },
            { "почему не прошел через портал", DialogueIntentKind.WhyStopped },
            { "почему ты не прошел через портал", DialogueIntentKind.WhyStopped },
            { "почему ты не прошел за мной через портал", DialogueIntentKind.WhyStopped },
            { "почему не прошел за мной через портал", DialogueIntentKind.WhyStopped },
            { "why didn't you follow me through the portal", DialogueIntentKind.WhyStopped },
            { "why did you not follow me through the portal", DialogueIntentKind.WhyStopped },
            { "why didn't you come through the portal", DialogueIntentKind.WhyStopped },
            { "почему не пошел за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему ты не пошел за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему не пошла за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему ты не пошла за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему не пошел за мной в крипту", DialogueIntentKind.WhyStopped },
            { "почему ты не пошел за мной в крипту", DialogueIntentKind.WhyStopped },
            { "почему не пошла за мной в крипту", DialogueIntentKind.WhyStopped },
            { "почему ты не пошла за мной в крипту", DialogueIntentKind.WhyStopped },
            { "почему не пошел в подземелье", DialogueIntentKind.WhyStopped },
            { "почему ты не пошел в подземелье", DialogueIntentKind.WhyStopped },
            { "почему не зашел за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему ты не зашел за мной в подземелье", DialogueIntentKind.WhyStopped },
            { "почему не вышел за мной из подземелья", DialogueIntentKind.WhyStopped },
            { "почему ты не вышел за мной из подземелья", DialogueIntentKind.WhyStopped },
            { "почему ты остался в подземелье", DialogueIntentKind.WhyStopped },
            { "почему ты остался снаружи", DialogueIntentKind.WhyStopped },
            { "why didn't you follow me into the dungeon", DialogueIntentKind.WhyStopped },
            { "why did you not follow me into the dungeon", DialogueIntentKind.WhyStopped },
            { "why didn't you follow me into the crypt", DialogueIntentKind.WhyStopped },
            { "why didn't you follow me out of the dungeon", DialogueIntentKind.WhyStopped },
            { "что тебе нужно", DialogueIntentKind.Needs },
            { "что нужно", DialogueIntentKind.Needs },
            { "что ты умеешь", DialogueIntentKind.Capabilities },
            { "что можешь", DialogueIntentKind.Capabilities },
            { "что не умеешь", DialogueIntentKind.Capabilities },
            { "что ты помнишь", DialogueIntentKind.Memory },
            { "помнишь меня", DialogueIntentKind.Memory },
            { "какой у тебя характер", DialogueIntentKind.Personality },
            { "пойдем со мной", DialogueIntentKind.Follow },
            { "иди за мной", DialogueIntentKind.Follow },
            { "следуй", DialogueIntentKind.Follow },
            { "следуй за мной", DialogueIntentKind.Follow },
            { "за мной", DialogueIntentKind.Follow },
            { "следуй за мной и собирай", DialogueIntentKind.FollowAndGather },
            { "за мной и собирай все", DialogueIntentKind.FollowAndGather },
            { "идем и собираем", DialogueIntentKind.FollowAndGather },
            { "стой", DialogueIntentKind.Stay },
            { "жди", DialogueIntentKind.Stay },
            { "останься здесь", DialogueIntentKind.Stay },
            { "замри", DialogueIntentKind.Stay },
            { "замри на месте", DialogueIntentKind.Stay },
            { "погоди", DialogueIntentKind.Stay },
            { "halt", DialogueIntentKind.Stay },
            { "freeze", DialogueIntentKind.Stay },
            { "follow", DialogueIntentKind.Follow },
            { "идем", DialogueIntentKind.Follow },
            { "охраняй эту точку", DialogueIntentKind.Guard },
            { "охраняй это место", DialogueIntentKind.Guard },
            { "держи позицию", DialogueIntentKind.Guard },
            { "подбирай лежащие предметы рядом", DialogueIntentKind.Collect },
            { "подбирай предметы рядом", DialogueIntentKind.Collect },
            { "собирай дикорастущие ресурсы", DialogueIntentKind.Forage },
            { "собери до 20 дикорастущих ресурсов в радиусе 12 м", DialogueIntentKind.Forage },
            { "экипировать доступное", DialogueIntentKind.Equip },
            { "надень доступное снаряжение", DialogueIntentKind.Equip },
            { "домой", DialogueIntentKind.ReturnHome },
            { "возвращайся домой", DialogueIntentKind.ReturnHome },
            { "это наш дом", DialogueIntentKind.SetHome },
            { "назначь дом здесь", DialogueIntentKind.SetHome },
            { "база здесь", DialogueIntentKind.SetHome },
            { "назначь базу здесь", DialogueIntentKind.SetHome },
            { "это наша база", DialogueIntentKind.SetHome },
            { "set base here", DialogueIntentKind.SetHome },
            { "this is our base", DialogueIntentKind.SetHome },
            { "make this our base", DialogueIntentKind.SetHome },
            { "отступаем", DialogueIntentKind.Retreat },
            { "отступай", DialogueIntentKind.Retreat },
            { "отступи", DialogueIntentKind.Retreat },
            { "отходим", DialogueIntentKind.Retreat },
            { "убегай", DialogueIntentKind.Retreat },
            { "беги отсюда", DialogueIntentKind.Retreat },
            { "уходим отсюда", DialogueIntentKind.Retreat },
            { "сваливаем", DialogueIntentKind.Retreat },
            { "ты голоден", DialogueIntentKind.Needs },
            { "есть хочешь", DialogueIntentKind.Needs },
            { "ты хочешь есть", DialogueIntentKind.Needs },
            { "ты устал", DialogueIntentKind.Needs },
            { "как ты себя чувствуешь", DialogueIntentKind.Needs },
            { "как самочувствие", DialogueIntentKind.Needs },
            { "как здоровье", DialogueIntentKind.Needs },
            { "как твое здоровье", DialogueIntentKind.Needs },
            { "сколько у тебя здоровья", DialogueIntentKind.Needs },
            { "сколько у тебя сил", DialogueIntentKind.Needs },
            { "ты ранен", DialogueIntentKind.Needs },
            { "ты в порядке", DialogueIntentKind.Needs },
            { "у тебя есть еда", DialogueIntentKind.Needs },
            { "покажи карту", DialogueIntentKind.MapVisited },
            { "покажи свою карту", DialogueIntentKind.MapVisited },
            { "не нападай первым", DialogueIntentKind.NoAttackFirst },
            { "не атакуй первым", DialogueIntentKind.NoAttackFirst },
            { "разрешаю атаковать первым", DialogueIntentKind.AttackFirst },
            { "можешь атаковать первым", DialogueIntentKind.AttackFirst },
            { "можешь нападать первым", DialogueIntentKind.AttackFirst },
            { "разрешаю нападать первым", DialogueIntentKind.AttackFirst },
            { "не преследуй", DialogueIntentKind.NoChase },
            { "продолжай", DialogueIntentKind.Resume },
            { "возвращайся к работе", DialogueIntentKind.Resume },
            { "продолжи", DialogueIntentKind.Resume },
            { "продолжаем", DialogueIntentKind.Resume },
            { "продолжай работу", DialogueIntentKind.Resume },
            { "продолжи работу", DialogueIntentKind.Resume },
            { "продолжай поручение", DialogueIntentKind.Resume },
            { "продолжи поручение", DialogueIntentKind.Resume },
            { "продолжай приказ", DialogueIntentKind.Resume },
            { "продолжи приказ", DialogueIntentKind.Resume },
            { "продолжай дело", DialogueIntentKind.Resume },
            { "продолжи дело", DialogueIntentKind.Resume },
            { "возобнови", DialogueIntentKind.Resume },
            { "возобнови работу", DialogueIntentKind.Resume },
            { "возобнови задачу", DialogueIntentKind.Resume },
            { "работай дальше", DialogueIntentKind.Resume },
            { "вернись к работе", DialogueIntentKind.Resume },
            { "вернись к делу", DialogueIntentKind.Resume },
            { "дальше", DialogueIntentKind.Resume },
            { "продолжай то что делал", DialogueIntentKind.Resume },
            { "продолжи то что делал", DialogueIntentKind.Resume },
            { "continue", DialogueIntentKind.Resume },
            { "resume", DialogueIntentKind.Resume },
            { "go on", DialogueIntentKind.Resume },
            { "carry on", DialogueIntentKind.Resume },
            { "keep going", DialogueIntentKind.Resume },
            { "keep working", DialogueIntentKind.Resume },
            { "continue working", DialogueIntentKind.Resume },
            { "continue the task", DialogueIntentKind.Resume },
            { "отмени прошлую задачу", DialogueIntentKind.Cancel },
            { "отмени задачу", DialogueIntentKind.Cancel },
            { "отмени все", DialogueIntentKind.Cancel },
            { "отмена", DialogueIntentKind.Cancel },
            { "стоп все", DialogueIntentKind.Cancel },
            { "отмени команду", DialogueIntentKind.Cancel },
            { "отмени текущую задачу", DialogueIntentKind.Cancel },
            { "отмени текущее поручение", DialogueIntentKind.Cancel },
            { "отмени текущий приказ", DialogueIntentKind.Cancel },
            { "отмени работу", DialogueIntentKind.Cancel },
            { "отмени это", DialogueIntentKind.Cancel },
            { "отмените", DialogueIntentKind.Cancel },
            { "отменяй", DialogueIntentKind.Cancel },
            { "брось это", DialogueIntentKind.Cancel },
            { "cancel the task", DialogueIntentKind.Cancel },
            { "cancel the order", DialogueIntentKind.Cancel },
            { "cancel the command", DialogueIntentKind.Cancel },
            { "cancel it", DialogueIntentKind.Cancel },
            { "abort", DialogueIntentKind.Cancel },
            { "never mind", DialogueIntentKind.Cancel },
            { "где ты был", DialogueIntentKind.MapVisited },
            { "покажи где ты был", DialogueIntentKind.MapVisited },
            { "дай мне свою карту", DialogueIntentKind.MapGive },
            { "передай мне свою карту", DialogueIntentKind.MapGive },
            { "получить карту npc", DialogueIntentKind.MapGive },
            { "возьми мою карту", DialogueIntentKind.MapReceive },
            { "вот моя карта", DialogueIntentKind.MapReceive },
            { "передать свою карту", DialogueIntentKind.MapReceive },
            { "обменяемся картами", DialogueIntentKind.MapExchange },
            { "обменяться картами", DialogueIntentKind.MapExchange },
            { "передай только новые открытия", DialogueIntentKind.MapNew },
            { "получить новые открытия", DialogueIntentKind.MapNew },
            { "покажи опасные места", DialogueIntentKind.MapDanger },
            { "покажи найденные ресурсы", DialogueIntentKind.MapResources },
            { "съешь подходящую еду", DialogueIntentKind.Eat },
            { "где ты умер", DialogueIntentKind.DeathWhere },
            { "где ты погиб", DialogueIntentKind.DeathWhere },
            { "где ты умерла", DialogueIntentKind.DeathWhere },
            { "where did you die", DialogueIntentKind.DeathWhere },
            { "где мои вещи", DialogueIntentKind.DeathWhere },
            { "где твои вещи", DialogueIntentKind.DeathWhere },
            { "где могила", DialogueIntentKind.DeathWhere },
            { "где твоя могила", DialogueIntentKind.DeathWhere },
            { "where are your things", DialogueIntentKind.DeathWhere },
            { "where is your grave", DialogueIntentKind.DeathWhere },
            { "что случилось", DialogueIntentKind.DeathWhat },
            { "что с тобой случилось", DialogueIntentKind.DeathWhat },
            { "что произошло", DialogueIntentKind.DeathWhat },
            { "what happened", DialogueIntentKind.DeathWhat },
            { "почему ты умер", DialogueIntentKind.DeathWhy },
            { "почему ты погиб", DialogueIntentKind.DeathWhy },
            { "почему умер", DialogueIntentKind.DeathWhy },
            { "от чего ты умер", DialogueIntentKind.DeathWhy },
            { "why did you die", DialogueIntentKind.DeathWhy },
            { "вернись за вещами", DialogueIntentKind.RecoverBelongings },
            { "забери свои вещи", DialogueIntentKind.RecoverBelongings },
            { "забери вещи", DialogueIntentKind.RecoverBelongings },
            { "иди за своими вещами", DialogueIntentKind.RecoverBelongings },
            { "go back for your things", DialogueIntentKind.RecoverBelongings },
            { "recover your items", DialogueIntentKind.RecoverBelongings },
            { "подтверждаю возврат", DialogueIntentKind.RecoverConfirm },
            { "confirm recovery", DialogueIntentKind.RecoverConfirm },
            { "построй небольшой дом здесь", DialogueIntentKind.BuildHouse },
            { "построй небольшой дом", DialogueIntentKind.BuildHouse },
            { "построй навес здесь", DialogueIntentKind.BuildShelter },
            { "построй навес", DialogueIntentKind.BuildShelter },
            { "построй склад здесь", DialogueIntentKind.BuildStorage },
            { "построй склад", DialogueIntentKind.BuildStorage },
            { "покажи план настила", DialogueIntentKind.BuildPlatform },
            { "покажи план ограды", DialogueIntentKind.BuildFence },
            { "подтверждаю стройку", DialogueIntentKind.BuildConfirm },
            { "подтверждаю постройку", DialogueIntentKind.BuildConfirm },
            { "confirm building", DialogueIntentKind.BuildConfirm },
            { "что ты строишь", DialogueIntentKind.Status },
            { "что строишь", DialogueIntentKind.Status },
            { "что со стройкой", DialogueIntentKind.Status },
            { "как стройка", DialogueIntentKind.Status },
            { "как продвигается стройка", DialogueIntentKind.Status },
            { "статус стройки", DialogueIntentKind.Status },
            { "what are you building", DialogueIntentKind.Status },
            { "building status", DialogueIntentKind.Status },
            { "достроить", DialogueIntentKind.Resume },
            { "достраивай", DialogueIntentKind.Resume },
            { "дострой", DialogueIntentKind.Resume },
            { "продолжи стройку", DialogueIntentKind.Resume },
            { "продолжай стройку", DialogueIntentKind.Resume },
            { "finish building", DialogueIntentKind.Resume },
            { "continue building", DialogueIntentKind.Resume },
            { "отмени стройку", DialogueIntentKind.Cancel },
            { "отменить стройку", DialogueIntentKind.Cancel },
            { "прекрати стройку", DialogueIntentKind.Cancel },
            { "хватит строить", DialogueIntentKind.Cancel },
            { "cancel building", DialogueIntentKind.Cancel },
            { "stop building", DialogueIntentKind.Cancel },
            { "подтверждаю изготовление", DialogueIntentKind.CraftChainConfirm },
            { "подтверждаю цепочку", DialogueIntentKind.CraftChainConfirm },
            { "confirm crafting", DialogueIntentKind.CraftChainConfirm },
            { "продолжай изготовление", DialogueIntentKind.CraftChainResume },
            { "продолжи изготовление", DialogueIntentKind.CraftChainResume },
            { "продолжить изготовление", DialogueIntentKind.CraftChainResume },
            { "продолжи цепочку", DialogueIntentKind.CraftChainResume },
            { "resume crafting", DialogueIntentKind.CraftChainResume },
            { "отмени изготовление", DialogueIntentKind.CraftChainCancel },
            { "отменить изготовление", DialogueIntentKind.CraftChainCancel },
            { "cancel crafting", DialogueIntentKind.CraftChainCancel },
            { "разведай окрестности и вернись", DialogueIntentKind.Scout },
            { "сходи на разведку", DialogueIntentKind.Scout },
            { "иди на разведку", DialogueIntentKind.Scout },
            { "сходи в разведку", DialogueIntentKind.Scout },
            { "не докладывай", DialogueIntentKind.ReportsOff },
            { "не докладывай сам", DialogueIntentKind.ReportsOff },
            { "не докладывай мне", DialogueIntentKind.ReportsOff },
            { "не сообщай сам", DialogueIntentKind.ReportsOff },
            { "do not report", DialogueIntentKind.ReportsOff },
            { "stop reporting", DialogueIntentKind.ReportsOff },
            { "reports off", DialogueIntentKind.ReportsOff },
            { "докладывай", DialogueIntentKind.ReportsOn },
            { "докладывай сам", DialogueIntentKind.ReportsOn },
            { "докладывай мне", DialogueIntentKind.ReportsOn },
            { "сообщай сам", DialogueIntentKind.ReportsOn },
            { "report to me", DialogueIntentKind.ReportsOn },
            { "reports on", DialogueIntentKind.ReportsOn },
            { "status", DialogueIntentKind.Status },
            { "pick up items nearby", DialogueIntentKind.Collect },
            { "pick up nearby items", DialogueIntentKind.Collect },
            { "pick up the items nearby", DialogueIntentKind.Collect },
            { "forage", DialogueIntentKind.Forage },
            { "gather wild resources", DialogueIntentKind.Forage },
            { "gather wild plants", DialogueIntentKind.Forage },
            { "what can you do", DialogueIntentKind.Capabilities },
            { "what are you able to do", DialogueIntentKind.Capabilities },
            { "what are your capabilities", DialogueIntentKind.Capabilities },
            { "what do you remember", DialogueIntentKind.Memory },
            { "what is your personality", DialogueIntentKind.Personality },
            { "what is your character", DialogueIntentKind.Personality },
            { "follow me and gather", DialogueIntentKind.FollowAndGather },
            { "follow me and collect", DialogueIntentKind.FollowAndGather },
            { "retreat", DialogueIntentKind.Retreat },
            { "fall back", DialogueIntentKind.Retreat },
            { "run away", DialogueIntentKind.Retreat },
            { "home", DialogueIntentKind.ReturnHome },
            { "this is our home", DialogueIntentKind.SetHome },
            { "make this our home", DialogueIntentKind.SetHome },
            { "set home here", DialogueIntentKind.SetHome },
            { "set the base here", DialogueIntentKind.SetHome },
            { "do not attack first", DialogueIntentKind.NoAttackFirst },
            { "dont attack first", DialogueIntentKind.NoAttackFirst },
            { "don't attack first", DialogueIntentKind.NoAttackFirst },
            { "you may attack first", DialogueIntentKind.AttackFirst },
            { "you can attack first", DialogueIntentKind.AttackFirst },
            { "i allow you to attack first", DialogueIntentKind.AttackFirst },
            { "do not chase", DialogueIntentKind.NoChase },
            { "dont chase", DialogueIntentKind.NoChase },
            { "don't chase", DialogueIntentKind.NoChase },
            { "eat", DialogueIntentKind.Eat },
            { "eat something", DialogueIntentKind.Eat },
            { "eat food", DialogueIntentKind.Eat },
            { "equip available gear", DialogueIntentKind.Equip },
            { "continue crafting", DialogueIntentKind.CraftChainResume },
            { "show the platform plan", DialogueIntentKind.BuildPlatform },
            { "show the fence plan", DialogueIntentKind.BuildFence },
            { "where have you been", DialogueIntentKind.MapVisited },
            { "show your map", DialogueIntentKind.MapVisited },
            { "show me your map", DialogueIntentKind.MapVisited },
            { "give me your map", DialogueIntentKind.MapGive },
            { "take my map", DialogueIntentKind.MapReceive },
            { "here is my map", DialogueIntentKind.MapReceive },
            { "exchange maps", DialogueIntentKind.MapExchange },
            { "swap maps", DialogueIntentKind.MapExchange },
            { "give me only the new discoveries", DialogueIntentKind.MapNew },
            { "show dangerous places", DialogueIntentKind.MapDanger },
            { "show the resources you found", DialogueIntentKind.MapResources },
            { "go back for my things", DialogueIntentKind.RecoverBelongings }
        };

        /// <summary>
        /// Russian wood harvest: a chop or mine verb, an optional 1–3 digit amount, then a wood
        /// word, then the optional radius. \A and \z require the whole normalized text to match.
        /// Like the other regexes here, each match is limited to 250 ms, and exceeding that throws
        /// RegexMatchTimeoutException.
        /// </summary>
        private static readonly Regex HarvestWood = new Regex(@"\A(?:сруби|руби|наруби|нарубай|добудь|добывай)(?: (?<amount>[0-9]{1,3}))? (?:дерева|дерево|деревьев|древесины|древесину|дров|дрова)" + RadiusRu + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Russian ore harvest. The named ore group captures the resource phrase, which Parse later
        /// maps by prefix to CopperOre, TinOre or IronScrap. Example: "добудь 5 медной руды" gives
        /// amount 5 and ore "медной руды".
        /// </summary>
        private static readonly Regex HarvestOre = new Regex(@"\A(?:добудь|добывай)(?: (?<amount>[0-9]{1,3}))? (?<ore>медь|меди|медную руду|медной руды|железной руды|железную руду|железо|железа|железный лом|железного лома|металлолом|металлолома|оловянную руду|оловянной руды)" + RadiusRu + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// English wood harvest. The lookahead in get(?= [0-9]) lets "get" count only when a space
        /// and a digit follow, so "get 10 wood" matches but "get wood" does not. It runs on the
        /// text after SpokenNumbers.ToDigitsEnglish.
        /// </summary>
        private static readonly Regex HarvestWoodEn = new Regex(@"\A(?:chop(?: down)?|cut(?: down)?|fell|harvest|grab|get(?= [0-9]))(?: (?<amount>[0-9]{1,3}))? (?:trees?|wood|logs?)" + RadiusEn + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// English ore harvest with mine or harvest as the verb. It accepts bare "tin" as well as
        /// "tin ore".
        /// </summary>
        private static readonly Regex HarvestOreEn = new Regex(@"\A(?:mine|harvest)(?: (?<amount>[0-9]{1,3}))? (?<ore>copper(?: ore)?|iron(?: scrap)?|scrap(?: iron| metal)?|tin ore|tin)" + RadiusEn + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// English ore harvest with get or grab. As in the wood pattern, "get" needs a following
        /// number. Unlike HarvestOreEn, bare "tin" is not in the ore list here.
        /// </summary>
        private static readonly Regex HarvestOreGetEn = new Regex(@"\A(?:get(?= [0-9])|grab)(?: (?<amount>[0-9]{1,3}))? (?<ore>copper(?: ore)?|iron(?: scrap)?|scrap(?: iron| metal)?|tin ore)" + RadiusEn + @"\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Russian "добудь N" for wood or stone with a mandatory amount of 1–999 and no leading
        /// zero. Group 1 is the amount and group 2 the resource word. It is tried only after the
        /// harvest patterns and the exact-gather parser have declined.
        /// </summary>
        private static readonly Regex Gather = new Regex(@"\Aдобудь ([1-9][0-9]{0,2}) (дерева|дерево|древесины|древесину|камня|камень)\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Same shape as Gather but with the verb "собери". Parse treats such text as ambiguous: it
        /// offers it to LooseGatherParser and otherwise rejects it.
        /// </summary>
        private static readonly Regex AmbiguousGather = new Regex(@"\Aсобери ([1-9][0-9]{0,2}) (дерева|дерево|древесины|древесину|камня|камень)\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Fixed Russian craft orders for three items with an optional amount of 1–99. Parse later
        /// rejects amounts above 10.
        /// </summary>
        private static readonly Regex Craft = new Regex(@"\Aсоздай(?: ([1-9][0-9]?))? (молот|дубину|каменный топор)\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Open-ended craft order: a craft verb in either language, an optional amount before the
        /// name, then an item name of one to six words made of Latin or Cyrillic letters,
        /// apostrophes or hyphens. Example: "craft 2 bronze axe" gives amount "2" and name "bronze
        /// axe".
        /// </summary>
        private static readonly Regex CraftAny = new Regex(@"\A(?:создай|создать|сделай|изготовь|скрафти|крафти|смастери|наделай|craft|make|create)(?: (?<amount>[0-9]{1,3}))? (?<name>[a-zа-я'\-]+(?: [a-zа-я'\-]+){0,5})\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Same verbs and name shape as CraftAny but with the amount at the end, such as "сделай
        /// факел 5". It is tried only when CraftAny fails.
        /// </summary>
        private static readonly Regex CraftAnyTail = new Regex(@"\A(?<verb>создай|создать|сделай|изготовь|скрафти|крафти|смастери|наделай|craft|make|create) (?<name>[a-zа-я'\-]+(?: [a-zа-я'\-]+){0,5}) (?<amount>[0-9]{1,3})\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Finds connective or source words inside a captured craft name. A hit means the text
        /// describes a sequence or a stock order rather than one item name, so the open-ended craft
        /// branch is skipped. Example: the name "axe then sword" contains " then ".
        /// </summary>
        private static readonly Regex CraftAnyNoise = new Regex(@"(?:\A| )(?:и|потом|затем|из|then|and|from|запас|stock)(?: |\z)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Runs the stages in a fixed order and returns the first result any stage produces. When
        /// nothing claims the text it falls through to a NotUnderstood rejection. Most stages
        /// receive the normalized text, but a few also receive or use the raw input, so they see
        /// the original casing and punctuation.
        /// </summary>
        public static DialogueParseResult Parse(string input)
        {
            // Null, empty or whitespace-only input is rejected before any other work.
            if (string.IsNullOrWhiteSpace(input))
                return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.EmptyInput));
            // The length limit applies to the raw string, including surrounding spaces.
            if (input.Length > MaximumTextCharacters)
                return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.TooLong));
            // Any control character, including newline, carriage return and tab, rejects the whole
            // input with the multi-line message. This also means Normalize only has to collapse
            // ordinary spaces.
            foreach (char value in input)
            {
                if (char.IsControl(value))
                    return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.MultiLine));
            }
            // Normalization can empty the text, for example when the input was only punctuation or
            // when the folding and courtesy-stripping steps remove every word. That case is
            // treated as empty input.
            string normalized = Normalize(input);
            if (normalized.Length == 0)
                return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.EmptyInput));
            // Exact phrases get priority over every pattern-based stage. The intent has amount 0,
            // an empty target, no request and radius 0.
            if (Exact.TryGetValue(normalized, out DialogueIntentKind direct))
                return DialogueParseResult.Parsed(new DialogueIntent(direct, 0, "", null, 0.0f, false));
            // Handles chants such as "стой, стой" before the phrase parsers, so they are never
            // seen as a stray verb by a later stage.
            if (RepeatedStop(normalized, out DialogueIntentKind stop))
            {
                return DialogueParseResult.Parsed(new DialogueIntent(stop, 0, "", null, 0.0f, false));
            }
            // From here on, each phrase parser returns true only when it produced a result, and
            // that result, accepted or rejected, ends parsing. Earlier parsers win over later ones
            // for overlapping phrases.
            if (PortalPhraseParser.TryParse(normalized, out DialogueParseResult portal))
                return portal;
            if (SurveyPhraseParser.TryParse(normalized, out DialogueParseResult survey))
                return survey;
            if (RoutinePhraseParser.TryParse(normalized, out DialogueParseResult routine))
                return routine;
            // This parser is the only one in the chain before the chest stage that also receives
            // the raw input next to the normalized text.
            if (GearUpgradePhraseParser.TryParse(normalized, input, out DialogueParseResult gearUpgrade))
                return gearUpgrade;
            if (RepairPhraseParser.TryParse(normalized, out DialogueParseResult repair))
                return repair;
            if (GearPhraseParser.TryParse(normalized, out DialogueParseResult gear))
                return gear;
            if (CombatStancePhraseParser.TryParse(normalized, out DialogueParseResult combat))
                return combat;
            if (SneakPhraseParser.TryParse(normalized, out DialogueParseResult sneak))
                return sneak;
            if (StructurePhraseParser.TryParse(normalized, out DialogueParseResult structure))
                return structure;
            if (HaulPhraseParser.TryParse(normalized, out DialogueParseResult haul))
                return haul;
            if (GoalLoopPhraseParser.TryParse(normalized, out DialogueParseResult goalLoop))
                return goalLoop;
            if (SmeltPhraseParser.TryParse(normalized, out DialogueParseResult smelt))
                return smelt;
            if (CharcoalPhraseParser.TryParse(normalized, out DialogueParseResult charcoal))
                return charcoal;
            if (CookingPhraseParser.TryParse(normalized, out DialogueParseResult cook))
                return cook;
            if (FarmPhraseParser.TryParse(normalized, out DialogueParseResult farm))
                return farm;
            if (TerraformPhraseParser.TryParse(normalized, out DialogueParseResult terraform))
                return terraform;
            if (FishingPhraseParser.TryParse(normalized, out DialogueParseResult fishing))
                return fishing;
            if (SilverDowsingPhraseParser.TryParse(normalized, out DialogueParseResult silver))
                return silver;
            // CampaignPhraseParser is consulted at several points in the chain through different
            // entry points. The boss and raid forms come early, and the general form is tried
            // later.
            if (CampaignPhraseParser.TryParseNextBoss(normalized, out DialogueParseResult campaign))
                return campaign;
            if (CampaignPhraseParser.TryParseRaidVillage(normalized, out DialogueParseResult raid))
                return raid;
            if (HusbandryPhraseParser.TryParse(normalized, out DialogueParseResult husbandry))
                return husbandry;
            if (HuntPhraseParser.TryParse(normalized, out DialogueParseResult hunt))
                return hunt;
            if (WoodQuotaPhraseParser.TryParse(normalized, out DialogueParseResult quota))
                return quota;
            // With false here, and with true in the fallbacks further down, the same campaign
            // parser is invoked twice. The true calls happen only after gather parsing has failed,
            // so mission wording that overlaps a gather phrase is first offered to the gather
            // stages.
            if (CampaignPhraseParser.TryParse(normalized, false, out DialogueParseResult dungeonDives))
                return dungeonDives;
            if (MapMarkerPhraseParser.TryParse(normalized, out DialogueParseResult mapMarker))
                return mapMarker;
            if (GatherLimitPhraseParser.TryParse(normalized, out DialogueParseResult gatherLimit))
                return gatherLimit;
            if (KeepStockPhraseParser.TryParse(normalized, out DialogueParseResult keepStock))
                return keepStock;
            if (GivePhraseParser.TryParse(normalized, out DialogueParseResult give))
                return give;
            if (StoragePhraseParser.TryParse(normalized, out DialogueParseResult storage))
                return storage;
            if (CompanionQuestionParser.TryParse(normalized, out DialogueParseResult question))
                return question;
            if (ChestSortPhraseParser.TryParse(normalized, out DialogueParseResult sortChests))
                return sortChests;
            // The chest-right parser works on the raw input instead of the normalized text. Its
            // result object is used both for success and for the refusal check below.
            ChestRightResult chestRight = ChestRightPhraseParser.Parse(input);
            if (chestRight.Success)
            {
                // The action enum is packed into the intent's numeric slot as a byte, and the
                // resource enum is passed as its name string.
                return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.ChestRightOrder, (byte)chestRight.Action, chestRight.Resource.ToString(), null, 0f, false));
            }
            // A chest phrase that failed but is still recognized as a chest request is rejected
            // with the parser's own message, so later generic stages do not reinterpret it.
            if (ChestRightPhraseParser.IsChestRefusal(chestRight, input))
                return DialogueParseResult.Rejected(chestRight.Message);
            // Bring-me parsing runs here with true and again at the very end with false. The final
            // pass is tried only after every other stage has declined.
            if (BringMePhraseParser.TryParse(normalized, true, out var bring))
                return bring;
            if (RemoteTalkPhraseParser.TryParse(normalized, out DialogueParseResult remoteTalk))
                return remoteTalk;
            if (CampPhraseParser.TryParse(normalized, out DialogueParseResult campOrder))
                return campOrder;
            if (KnowledgePhraseParser.TryParse(normalized, out DialogueParseResult knowledgeOrder))
                return knowledgeOrder;
            if (CommanderPhraseParser.TryParse(normalized, out DialogueParseResult commander))
                return commander;
            // The Russian wood pattern is tried on the normalized text. The English patterns need
            // the digit-converted text computed below.
            Match targetWood = HarvestWood.Match(normalized);
            bool targetWoodMatched = targetWood.Success;
            // Computed unconditionally because the English ore patterns below also need it, even
            // when the Russian wood pattern already matched.
            string normalizedEnglish = Altarex.Valheim.LivingCompanion.Core.SpokenNumbers.ToDigitsEnglish(normalized, true);
            if (!targetWoodMatched)
            {
                targetWood = HarvestWoodEn.Match(normalizedEnglish);
                targetWoodMatched = targetWood.Success;
            }
            // The ore patterns are tried in the order Russian, English mine/harvest, English
            // get/grab. The first success is kept.
            Match signedTargetGather = HarvestOre.Match(normalized);
            if (!signedTargetGather.Success)
                signedTargetGather = HarvestOreEn.Match(normalizedEnglish);
            if (!signedTargetGather.Success)
                signedTargetGather = HarvestOreGetEn.Match(normalizedEnglish);
            // Wood takes precedence if both a wood and an ore pattern matched. The ore group is
            // then absent, and the target is forced to "Wood".
            if (targetWoodMatched || signedTargetGather.Success)
            {
                Match targetMatch = targetWoodMatched ? targetWood : signedTargetGather;
                Group amountGroup = targetMatch.Groups["amount"];
                // A missing amount defaults to 20, the largest amount this branch accepts.
                // Example: "добудь меди" yields 20 CopperOre.
                int amountValue = amountGroup.Success ? int.Parse(amountGroup.Value) : 20;
                // Accepted amounts are 1–20 written without a leading zero. "0", "05" and "21" all
                // fail this check. The 3-digit cap in the regexes keeps int.Parse from
                // overflowing.
                if (amountValue < 1 || amountValue > 20 || amountGroup.Success && amountGroup.Value[0] == '0')
                {
                    // Only oversized amounts, for example "chop 30 trees", get a second chance as
                    // a loose area-gather offer. Zero or leading-zero amounts go straight to the
                    // harvest-amount rejection.
                    if (amountValue > 20 && LooseGatherParser.TryParse(normalized, out DialogueParseResult largeOffer, true))
                        return largeOffer;
                    return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.HarvestAmount));
                }
                // Without a radius suffix the intent carries 0. With one, the text must pass
                // TargetGatherRequest.TryParseRadius, and a failure rejects the command with the
                // work-radius message.
                float radius = 0.0f;
                if (targetMatch.Groups["radius"].Success && !TargetGatherRequest.TryParseRadius(targetMatch.Groups["radius"].Value, out radius))
                {
                    return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.WorkRadiusCommand));
                }
                string oreName = targetMatch.Groups["ore"].Value;
                // The ore phrase is mapped by prefix. Russian "мед" or English "copper" gives
                // CopperOre, "олов" or "tin" gives TinOre, and everything else the ore groups
                // allow (iron, scrap, лом, железо) gives IronScrap. Example: "mine 3 tin ore"
                // gives TinOre with amount 3.
                string ore = targetWoodMatched ? "Wood" : oreName.StartsWith("мед", StringComparison.Ordinal) || oreName.StartsWith("copper", StringComparison.Ordinal) ? "CopperOre" : oreName.StartsWith("олов", StringComparison.Ordinal) || oreName.StartsWith("tin", StringComparison.Ordinal) ? "TinOre" : "IronScrap";
                // The last argument is true only when the amount came from the text. A defaulted
                // 20 passes false, so consumers can tell the two apart.
                return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Harvest, amountValue, ore, null, radius, targetMatch.Groups["amount"].Success));
            }
            // The exact-gather parser gets the raw input after English number conversion, not the
            // normalized text, so casing and punctuation reach it unchanged.
            TargetGatherParseResult exactGather = ExactGatherParser.Parse(Altarex.Valheim.LivingCompanion.Core.SpokenNumbers.ToDigitsEnglish(input, true));
            // A fully parsed gather request whose scope is anything other than Nearby is rejected
            // with a message asking for simpler wording. Only nearby-scope requests become
            // TargetGather intents.
            if (exactGather.Matched && exactGather.Success && exactGather.Request.Scope != TargetGatherScope.Nearby)
                return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.GatherSimpler));
            // Matched means the parser recognized the phrase as a gather request, even if it could
            // not complete it. In that case the text is not offered to the later Gather or Craft
            // stages.
            if (exactGather.Matched)
            {
                if (exactGather.Success)
                    return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.TargetGather, exactGather.Request.MaximumUnits, exactGather.Request.CanonicalPrefab, exactGather.Request, 0.0f, false));
                // When the exact-gather parse fails, looser area gathering and then a campaign
                // mission get a turn before the exact parser's own error message is returned.
                if (LooseGatherParser.TryParse(normalized, out DialogueParseResult looseArea, false))
                    return looseArea;
                if (CampaignPhraseParser.TryParse(normalized, true, out DialogueParseResult mission))
                    return mission;
                return DialogueParseResult.Rejected(exactGather.Message);
            }
            // Example: "добудь 40 камня" reaches this point after HarvestWood and the ore patterns
            // decline. It yields Gather 40 "Stone", since the resource word is checked only for
            // the "кам" prefix and any other match means "Wood".
            Match target = Gather.Match(normalized);
            if (target.Success) return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Gather,
                int.Parse(target.Groups[1].Value), target.Groups[2].Value.StartsWith("кам", StringComparison.Ordinal) ? "Stone" : "Wood", null, 0.0f, false));
            // The "собери N ..." form is handed to LooseGatherParser with true. When that parser
            // declines, the check below turns the same text into an ambiguity rejection instead of
            // letting it fall through to crafting.
            if (AmbiguousGather.IsMatch(normalized) && LooseGatherParser.TryParse(normalized, out DialogueParseResult loose, true))
            {
                return loose;
            }
            if (AmbiguousGather.IsMatch(normalized))
                return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.GatherAmbiguous));
            // Fixed craft orders are tried before the open-ended craft patterns, so these three
            // items always get their fixed internal names.
            Match craft = Craft.Match(normalized);
            if (craft.Success)
            {
                // A missing amount defaults to 1. The regex already limits the amount to 1–99
                // without a leading zero, so only the upper bound needs checking here. Example:
                // "создай 11 молот" is rejected.
                int amount = craft.Groups[1].Success ? int.Parse(craft.Groups[1].Value) : 1;
                if (amount > 10) return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.CraftAmount));
                // "молот" gives Hammer, "дубину" gives Club, and the only remaining alternative,
                // "каменный топор", gives AxeStone.
                string type = craft.Groups[2].Value == "молот" ? "Hammer" :
                    craft.Groups[2].Value == "дубину" ? "Club" : "AxeStone";
                return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.Craft, amount, type, null, 0.0f, false));
            }
            // The text goes through both SpokenNumbers conversions, English first and then the
            // other one with false, so that both craft patterns see the same form of the amount.
            string craftText = Altarex.Valheim.LivingCompanion.Core.SpokenNumbers.ToDigits(Altarex.Valheim.LivingCompanion.Core.SpokenNumbers.ToDigitsEnglish(normalized, true), false);
            Match anyCraft = CraftAny.Match(craftText);
            if (!anyCraft.Success) anyCraft = CraftAnyTail.Match(craftText);
            // The leading-amount form wins over the trailing-amount form. A match whose name
            // contains a connective word from CraftAnyNoise is dropped, and the text continues to
            // the campaign, loose-gather and bring-me fallbacks.
            if (anyCraft.Success && !CraftAnyNoise.IsMatch(anyCraft.Groups["name"].Value))
            {
                Group amountGroup = anyCraft.Groups["amount"];
                int parsedAmount = amountGroup.Success ? int.Parse(amountGroup.Value) : 1;
                // The same 1–10 range and no-leading-zero rule as the fixed craft orders. Example:
                // "make 0 torches" and "make 05 torches" are both rejected.
                if (parsedAmount < 1 || parsedAmount > 10 || amountGroup.Success && amountGroup.Value[0] == '0')
                    return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.CraftAmount));
                // The item name is passed on as typed, apart from one leading English article.
                // Matching it to a real recipe is left to whatever consumes the CraftChain intent.
                return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.CraftChain, parsedAmount, WithoutEnglishArticle(anyCraft.Groups["name"].Value), null, 0f, false));
            }
            // Fallback stages for phrases nothing above claimed: a campaign mission with true,
            // then loose gathering, then bring-me with false.
            if (CampaignPhraseParser.TryParse(normalized, true, out DialogueParseResult missionRequest))
                return missionRequest;
            if (LooseGatherParser.TryParse(normalized, out DialogueParseResult looseGather, false))
            {
                return looseGather;
            }
            if (BringMePhraseParser.TryParse(normalized, false, out var bringIntent))
                return bringIntent;
            // Reached only when every stage declined without producing a result of its own.
            return DialogueParseResult.Rejected(CoreText.Text(DialogueParserTexts.NotUnderstood));
        }
        /// <summary>
        /// Drops one leading "a ", "an " or "the " from a craft name, and only when something
        /// follows it. Example: "a torch" becomes "torch", while "the " alone is returned
        /// unchanged. Only the first matching article is removed, so "the a torch" becomes "a
        /// torch".
        /// </summary>
        private static string WithoutEnglishArticle(string name)
        {
            foreach (string article in new[] { "a ", "an ", "the " })
            {
                if (name.StartsWith(article, StringComparison.Ordinal) && name.Length > article.Length)
                    return name.Substring(article.Length);
            }
            return name;
        }
        /// <summary>
        /// Recognizes two to four repetitions built only from "стоп", "стой" and "стоять",
        /// separated by spaces, commas or hyphens. kind is set to Stay up front, so it has a value
        /// even when the method returns false.
        /// </summary>
        private static bool RepeatedStop(string text, out DialogueIntentKind kind)
        {
            kind = DialogueIntentKind.Stay;
            // The length bounds apply to the normalized text including separators. "стоп стоп" is
            // exactly 9 characters and passes, while a single word can never reach this check with
            // two parts.
            if (text.Length < 9 || text.Length > 40) return false;
            // RemoveEmptyEntries lets mixed separators such as "стой, стой" split cleanly into two
            // words. Commas survive Normalize, which trims only trailing '.', '!' and '?', unless
            // a later folding step removes them.
            string[] parts = text.Split(new[] { ' ', ',', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Length > 4) return false;
            bool hasStop = false;
            foreach (string part in parts)
            {
                // Any word outside the three allowed forms rejects the whole phrase, so "стой
                // здесь" is left to other stages.
                if (part == "стоп") hasStop = true;
                else if (part != "стой" && part != "стоять") return false;
            }
            // A single "стоп" anywhere makes the result ReportsOff. Only phrases made entirely of
            // "стой" or "стоять" give Stay. Example: "стой стоп" gives ReportsOff.
            kind = hasStop ? DialogueIntentKind.ReportsOff : DialogueIntentKind.Stay;
            return true;
        }
        /// <summary>
        /// Produces the canonical form used for every lookup and most of the patterns, so changes
        /// here affect the Exact keys and every regex that runs on normalized text.
        /// </summary>
        private static string Normalize(string input)
        {
            // The text is trimmed, lowercased with the invariant culture, then 'ё' is replaced by
            // 'е'. Lowercasing first means an uppercase 'Ё' is covered as well. Runs of spaces
            // then collapse to one. Example: "  Стой   ЗДЕСЬ " becomes "стой здесь".
            string text = Regex.Replace(input.Trim().ToLowerInvariant().Replace('ё', 'е'), @" +", " ");
            // Trailing punctuation is removed before the final TrimEnd, so "стой !" and "стой!!"
            // both end as "стой". Punctuation inside the text is kept.
            text = text.TrimEnd('.', '!', '?').TrimEnd();
            // Folding and courtesy stripping run after the basic cleanup, so they receive
            // lowercase, single-spaced text with no trailing punctuation.
            text = SpokenFolds.Apply(text);
            text = Altarex.Valheim.LivingCompanion.Core.Courtesy.Strip(text);
            // Only this one phrase has its inner comma removed, so that it matches the comma-free
            // Exact key "покажи где ты был".
            if (text == "покажи, где ты был") text = "покажи где ты был";
            return text;
        }
    }
}
