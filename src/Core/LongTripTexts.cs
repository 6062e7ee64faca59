/*
 * Holds a fixed table of Russian and English long-trip lines and turns loop state into finished
 * text. All is indexed once by key. The key helpers build a lookup key from an enum value by
 * lower-casing its name under a fixed prefix. Refusal and Status pass such keys to a
 * caller-supplied text function and fill the pattern it returns. Distances are rounded metres
 * written in the invariant culture, and a pattern whose placeholders don't match is returned
 * unfilled instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Russian and English texts of the far wood loop (long trips), looked up by key. Leg,
    /// stop, refusal and recall keys are the enum name in lower case under their prefix.</summary>
    public static class LongTripTexts
    {
        /// <summary>One key with its Russian and English text; both may hold string.Format
        /// placeholders, which must match what the callers pass.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Plain readonly fields set only by the constructor, so an Entry value cannot be
            /// altered after it is created.
            /// </summary>
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Every key must be unique. Index is built from this array with ToDictionary, which throws
        /// on a repeated key, so a duplicate fails the type's static initialisation and makes every
        /// member unusable. Index holds its own copies of the entries taken once, so replacing an
        /// element of this array later does not change what TryGet returns.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            new Entry("trip.accepted", "Иду за дальним ресурсом: {0}, {1} шт., место в {2} м.", "Going far for {0}: {1}, the site is {2} m away."),
            new Entry("trip.accepted.default", "Иду в дальний рейс за деревом.", "Going on a far trip for wood."),
            new Entry("trip.searching", "Ищу место для дальней рубки.", "Looking for a far felling site."),
            new Entry("trip.autoresume", "Продолжаю дальний рейс после перезагрузки ({0} из {1}).", "Resuming the far trip after the reload ({0} of {1})."),
            new Entry("trip.resume.auto", "Продолжаю дальний рейс: доставлено {0} из {1}.", "Resuming the far trip: {0} of {1} delivered."),
            new Entry("trip.resume.wait", "Дальний рейс не продолжен после перезагрузки; жду приказа.", "The far trip was not resumed after the reload; waiting for orders."),
            new Entry("trip.site.found", "Нашёл место: {0} деревьев в {1} м.", "Found a site: {0} trees {1} m away."),
            new Entry("trip.site.lost", "Место рубки потеряно (попытка {0} из {1}).", "The felling site is lost (attempt {0} of {1})."),
            new Entry("trip.status.line", "{0}; рейс {1}; до места {2} м, до базы {3} м.", "{0}; trip {1}; {2} m to the site, {3} m to base."),
            new Entry("trip.status.held", "Пауза: {0}.", "Paused: {0}."),
            new Entry("trip.status.walkhome", "Иду домой пешком: {0}.", "Walking home: {0}."),
            new Entry("trip.refused", "Дальний рейс невозможен: {0}.", "The far trip cannot go on: {0}."),
            new Entry("trip.wait.area", "Жду, пока участок загрузится.", "Waiting for the area to load."),
            new Entry("trip.wait.cooldown", "Жду ещё {0} с, пока мир отдохнёт.", "Waiting another {0} s for the world to rest."),
            new Entry("trip.recall.to.base", "к базе", "to base"),
            new Entry("trip.recall.charge", "Готовлю возврат {0}: {1} с.", "Preparing the recall {0}: {1} s."),
            new Entry("trip.recall.go", "Возвращаюсь {0}: {1} м, груз {2} кг.", "Recalling {0}: {1} m, carrying {2} kg."),

            new Entry("trip.leg.none", "Жду", "Waiting"),
            new Entry("trip.leg.search", "Ищу место", "Searching for a site"),
            new Entry("trip.leg.out", "Иду к месту", "Walking to the site"),
            new Entry("trip.leg.work", "Рублю", "Felling"),
            new Entry("trip.leg.back", "Несу домой", "Carrying home"),
            new Entry("trip.leg.unload", "Разгружаюсь", "Unloading"),
            new Entry("trip.leg.recall", "Возвращаюсь к базе", "Recalling to base"),

            new Entry("trip.stop.none", "ничего", "nothing"),
            new Entry("trip.stop.night", "ночь", "night"),
            new Entry("trip.stop.lowfps", "игра тормозит", "the game is slow"),
            new Entry("trip.stop.danger", "опасность рядом", "danger nearby"),
            new Entry("trip.stop.commander", "командир далеко", "the commander is away"),
            new Entry("trip.stop.right", "нет права на дальние рейсы", "no right for far trips"),
            new Entry("trip.stop.tripbudget", "время рейса вышло", "the trip time is spent"),
            new Entry("trip.stop.nosite", "нет места рубки", "no felling site"),
            new Entry("trip.stop.pathblocked", "путь прегражден", "the way is blocked"),
            new Entry("trip.stop.reload", "мир перезагружен", "the world was reloaded"),
            new Entry("trip.stop.disabled", "дальние рейсы выключены", "far trips are off"),

            new Entry("trip.refuse.busy", "Я уже в дальнем рейсе.", "I am already on a far trip."),
            new Entry("trip.refuse.notready", "Сейчас не могу уйти в дальний рейс.", "I cannot leave on a far trip right now."),
            new Entry("trip.refuse.none", "Дальний рейс не разрешён.", "The far trip is not allowed."),
            new Entry("trip.refuse.farloopoff", "Дальняя рубка выключена в настройках.", "The far wood loop is off in the settings."),
            new Entry("trip.refuse.tripsoff", "Дальние рейсы выключены в настройках.", "Far trips are off in the settings."),
            new Entry("trip.refuse.nothost", "Дальние рейсы только в одиночной игре на своём сервере.", "Far trips only work when playing alone as host."),
            new Entry("trip.refuse.noright", "У меня нет права на дальние рейсы.", "I have no right for far trips."),
            new Entry("trip.refuse.nobasechest", "Я не знаю сундука на базе для груза.", "I know no base chest for the load."),
            new Entry("trip.refuse.night", "Ночью в дальний рейс не иду.", "I do not go on far trips at night."),
            new Entry("trip.refuse.lowfps", "Игра тормозит, дальний рейс подождёт.", "The game is slow; the far trip must wait."),
            new Entry("trip.refuse.toonear", "Это близко, обычная работа справится.", "That is near; ordinary work will do."),
            new Entry("trip.refuse.toofar", "Слишком далеко: не дальше {0} м (предел мира {1} м).", "Too far: no more than {0} m (the world limit is {1} m)."),
            new Entry("trip.refuse.triptooshort", "Времени рейса не хватит даже на дорогу.", "The trip time is too short even for the walk."),
            new Entry("trip.refuse.nosite", "Не нашёл места для дальней рубки.", "I found no site for far felling."),
            new Entry("trip.refuse.notknownresource", "Дальний рейс бывает только за деревом.", "A far trip only goes for wood."),

            new Entry("trip.recall.none", "возврат не прерван", "the recall was not cut short"),
            new Entry("trip.recall.off", "Возврат выключен; иду пешком.", "The recall is off; walking."),
            new Entry("trip.recall.dead", "Возврат прерван: я погиб.", "The recall was cut short: I died."),
            new Entry("trip.recall.commander", "Возврат прерван: командир далеко.", "The recall was cut short: the commander is away."),
            new Entry("trip.recall.combat", "Возврат прерван боем; иду пешком.", "The recall was cut short by a fight; walking."),
            new Entry("trip.recall.danger", "Возврат прерван: опасность рядом; иду пешком.", "The recall was cut short: danger nearby; walking."),
            new Entry("trip.recall.swimming", "Возврат прерван: я в воде; иду пешком.", "The recall was cut short: I am swimming; walking."),
            new Entry("trip.recall.ship", "Возврат прерван: я на корабле.", "The recall was cut short: I am on a ship."),
            new Entry("trip.recall.interior", "Возврат прерван: я под землёй; иду пешком.", "The recall was cut short: I am inside; walking."),
            new Entry("trip.recall.overweight", "Возврат прерван: груз слишком тяжёл; иду пешком.", "The recall was cut short: the load is too heavy; walking."),
            new Entry("trip.recall.tooshort", "До базы близко; иду пешком.", "The base is near; walking."),
            new Entry("trip.recall.cooldown", "Возврат ещё не готов; иду пешком.", "The recall is not ready yet; walking."),
            new Entry("trip.recall.nolanding", "У базы нет места для возврата; иду пешком.", "No place to land at the base; walking."),
            new Entry("trip.recall.notloaded", "Участок базы не загружен; иду пешком.", "The base area is not loaded; walking."),
        };

        /// <summary>
        /// Static initialisers run in textual order, so this must stay below All; placed above it,
        /// All would still be null when ToDictionary runs. Ordinal comparison makes lookups
        /// case-sensitive, so "Trip.leg.out" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// A null key is turned into "" so TryGetValue does not throw ArgumentNullException; the
        /// call then returns false like any key absent from All, leaving entry as a default Entry
        /// with null strings.
        /// </summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key ?? "", out entry);

        /// <summary>
        /// The key is the enum name lower-cased with the invariant culture, so a leg named Unload
        /// maps to "trip.leg.unload". A new enum value needs a matching entry in All, and a numeric
        /// value with no name prints as digits, giving a key such as "trip.leg.9" that TryGet will
        /// not find.
        /// </summary>
        public static string LegKey(FarLeg leg) => "trip.leg." + leg.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme under "trip.stop.": a stop named PathBlocked gives "trip.stop.pathblocked".
        /// </summary>
        public static string StopKey(FarStop stop) => "trip.stop." + stop.ToString().ToLowerInvariant();

        /// <summary>
        /// Same scheme under "trip.refuse."; a refusal named TooFar gives "trip.refuse.toofar", the
        /// one pattern Refusal fills with numbers.
        /// </summary>
        public static string RefuseKey(FarRefusal refusal) => "trip.refuse." + refusal.ToString().ToLowerInvariant();

        /// <summary>
        /// Shares the "trip.recall." prefix with the to.base, charge and go lines, so a reason
        /// named Charge or Go would resolve to those message patterns instead of a refusal line.
        /// </summary>
        public static string RecallKey(RecallRefusal reason) => "trip.recall." + reason.ToString().ToLowerInvariant();

        /// <summary>The refusal of a far order; a too-far order names the site limit and the
        /// world's distance ceiling.</summary>
        public static string Refusal(in LongTripPlan plan, float ceilingMeters, Func<string, string> text)
        {
            // text must not be null; it receives the refusal key, and whatever it returns becomes
            // the pattern.
            string pattern = text(RefuseKey(plan.Refusal));
            // Only TooFar is filled: with MaxSiteMeters 1234.6 and a ceiling of 5000 the English
            // pattern becomes "Too far: no more than 1235 m (the world limit is 5000 m)." Every
            // other refusal returns the pattern exactly as text gave it, without string.Format, so
            // any braces stay literal.
            return plan.Refusal == FarRefusal.TooFar
                ? Format(pattern, Meters(plan.MaxSiteMeters), Meters(ceilingMeters))
                : pattern;
        }

        /// <summary>The status line of a running loop: leg, trips done, metres to the site and to
        /// the base.</summary>
        public static string Status(FarLeg leg, int cycles, double toSiteMeters, double toBaseMeters, Func<string, string> text)
        {
            // The leg label comes from the same text function and becomes {0}. For a leg whose
            // text is "Felling", cycles 3, 120.4 m to the site and NaN to base, the English
            // pattern gives "Felling; trip 3; 120 m to the site, ? m to base."
            return Format(text("trip.status.line"), text(LegKey(leg)), cycles, Meters(toSiteMeters), Meters(toBaseMeters));
        }

        /// <summary>
        /// NaN and infinities show as "?" so an unknown distance doesn't print as a symbol.
        /// Math.Round rounds halves to even, so 2.5 shows "2" and 3.5 shows "4"; the "0" format
        /// with the invariant culture writes digits only, without group separators.
        /// </summary>
        private static string Meters(double value) =>
            double.IsNaN(value) || double.IsInfinity(value) ? "?" : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);

        private static string Format(string pattern, params object[] args)
        {
            // Only FormatException is caught: a pattern asking for more arguments than were given,
            // such as {3} with two, comes back unfilled instead of throwing. A null pattern raises
            // ArgumentNullException, which is not caught here.
            try { return string.Format(CultureInfo.InvariantCulture, pattern, args); }
            catch (FormatException) { return pattern; }
        }
    }
}
