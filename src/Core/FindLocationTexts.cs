/*
 * Holds the bilingual texts for the place search, each keyed by a "findloc.*" string, in four
 * tables: statuses, stop reasons, the companion's questions and final reports. The key helpers
 * build keys from enum member names in lower case, so a member reaches its text only when a
 * matching key exists. Each lookup scans its table, falls back to a default entry or an empty
 * string, and passes the key with both defaults to a caller-supplied translator. It then fills the
 * template's placeholders in the same fixed order: place {0}, searched {1}, coverage {2}, radius
 * {3}, walked {4}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Фоновый поиск места: чем занят компаньон, где он остановился и почему,
    /// как он спрашивает о разрешении. Тексты собраны здесь, по одному на ключ.
    /// </summary>
    public static class FindLocationTexts
    {
        /// <summary>
        /// One text: its key plus Russian and English defaults. A default Entry has a null Key, and
        /// Find returns that to signal "not found".
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>Состояние: отчёт о статусе.</summary>
        public static readonly Entry[] Statuses =
        {
            new Entry("findloc.status.idle", "Поиск места: ничего не делаю", "Place search: doing nothing"),
            new Entry("findloc.status.recalling", "Вспоминаю, видел ли я {0}", "Recalling whether I have seen {0}"),
            new Entry("findloc.status.travelling", "Ищу {0}: осмотрено участков {1} ({2}%), иду к следующему",
                "Looking for {0}: {1} areas checked ({2}%), walking to the next"),
            new Entry("findloc.status.looking", "Осматриваюсь на месте: ищу {0}", "Looking around here: searching for {0}"),
            new Entry("findloc.status.returning", "Возвращаюсь на базу после поиска {0}: осмотрено {1} участков",
                "Walking back to the base after searching for {0}: {1} areas checked"),
            new Entry("findloc.status.found", "Нашёл {0}", "Found {0}"),
            new Entry("findloc.status.notfound", "Поиск {0} закончен: не нашёл (осмотрено {2}%)",
                "Search for {0} is over: not found ({2}% checked)"),
            new Entry("findloc.status.asking", "Не знаю, где {0}: жду твоего ответа", "I do not know where {0} is: waiting for your answer"),
            new Entry("findloc.status.paused", "Поиск {0} на паузе: опасность, бой или проверка", "The search for {0} is paused: danger, a fight or a check"),
        };

        /// <summary>На месте: почему поиск остановлен.</summary>
        public static readonly Entry[] Stops =
        {
            new Entry("findloc.stop.found", "увидел сам", "I saw it myself"),
            new Entry("findloc.stop.foundknown", "уже было в памяти", "it was already in my memory"),
            new Entry("findloc.stop.nothingfound", "в проверенных участках этого нет", "it is not in the areas I checked"),
            new Entry("findloc.stop.timebudget", "время поиска вышло", "the search time is spent"),
            new Entry("findloc.stop.pathbudget", "предел пройденного пути", "the walked distance limit"),
            new Entry("findloc.stop.radiuslimit", "дальше разрешённого радиуса не иду", "I do not go beyond the allowed radius"),
            new Entry("findloc.stop.noright", "нет разрешения на дальний поход", "no permission for a far trip"),
            new Entry("findloc.stop.night", "ночь: в дикой местности не ищу", "night: I do not search the wild at night"),
            new Entry("findloc.stop.weather", "непогода: не ищу", "bad weather: I do not search"),
            new Entry("findloc.stop.danger", "рядом опасность", "danger nearby"),
            new Entry("findloc.stop.pathblocked", "несколько направлений подряд оказались непроходимыми",
                "several directions in a row were impassable"),
            new Entry("findloc.stop.nocandidates", "на моей карте нет подходящей местности", "my map has no suitable terrain"),
            new Entry("findloc.stop.nobiomeknown", "не знаю, где искать этот тип местности",
                "I do not know where to look for this kind of terrain"),
            new Entry("findloc.stop.needhelp", "нужна твоя помощь", "I need your help"),
            new Entry("findloc.stop.cancelled", "поиск отменён", "the search was cancelled"),
            new Entry("findloc.stop.dead", "я погиб", "I died"),
            new Entry("findloc.stop.reload", "мир был перезагружен", "the world was reloaded"),
            new Entry("findloc.stop.fartraveloff", "дальний поход не разрешён", "a far trip is not allowed"),
            new Entry("findloc.stop.interrupted", "поиск прерван", "the search was interrupted"),
            new Entry("findloc.stop.invalidspec", "поручение на поиск задано некорректно", "the search order is not valid"),
            new Entry("findloc.stop.unloaded", "остальные участки вне загруженной области", "the remaining areas are outside the loaded area"),
            new Entry("findloc.stop.attemptbudget", "предел попыток поиска", "the search attempt limit"),
            new Entry("findloc.stop.lowhealth", "здоровье ниже порога для вылазки", "health is below the trip threshold"),
        };

        /// <summary>Собственные вопросы компаньона, по одному на ключ.</summary>
        public static readonly Entry[] Questions =
        {
            new Entry("findloc.ask.whereis", "Не знаю, где {0}: подходящей местности на моей карте нет. Покажи на карте (обмен картой через E) или пойдём вместе?",
                "I do not know where {0} is: my map has no suitable terrain. Show it on the map (map exchange through E) or shall we go together?"),
            new Entry("findloc.ask.leadme", "Я проверил {1} участков вокруг базы (около {2}% района до {3} м): {0} там не нашёл. Покажи на карте или пойдём вместе?",
                "I checked {1} areas around the base (about {2}% of the region within {3} m): {0} is not there. Show it on the map or shall we go together?"),
            new Entry("findloc.ask.fartravel", "В пределах {3} м от базы я проверил {2}% района: {0} там нет. Нужен дальний поход: разрешишь, или пойдём вместе?",
                "Within {3} m of the base I checked {2}% of the region: {0} is not there. It needs a far trip: will you allow it, or shall we go together?"),
            new Entry("findloc.ask.showmap", "Покажи мне на карте, где {0}: поделись картой через E.",
                "Show me on the map where {0} is: share the map through E."),
        };

        /// <summary>Итоговый отчёт после попытки, по одному на ключ.</summary>
        public static readonly Entry[] Reports =
        {
            new Entry("findloc.report.seen", "Нашёл {0}: увидел сам, пройдя {4} м и осмотрев {1} участков.",
                "Found {0}: I saw it myself after walking {4} m and checking {1} areas."),
            new Entry("findloc.report.known", "Знаю, где {0}: это место уже есть в моей памяти, идти на поиски не пришлось.",
                "I know where {0} is: it is already in my memory, no search was needed."),
            new Entry("findloc.report.told", "{0}: ты показал это место, я его запомнил. Сам его ещё не видел.",
                "{0}: you showed me this place and I remembered it. I have not seen it myself yet."),
            new Entry("findloc.report.notfound", "Осмотрел {1} участков (около {2}% района до {3} м), прошёл {4} м: {0} не нашёл.",
                "Checked {1} areas (about {2}% of the region within {3} m), walked {4} m: did not find {0}."),
        };

        /// <summary>
        /// Yields every entry in table order: Statuses, Stops, Questions, then Reports. The tables
        /// use different key prefixes, so keys do not collide between them.
        /// </summary>
        public static IEnumerable<Entry> All()
        {
            foreach (var e in Statuses) yield return e;
            foreach (var e in Stops) yield return e;
            foreach (var e in Questions) yield return e;
            foreach (var e in Reports) yield return e;
        }

        /// <summary>
        /// For example, a member named Travelling gives "findloc.status.travelling". A member with
        /// no matching entry is caught later by the idle fallback in Status.
        /// </summary>
        public static string StatusKey(FindStatus status) => "findloc.status." + status.ToString().ToLowerInvariant();
        public static string StopKey(FindStop stop) => "findloc.stop." + stop.ToString().ToLowerInvariant();

        /// <summary>
        /// The enum's default (zero) value means "no question", so it maps to an empty key.
        /// Question stops on an empty key.
        /// </summary>
        public static string AskKey(FindAsk ask)
        {
            if (ask == default(FindAsk)) return "";
            return "findloc.ask." + ask.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Linear scan that returns the first entry with an equal key, so with duplicate keys the
        /// first one wins. An absent key yields default(Entry) with a null Key.
        /// </summary>
        static Entry Find(Entry[] table, string key)
        {
            foreach (var t in table)
                if (t.Key == key) return t;
            return default;
        }

        /// <summary>
        /// Formats with the invariant culture so numbers read the same under any locale. Arguments
        /// a template does not use are ignored: for example, the English "notfound" status uses
        /// only {0} and {2}.
        /// </summary>
        static string Format(string template, params object[] args)
        {
            // A malformed template, or one asking for a placeholder above {4}, throws
            // FormatException. In that case the raw template is shown instead.
            try { return string.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException) { return template; }
        }

        /// <summary>
        /// Builds the current status line. For example, travelling with place "X", searched 12 and
        /// coverage 40 gives "Looking for X: 12 areas checked (40%), walking to the next" when tr
        /// picks the English default.
        /// </summary>
        public static string Status(FindStatus status, string place, int searched, int coverage, int radius, int walked,
            Func<string, string, string, string> tr)
        {
            var e = Find(Statuses, StatusKey(status));
            // An unknown status falls back to the idle text, which has no placeholders.
            if (e.Key == null) e = Find(Statuses, "findloc.status.idle");
            // Whatever tr returns is used as the template, so a translation must keep the same
            // placeholder numbers.
            return Format(tr(e.Key, e.Ru, e.En), place, searched, coverage, radius, walked);
        }

        /// <summary>
        /// Stop reasons have no placeholders, so they are returned without formatting. An unknown
        /// stop falls back to the "interrupted" text.
        /// </summary>
        public static string StopReason(FindStop stop, Func<string, string, string, string> tr)
        {
            var e = Find(Stops, StopKey(stop));
            if (e.Key == null) e = Find(Stops, "findloc.stop.interrupted");
            return tr(e.Key, e.Ru, e.En);
        }

        /// <summary>
        /// Returns an empty string when there is no question or the key is missing, so callers can
        /// test Length instead of null.
        /// </summary>
        public static string Question(FindAsk ask, string place, int searched, int coverage, int radius, int walked,
            Func<string, string, string, string> tr)
        {
            var key = AskKey(ask);
            if (key.Length == 0) return "";
            var e = Find(Questions, key);
            if (e.Key == null) return "";
            return Format(tr(e.Key, e.Ru, e.En), place, searched, coverage, radius, walked);
        }

        /// <summary>
        /// Picks one of the four reports. FoundKnown splits on givenByPlayer into "told" (the
        /// player showed the place) and "known" (it was already remembered). Found maps to "seen".
        /// Every other stop, including cancellation, death or reload, maps to "notfound".
        /// </summary>
        public static string Report(FindStop stop, bool givenByPlayer, string place, int searched, int coverage,
            int radius, int walked, Func<string, string, string, string> tr)
        {
            string key;
            switch (stop)
            {
                case FindStop.FoundKnown: key = givenByPlayer ? "findloc.report.told" : "findloc.report.known"; break;
                case FindStop.Found: key = "findloc.report.seen"; break;
                default: key = "findloc.report.notfound"; break;
            }
            var e = Find(Reports, key);
            return Format(tr(e.Key, e.Ru, e.En), place, searched, coverage, radius, walked);
        }
    }
}
