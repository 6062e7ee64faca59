/*
 * Resolves what a player names in a dungeon order into dungeon kinds and candidate location ids,
 * and builds every bilingual line the companion says about a dungeon run. DungeonSweepOrders scans
 * the static Kinds table in its listed order, so the first matching kind wins in KindOfWord and
 * KindOf. Candidates expands an order through IsAny and KindOf into location ids. DungeonTexts
 * looks up keyed Russian and English templates and passes each one through a caller-supplied
 * tr(key, ru, en) callback that returns the template to use, then fills in the placeholders.
 * Report calls StopReason first so the stop reason can fill placeholder {6}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The dungeon kinds a player may name in an order line.
    /// </summary>
    /// <remarks>
    /// Each kind lists the location ids that count as that dungeon, so an order
    /// for a kind or for any dungeon can be turned into places to go to.
    /// </remarks>
    public static class DungeonSweepOrders
    {
        /// <summary>
        /// The wildcard place value, compared ordinally by IsAny, so only this exact lower-case
        /// spelling counts as the wildcard; "Dungeon:Any" would go through KindOf and, being
        /// unknown there, come back from Candidates as a literal place.
        /// </summary>
        public const string AnyDungeon = "dungeon:any";

        // Free-form words for the wildcard: they name any dungeon rather than a kind.
        static readonly string[] AnyWords = { "подземелье", "dungeon" };

        /// <summary>
        /// The order of kinds matters: KindOfWord, KindOf and the wildcard branch of Candidates all
        /// walk this array front to back, so an earlier kind wins a tie and its locations come
        /// first in a wildcard list.
        /// </summary>
        public static readonly DungeonSweepKind[] Kinds =
        {
            new DungeonSweepKind(
                "BurialChamber", "Склеп", "Burial chamber", "SurtlingCore",
                new[] { "Crypt2", "Crypt3", "Crypt4", "Hildir_crypt" },
                new[] { "склеп", "crypt", "burial chamber" }),
            new DungeonSweepKind(
                "TrollCave", "Пещера тролля", "Troll cave", "Ruby",
                new[] { "TrollCave02" },
                new[] { "пещера тролля", "troll cave" }),
            new DungeonSweepKind(
                "BearCave", "Медвежья пещера", "Bear cave", "BoneFragments",
                new[] { "BearCave" },
                new[] { "медвежья пещера", "bear cave" }),
            new DungeonSweepKind(
                "SunkenCrypt", "Затопленный склеп", "Sunken crypt", "IronScrap",
                new[] { "SunkenCrypt4" },
                new[] { "затопленный склеп", "sunken crypt" }),
            new DungeonSweepKind(
                "FrostCave", "Ледяная пещера", "Frost cave", "Crystal",
                new[] { "MountainCave02", "Hildir_cave" },
                new[] { "ледяная пещера", "frost cave" }),
            new DungeonSweepKind(
                "InfestedMine", "Заражённая шахта", "Infested mine", "BlackCore",
                new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" },
                new[] { "зараженная шахта", "infested mine" }),
            new DungeonSweepKind(
                "PutridHole", "Гнилая нора", "Putrid hole", "MoltenCore",
                new[] { "MorgenHole1", "MorgenHole2", "MorgenHole3" },
                new[] { "гнилая нора", "putrid hole" }),
            new DungeonSweepKind(
                "CharredRuin", "Обугленные руины", "Charred ruin", "MoltenCore",
                new[] { "PlaceofMystery3" },
                new[] { "обугленные руины", "charred ruin" }),
        };

        /// <summary>Whether a line names any dungeon rather than a kind.</summary>
        public static bool IsAny(string place) => string.Equals(place, AnyDungeon, StringComparison.Ordinal);

        /// <summary>
        /// The dungeon kind a free-form word names, if any.
        /// </summary>
        /// <remarks>
        /// The word «any» appears as <paramref name="any"/> = true with a null
        /// kind, because «any dungeon» is the wildcard and not a kind of dungeon.
        /// </remarks>
        public static DungeonSweepKind KindOfWord(string word, out bool any)
        {
            // Set before the early return so callers get a defined flag even for a null or empty
            // word.
            any = false;
            if (string.IsNullOrEmpty(word))
            {
                return null;
            }
            // Normalises the word before the exact comparisons below, which means the stems in
            // AnyWords and in each kind's Words must already be lower-case and written with е; for
            // example "  Заражённая Шахта " becomes "зараженная шахта" and matches InfestedMine.
            string current = word.Trim().ToLowerInvariant().Replace('ё', 'е');
            // The wildcard words are checked before any kind, so "dungeon" or "подземелье" yields
            // any = true with no kind, and is never read as one kind's word.
            foreach (string stem in AnyWords)
            {
                if (current == stem)
                {
                    any = true;
                    return null;
                }
            }
            // For each kind, its own Words are tried first and then its displayed names, before
            // moving on to the next kind.
            foreach (DungeonSweepKind kind in Kinds)
            {
                foreach (string stem in kind.Words)
                {
                    if (current == stem)
                    {
                        return kind;
                    }
                }
                // The displayed names are recognised as well.
                if (current == kind.Ru.ToLowerInvariant().Replace('ё', 'е')
                    || current == kind.En.ToLowerInvariant())
                {
                    // The English name is only lower-cased, while the Russian one also gets ё
                    // turned into е to match the normalised word; "Troll cave" and "troll cave"
                    // both reach TrollCave here or through its Words.
                    return kind;
                }
            }
            // Nothing matched: the result is null with any still false, so callers can tell an
            // unknown word from the wildcard.
            return null;
        }

        /// <summary>The kind a location id belongs to, if it is a dungeon this table knows.</summary>
        public static DungeonSweepKind KindOf(string location)
        {
            // A null or empty id is not a dungeon.
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }
            // An exact spelling wins over the family match.
            foreach (DungeonSweepKind kind in Kinds)
            {
                // The exact pass covers every kind before the family pass begins, so an exact id
                // listed under any kind beats a family match found earlier in the table; case is
                // ignored, so "crypt3" still resolves to BurialChamber.
                foreach (string id in kind.Locations)
                {
                    if (string.Equals(id, location, StringComparison.OrdinalIgnoreCase))
                    {
                        return kind;
                    }
                }
            }
            // A name without the digit suffix matches the family of a listed id.
            foreach (DungeonSweepKind kind in Kinds)
            {
                // Only the listed id loses its digits; the location is compared as given. So
                // "Crypt" matches Family("Crypt2") and resolves to BurialChamber, and "MorgenHole"
                // resolves to PutridHole, but "Crypt7" matches neither pass and yields null.
                foreach (string id in kind.Locations)
                {
                    if (string.Equals(Family(id), location, StringComparison.OrdinalIgnoreCase))
                    {
                        return kind;
                    }
                }
            }
            // Neither an exact id nor a family name: not a dungeon this table knows.
            return null;
        }

        /// <summary>The primary spelling for a location, for saying it back in a report.</summary>
        public static string Primary(string location)
            => KindOf(location)?.Primary ?? "";

        /// <summary>
        /// The most wanted known location of a kind, or an empty answer when none of
        /// the wanted locations is known, so the wider candidate list decides.
        /// </summary>
        public static string FirstKnown(DungeonSweepKind kind, Func<string, bool> known)
        {
            // A missing kind or callback gives the empty answer, the same as no known location.
            if (kind == null || known == null)
            {
                return "";
            }
            // Walks the kind's locations in table order, so the earlier-listed id is preferred: if
            // known is true for both Crypt3 and Hildir_crypt, Crypt3 is returned.
            foreach (string id in kind.Locations)
            {
                if (known(id))
                {
                    return id;
                }
            }
            return "";
        }

        /// <summary>
        /// The locations an order may be filled in: the named spelling first when the
        /// table lists it, then the rest of its kind. A wildcard returns every listed
        /// location; a place the table does not know is returned as named.
        /// </summary>
        public static List<string> Candidates(string place)
        {
            // A fresh list for each call, so callers may change it freely.
            var result = new List<string>();
            // A null or empty place gives an empty list rather than an error.
            if (string.IsNullOrEmpty(place))
            {
                return result;
            }
            // The wildcard expands to all listed locations, kind after kind in table order; the
            // list is not de-duplicated here.
            if (IsAny(place))
            {
                foreach (DungeonSweepKind listed in Kinds)
                {
                    result.AddRange(listed.Locations);
                }
                return result;
            }
            // KindOf also accepts family names without digits, so a place such as "Crypt" still
            // expands to every burial chamber id.
            DungeonSweepKind kind = KindOf(place);
            if (kind == null)
            {
                // Unknown to this table: accept exactly what the player named and let
                // the actual terrain decide, as named places always did.
                result.Add(place);
                // The unknown place becomes the only candidate.
                return result;
            }
            // The named place goes first only when it equals a listed id exactly, case included;
            // "crypt3" or the family name "Crypt" resolve to the kind but are not put at the
            // front. Example: "Crypt3" gives Crypt3, Crypt2, Crypt4, Hildir_crypt.
            if (Array.Exists(kind.Locations, id => string.Equals(id, place, StringComparison.Ordinal)))
            {
                result.Add(place);
            }
            foreach (string id in kind.Locations)
            {
                // Skips the id already placed at the front, so it is not listed twice.
                if (!result.Contains(id))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        // A location id minus its trailing digits: FrostCaves02 -> FrostCaves.
        static string Family(string id)
        {
            // The scan stops at zero, so an id made only of digits reduces to an empty string;
            // "Mistlands_DvergrTownEntrance2" reduces to "Mistlands_DvergrTownEntrance", and an id
            // with no trailing digit, such as "Hildir_crypt", comes back unchanged.
            int end = id.Length;
            while (end > 0 && char.IsDigit(id[end - 1]))
            {
                end--;
            }
            return id.Substring(0, end);
        }
    }

    /// <summary>
    /// The wording the companion says about a dungeon run.
    /// </summary>
    /// <remarks>
    /// Every line the companion says about a dungeon comes from this table, with
    /// its Russian and English text side by side.
    /// </remarks>
    public static class DungeonTexts
    {
        /// <summary>One line: its key, its Russian text and its English text.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Entries are built only by this constructor in the tables below, so a real entry
            /// always has a key.
            /// </summary>
            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }

            /// <summary>
            /// In default(Entry) this key is null, and that is how a miss from Find is recognised.
            /// </summary>
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;
        }

        /// <summary>What the play-log status line may say; every line takes the same four arguments.</summary>
        public static readonly Entry[] Statuses =
        {
            new Entry("dungeon.status.idle",
                "Подземелье: ничего не делаю",
                "Dungeon: doing nothing"),
            new Entry("dungeon.status.walkingtodoor",
                "Иду ко входу: {0}",
                "Walking to the entrance: {0}"),
            new Entry("dungeon.status.entering",
                "Вхожу в {0} через родную дверь",
                "Entering {0} through its own door"),
            new Entry("dungeon.status.arriving",
                "Вошёл в {0}: проверяю, что дверь переместила меня, и осматриваюсь",
                "Inside {0}: checking the door really moved me, and looking around"),
            new Entry("dungeon.status.exploring",
                "Осматриваю {0}: нужно {1}, подтверждено {2} из {3}",
                "Exploring {0}: looking for {1}, confirmed {2} of {3}"),
            new Entry("dungeon.status.goingtoloot",
                "Иду к находке в {0}: {1}",
                "Going to a find in {0}: {1}"),
            new Entry("dungeon.status.taking",
                "Беру находку в {0}: {1}; засчитаю только то, что окажется в рюкзаке",
                "Taking a find in {0}: {1}; I count only what lands in my pack"),
            new Entry("dungeon.status.holding",
                "Стою в {0}: бой, ожидание или проверка",
                "Standing in {0}: a fight, a wait or a check"),
            new Entry("dungeon.status.retreating",
                "Выхожу из {0}: подтверждено {2} из {3}",
                "Leaving {0}: confirmed {2} of {3}"),
            new Entry("dungeon.status.leaving",
                "Выхожу из {0} через родную дверь: подтверждено {2} из {3}",
                "Leaving {0} through its own door: confirmed {2} of {3}"),
            new Entry("dungeon.status.returninghome",
                "Возвращаюсь на базу из {0} с {2} ×{1}",
                "Walking back to the base from {0} with {2} x{1}"),
            new Entry("dungeon.status.done",
                "Подземелье {0}: готово, принёс {2} из {3}",
                "Dungeon {0}: done, brought {2} of {3}"),
            new Entry("dungeon.status.aborted",
                "Подземелье {0}: остановлено, подтверждено {2} из {3}",
                "Dungeon {0}: stopped, confirmed {2} of {3}"),
            new Entry("dungeon.status.waitingtocross",
                "Стою у двери {0}: жду загрузки или паузы между переходами",
                "Standing at the door of {0}: waiting for the area or the pause between crossings"),
            new Entry("dungeon.status.searching",
                "Ищу дверь {0} на запомненном месте",
                "Looking for the door of {0} at the remembered place"),
            new Entry("dungeon.status.recovering",
                "Отдыхаю у входа в {0}: восстановлю здоровье и зайду снова (подтверждено {2} из {3})",
                "Resting at the entrance of {0}: I get my health back and go in again (confirmed {2} of {3})"),
            new Entry("dungeon.status.doorway",
                "Держу проход в {0}: пусть подходят по одному",
                "Holding a passage in {0}: let them come one at a time"),
            new Entry("dungeon.status.searchingexit",
                "Ищу выход из {0} с других мест, где я прошёл",
                "Looking for the way out of {0} from other places I walked"),
        };

        /// <summary>Why the companion stopped, on its own.</summary>
        public static readonly Entry[] Stops =
        {
            new Entry("dungeon.stop.completed",
                "нужное количество подтверждено по рюкзаку",
                "the wanted amount is confirmed by my pack"),
            new Entry("dungeon.stop.noentrance",
                "на запомненном месте нет двери этого подземелья",
                "there is no door of this dungeon at the remembered place"),
            new Entry("dungeon.stop.entranceunreachable",
                "к двери нет подтверждённого пути",
                "there is no confirmed path to the door"),
            new Entry("dungeon.stop.doorrefused",
                "дверь не пропустила: босс-замок, интервал между переходами, область не загрузилась или состояние не сохранилось",
                "the door did not let me through: a boss lock, the pause between crossings, the area did not load or my state did not save"),
            new Entry("dungeon.stop.lowhealth",
                "здоровье или силы ниже порога выхода",
                "health or stamina is below the leaving threshold"),
            new Entry("dungeon.stop.repeateddamage",
                "повторные удары за короткое время",
                "repeated hits in a short time"),
            new Entry("dungeon.stop.overweight",
                "перегруз",
                "overweight"),
            new Entry("dungeon.stop.nocapacity",
                "в рюкзаке нет места для находки",
                "my pack has no room for the find"),
            new Entry("dungeon.stop.timebudget",
                "время вылазки вышло",
                "the time of the trip is spent"),
            new Entry("dungeon.stop.distancebudget",
                "предел пройденного пути или размера подземелья",
                "the limit of walked distance or dungeon size"),
            new Entry("dungeon.stop.riskbudget",
                "слишком опасные противники или затянувшийся бой",
                "enemies too dangerous or a fight that does not end"),
            new Entry("dungeon.stop.explored",
                "всё доступное, что я увидел, осмотрено",
                "everything reachable that I could see is explored"),
            new Entry("dungeon.stop.pathblocked",
                "часть мест недостижима: путь не подтвердился",
                "some places are unreachable: no path was confirmed"),
            new Entry("dungeon.stop.stuck",
                "несколько раз застрял без продвижения",
                "I got stuck several times without progress"),
            new Entry("dungeon.stop.dead",
                "я погиб",
                "I died"),
            new Entry("dungeon.stop.cancelled",
                "поход отменён",
                "the trip was cancelled"),
            new Entry("dungeon.stop.reload",
                "мир был перезагружен",
                "the world was reloaded"),
            new Entry("dungeon.stop.danger",
                "у входа опасность",
                "danger at the entrance"),
            new Entry("dungeon.stop.night",
                "ночь: к входу ночью не иду",
                "night: I do not go to the entrance at night"),
            new Entry("dungeon.stop.weather",
                "непогода: к входу не иду",
                "bad weather: I do not go to the entrance"),
            new Entry("dungeon.stop.exitblocked",
                "не могу выйти: путь к внутренней двери или сама дверь не проходятся",
                "I cannot get out: the way to the inner door or the door itself does not work"),
            new Entry("dungeon.stop.unverified",
                "не смог подтвердить подбор по рюкзаку",
                "I could not confirm a pickup against my pack"),
            new Entry("dungeon.stop.invalidspec",
                "поручение для подземелья задано некорректно",
                "the dungeon order is not valid"),
            new Entry("dungeon.stop.lockeddoor",
                "дальше только через запертую дверь: нужен ключ",
                "the way on is a locked door: a key is needed"),
            new Entry("dungeon.stop.noprogress",
                "долго ничего нового не видел и не находил",
                "nothing new seen or found for a long time"),
            new Entry("dungeon.stop.interrupted",
                "меня отвлекли: поход прерван",
                "I was interrupted: the trip stopped"),
            new Entry("dungeon.stop.norights",
                "нет разрешения на подземелья или оно отозвано",
                "no permission for dungeons, or it was taken away"),
            new Entry("dungeon.stop.swept",
                "прошёл всё, куда смог добраться, и вынес ценное",
                "I went through everything I could reach and carried out what was worth it"),
        };

        /// <summary>The questions the companion puts into the question book.</summary>
        public static readonly Entry[] Questions =
        {
            new Entry("dungeon.ask.exitblocked",
                "Я не могу выйти из {0}: не прохожу к внутренней двери. Помоги мне выйти или подойди ко входу.",
                "I cannot get out of {0}: I cannot reach the inner door. Help me out or come to the entrance."),
            new Entry("dungeon.ask.stuck",
                "Я застрял в {0} и не нахожу пути дальше. Подойди ко входу или проведи меня.",
                "I am stuck in {0} and find no way on. Come to the entrance or lead me."),
            new Entry("dungeon.ask.locked",
                "В {0} дальше только запертая дверь. Принесёшь ключ или откроешь её сам?",
                "In {0} the only way on is a locked door. Will you bring the key or open it yourself?"),
            new Entry("dungeon.ask.noentrance",
                "На запомненном месте нет входа в {0}. Покажи его на карте или пойдём вместе?",
                "There is no entrance of {0} at the remembered place. Show it on the map, or shall we go together?"),
            new Entry("dungeon.ask.unreachable",
                "К входу в {0} нет пути. Пойдём вместе, или есть другой вход?",
                "There is no path to the entrance of {0}. Shall we go together, or is there another way in?"),
            new Entry("dungeon.ask.explored",
                "Я осмотрел всё, что смог увидеть и достичь в {0}, но нужного ({1}) там не хватило. Знаешь другое подземелье?",
                "I explored all I could see and reach in {0}, but there was not enough of what is needed ({1}). Do you know another dungeon?"),
        };

        /// <summary>The lines the companion says after it has come back.</summary>
        public static readonly Entry[] Reports =
        {
            new Entry("dungeon.report.done",
                "Вернулся из {0}: принёс {1} ×{2} из {3}. Считал только то, что реально оказалось в рюкзаке.",
                "Back from {0}: brought {1} x{2} of {3}. I counted only what really ended up in my pack."),
            new Entry("dungeon.report.partial",
                "Вернулся из {0}: {1} ×{2} из {3}. Остановился: {6}.",
                "Back from {0}: {1} x{2} of {3}. I stopped: {6}."),
            new Entry("dungeon.report.none",
                "Вернулся из {0} без {1}. Остановился: {6}.",
                "Back from {0} without {1}. I stopped: {6}."),
            new Entry("dungeon.report.inside",
                "Остаюсь в {0}: подтверждено {1} ×{2} из {3}. Остановился: {6}.",
                "I am staying in {0}: confirmed {1} x{2} of {3}. I stopped: {6}."),
            new Entry("dungeon.report.lost",
                "Потеряно по дороге: {4}.",
                "Lost on the way: {4}."),
            new Entry("dungeon.report.unexplained",
                "Ещё {5} появилось в рюкзаке без моего подбора: не засчитано.",
                "{5} more appeared in my pack without my pickup: not counted."),
            new Entry("dungeon.report.swept",
                "Вернулся из {0}: прошёл всё, куда смог добраться. {1}: {2} из {3}.",
                "Back from {0}: I went through everything I could reach. {1}: {2} of {3}."),
        };

        /// <summary>The extras line appended when the companion carried out loot worth keeping.</summary>
        public static readonly Entry[] Extras =
        {
            new Entry("dungeon.report.extras", "Ещё вынес: {0}.", "Also carried out: {0}."),
        };

        /// <summary>Every line of the table, for the translation index.</summary>
        public static IEnumerable<Entry> All()
        {
            // Yields the tables lazily, in this order: Statuses, Stops, Questions, Reports,
            // Extras. Each enumeration reads the static arrays afresh.
            foreach (Entry entry in Statuses)
            {
                yield return entry;
            }
            foreach (Entry entry in Stops)
            {
                yield return entry;
            }
            foreach (Entry entry in Questions)
            {
                yield return entry;
            }
            foreach (Entry entry in Reports)
            {
                yield return entry;
            }
            foreach (Entry entry in Extras)
            {
                yield return entry;
            }
        }

        /// <summary>The extras line, or an empty answer when nothing worth keeping was carried out.</summary>
        public static string ExtrasText(string list, Func<string, string, string, string> tr)
        {
            // With nothing carried out, the caller gets "" and can skip the sentence entirely.
            if (string.IsNullOrEmpty(list))
            {
                return "";
            }
            // The extras table has a single row, taken by position rather than by key.
            Entry entry = Extras[0];
            // tr chooses the template from the key and both texts, and the list fills its only
            // placeholder {0}.
            return Format(tr(entry.Key, entry.Ru, entry.En), list);
        }

        /// <summary>
        /// Builds the key from the lower-cased enum member name. A member named WalkingToDoor would
        /// give "dungeon.status.walkingtodoor"; a member with no matching row falls back to idle in
        /// Status.
        /// </summary>
        public static string StatusKey(DungeonStatus status)
        {
            return "dungeon.status." + status.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Every stop key is the lower-cased member name except NoRight, whose row in the table is
        /// keyed "norights".
        /// </summary>
        public static string StopKey(DungeonStop stop)
        {
            return "dungeon.stop." + (stop == DungeonStop.NoRight ? "norights"
                : stop.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Linear scan with ordinal string equality; the first row with the key is returned.
        /// </summary>
        static Entry Find(Entry[] table, string key)
        {
            foreach (Entry entry in table)
            {
                if (entry.Key == key)
                {
                    return entry;
                }
            }
            // A miss returns an empty entry; callers check its key.
            return default(Entry);
        }

        /// <summary>
        /// Formats with the invariant culture so the numbers do not take on a local format. A
        /// template whose placeholder index is beyond the arguments, or whose braces are malformed,
        /// raises FormatException, and the raw template is then returned instead of throwing.
        /// </summary>
        static string Format(string template, params object[] args)
        {
            try
            {
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// Every status row receives the same four arguments: place {0}, item {1}, confirmed {2},
        /// wanted {3}. A row may skip some of them, as retreating skips {1}. Example: exploring
        /// with "Crypt3", "SurtlingCore", 2, 5 gives "Exploring Crypt3: looking for SurtlingCore,
        /// confirmed 2 of 5".
        /// </summary>
        public static string Status(DungeonStatus status, string place, string item,
            int confirmed, int wanted, Func<string, string, string, string> tr)
        {
            Entry entry = Find(Statuses, StatusKey(status));
            // A status without a row of its own reads as idle instead of producing an empty line.
            if (entry.Key == null)
            {
                entry = Find(Statuses, "dungeon.status.idle");
            }
            return Format(tr(entry.Key, entry.Ru, entry.En), place, item, confirmed, wanted);
        }

        /// <summary>
        /// Stop reasons have no placeholders, so the chosen text is returned without formatting.
        /// </summary>
        public static string StopReason(DungeonStop stop, Func<string, string, string, string> tr)
        {
            Entry entry = Find(Stops, StopKey(stop));
            if (entry.Key == null)
            {
                // A stop with no key of its own reads as an interruption rather than nothing.
                entry = Find(Stops, StopKey(DungeonStop.Interrupted));
            }
            return tr(entry.Key, entry.Ru, entry.En);
        }

        /// <summary>
        /// Only six stops have a question for the player; the others return "" so nothing is put
        /// into the question book.
        /// </summary>
        public static string Question(DungeonStop stop, string place, string item,
            Func<string, string, string, string> tr)
        {
            string key;
            switch (stop)
            {
                case DungeonStop.ExitBlocked: key = "dungeon.ask.exitblocked"; break;
                case DungeonStop.Stuck: key = "dungeon.ask.stuck"; break;
                case DungeonStop.LockedDoor: key = "dungeon.ask.locked"; break;
                case DungeonStop.NoEntrance: key = "dungeon.ask.noentrance"; break;
                case DungeonStop.EntranceUnreachable: key = "dungeon.ask.unreachable"; break;
                case DungeonStop.Explored: key = "dungeon.ask.explored"; break;
                // Any other stop asks nothing.
                default: return "";
            }
            Entry entry = Find(Questions, key);
            // The place fills {0} and the item fills {1}; only the explored question uses {1}.
            return Format(tr(entry.Key, entry.Ru, entry.En), place, item);
        }

        /// <summary>
        /// Every report row takes the same seven arguments: place {0}, item {1}, confirmed {2},
        /// wanted {3}, lost {4}, unexplained {5}, stop reason {6}.
        /// </summary>
        public static string Report(DungeonStop stop, bool outside, string place, string item,
            int confirmed, int wanted, int lost, int unexplained,
            Func<string, string, string, string> tr)
        {
            // Worked out first because it is argument {6} of the report templates.
            string reason = StopReason(stop, tr);
            string key;
            // Completed always uses the done line, whether or not outside is set.
            if (stop == DungeonStop.Completed)
            {
                key = "dungeon.report.done";
            }
            else if (stop == DungeonStop.Swept && outside)
            {
                key = "dungeon.report.swept";
            }
            else if (!outside)
            {
                key = "dungeon.report.inside";
            }
            else
            {
                key = confirmed > 0 ? "dungeon.report.partial" : "dungeon.report.none";
            }
            Entry entry = Find(Reports, key);
            // All seven values are passed to every template, and each row picks out the indices it
            // needs.
            string text = Format(tr(entry.Key, entry.Ru, entry.En), place, item, confirmed, wanted, lost, unexplained, reason);
            // The lost and unexplained sentences are separate rows, appended only when
            // there is something to say.
            if (lost > 0)
            {
                // Appended after a space only when something was lost; with lost 2 the text gains
                // " Lost on the way: 2."
                Entry lostEntry = Find(Reports, "dungeon.report.lost");
                text += " " + Format(tr(lostEntry.Key, lostEntry.Ru, lostEntry.En), place, item, confirmed, wanted, lost, unexplained, reason);
            }
            // The unexplained count, {5}, is reported separately and is never included in
            // confirmed.
            if (unexplained > 0)
            {
                Entry unexplainedEntry = Find(Reports, "dungeon.report.unexplained");
                text += " " + Format(tr(unexplainedEntry.Key, unexplainedEntry.Ru, unexplainedEntry.En), place, item, confirmed, wanted, lost, unexplained, reason);
            }
            return text;
        }
    }
}
