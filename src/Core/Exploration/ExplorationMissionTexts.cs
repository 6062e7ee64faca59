/*
 * Holds the scouting mission's Russian and English text pairs in one table and turns them into
 * finished player lines. The line builders all go through Format. Format finds the row by key,
 * lets the supplied translate callback choose a template from the key and both languages, and
 * fills the placeholders with the invariant culture. If the chosen template does not format, it
 * falls back to the English one. EndKey maps a mission end to an end-label key. EndLabel, Start,
 * Status and Report combine those labels and the mission's numbers into the announcement,
 * panel-status and report templates. Any key given to Format must exist in Table, or Find throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// The player-visible Russian (English) texts of the bounded island-scouting mission: the
    /// start announcement, the far-trip refusal, the rest-and-continue lines, the stop
    /// confirmation and the report, plus every end-reason and status label.
    /// </summary>
    public static class ExplorationMissionTexts
    {
        /// <summary>The start announcement for the island-bounded trip.</summary>
        public const string StartIslandKey = "exp.start.island";
        /// <summary>The same announcement for the biome-bounded trip, which says "this biome"
        /// instead of "the island".</summary>
        public const string StartBiomeKey = "exp.start.biome";
        /// <summary>The bounded far-trip refusal; only the reason is spoken.</summary>
        public const string RefusedKey = "exp.refused";
        /// <summary>
        /// Like RefusedKey, these keys are not read inside this class. Each matches a Table row, so
        /// Format accepts them. Their templates take one placeholder, except ResumedKey and
        /// NoneKey, which take none.
        /// </summary>
        public const string NotReadyKey = "exp.notready";
        public const string ContinueKey = "exp.continue";
        public const string StopKey = "exp.stop";
        public const string ResumedKey = "exp.resumed";
        public const string NoneKey = "exp.none";
        /// <summary>The readable report. Ends with the observed-place clause.</summary>
        public const string ReportKey = "exp.report";

        /// <summary>The observed-place clause: the count of new places and of danger spots.</summary>
        public const string ReportNewKey = "exp.report.new";

        /// <summary>
        /// One text row: the lookup key plus the Russian and English templates, which Format hands
        /// together to the translate callback.
        /// </summary>
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>Every mission string.</summary>
        public static IEnumerable<Entry> Entries()
        {
            // Yields the rows one at a time in table order, so callers can read them without
            // getting the array itself.
            foreach (Entry e in Table) yield return e;
        }

        /// <summary>The dialogue key of a mission end; empty for an unknown end.</summary>
        public static string EndKey(ExplorationMissionEnd end)
        {
            // Each listed end has its own key with a matching row in Table. Returning the empty
            // string for any other value lets EndLabel skip Format, whose Find would otherwise
            // throw.
            switch (end)
            {
                case ExplorationMissionEnd.Completed: return "exp.end.completed";
                case ExplorationMissionEnd.Threat: return "exp.end.threat";
                case ExplorationMissionEnd.Hunger: return "exp.end.hunger";
                case ExplorationMissionEnd.Weight: return "exp.end.weight";
                case ExplorationMissionEnd.Night: return "exp.end.night";
                case ExplorationMissionEnd.TimeBudget: return "exp.end.time";
                case ExplorationMissionEnd.DistanceBudget: return "exp.end.distance";
                case ExplorationMissionEnd.MemoryLimit: return "exp.end.memory";
                case ExplorationMissionEnd.Cancelled: return "exp.end.cancelled";
                case ExplorationMissionEnd.Refused: return "exp.end.refused";
                case ExplorationMissionEnd.TripEnded: return "exp.end.tripended";
                case ExplorationMissionEnd.Blocked: return "exp.end.blocked";
                case ExplorationMissionEnd.Vitals: return "exp.end.vitals";
                case ExplorationMissionEnd.NewCommand: return "exp.end.newcommand";
                case ExplorationMissionEnd.Reload: return "exp.end.reload";
                case ExplorationMissionEnd.Hold: return "exp.end.hold";
                case ExplorationMissionEnd.Timeout: return "exp.end.timeout";
                default: return "";
            }
        }

        /// <summary>
        /// Linear search through Table by exact, case-sensitive key. A key without a row throws
        /// InvalidOperationException instead of producing an empty line.
        /// </summary>
        private static Entry Find(string key)
        {
            foreach (Entry e in Table)
                if (e.Key == key) return e;
            throw new InvalidOperationException("missing text " + key);
        }

        /// <summary>string.Format for the player's language, shielded against a malformed catalogue
        /// (the English template on a format error). Formats with the invariant culture.</summary>
        public static string Format(
            Func<string, string, string, string> translate,
            string key,
            params object[] args)
        {
            // The null check comes first, so a missing callback fails before the table lookup. An
            // unknown key then throws from Find, which sits outside the try block and is not
            // caught.
            if (translate == null)
                throw new ArgumentNullException("translate");
            Entry entry = Find(key);
            try
            {
                // The callback receives the key and both templates and returns the one to use.
                // Placeholders are filled with the invariant culture, so numeric arguments are
                // written the same way whatever the player's locale.
                string template = translate(entry.Key, entry.Ru, entry.En);
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                // If the returned template has bad placeholders, for instance a translated report
                // using {6} when only six arguments (0 to 5) exist, the English template from the
                // table is formatted instead with the same arguments.
                return string.Format(CultureInfo.InvariantCulture, entry.En, args);
            }
        }

        /// <summary>
        /// Returns an empty string for an end EndKey does not know, so a status line or report
        /// still builds, just with a blank label.
        /// </summary>
        public static string EndLabel(Func<string, string, string, string> translate, ExplorationMissionEnd end)
        {
            string key = EndKey(end);
            return key.Length > 0 ? Format(translate, key) : "";
        }

        /// <summary>The start line; the radius is formatted with "0".</summary>
        public static string Start(Func<string, string, string, string> translate, bool biome, double radius)
        {
            // The biome flag picks the start template. The radius is rounded to whole metres with
            // the invariant culture, so 149.6 becomes "150" in the {0} slot.
            return Format(translate, biome ? StartBiomeKey : StartIslandKey,
                radius.ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>The long panel status. The distance and the waiting seconds use the
        /// same "0" format.</summary>
        public static string Status(
            Func<string, string, string, string> translate,
            ExplorationStatusCode code,
            ExplorationMission m,
            double distanceToCommander,
            double cellMeters,
            string detail = "")
        {
            // Shows a measurement as whole metres or seconds. NaN or infinite values show as 0
            // instead of the culture's NaN or infinity symbols, and 12.7 shows as "13".
            Func<double, string> D = v => (double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v)
                .ToString("0", CultureInfo.InvariantCulture);
            // The end label is computed up front for every code, though the Waiting, Walking and
            // Relocating lines do not use it.
            string end = EndLabel(translate, m.End);
            switch (code)
            {
                case ExplorationStatusCode.Waiting:
                    return Format(translate, "exp.status.waiting", D(m.WaitSeconds));
                case ExplorationStatusCode.Walking:
                    // The target cell is shown as its X and Z joined by a slash, or "-" when the
                    // island state has no target. This is built by plain string concatenation, so
                    // unlike D it does not pass the invariant culture. The visited count and the
                    // distance to the commander follow.
                    return Format(translate, "exp.status.walking",
                        m.Island.HaveTarget
                            ? (m.Island.Target.X + "/" + m.Island.Target.Z)
                            : "-",
                        m.Island.VisitedCount,
                        D(distanceToCommander));
                case ExplorationStatusCode.Relocating:
                    return Format(translate, "exp.status.relocating", D(distanceToCommander));
                case ExplorationStatusCode.Returning:
                    return Format(translate, "exp.status.returning", end, D(distanceToCommander));
                case ExplorationStatusCode.Paused:
                    return Format(translate, "exp.status.paused", end);
                case ExplorationStatusCode.Blocked:
                    // A non-empty detail text replaces the end label in the Blocked line. With the
                    // default empty detail, the end label is shown.
                    return Format(translate, "exp.status.blocked", detail.Length > 0 ? detail : end);
                default:
                    // Any code not listed above falls back to the done template with the end
                    // label.
                    return Format(translate, "exp.status.done", end);
            }
        }

        /// <summary>The readable report (area = visited * cell * cell, the walked minutes with
        /// "0.#", cut at 600 characters). The observed-place line is added only for a
        /// non-English client.</summary>
        public static string Report(
            Func<string, string, string, string> translate,
            ExplorationMission m,
            Places.ObservedPlaceBook book,
            bool english)
        {
            ExplorationIslandState island = m.Island;
            // Collects the place findings from the book, passing the island's start ticks and 0.
            // New, Dangers and Line of the result feed the observed-place clause.
            Places.SurveyFindings obs = Places.ObservedPlaceSurveyFindings.Collect(book, island.StartTicks, 0L);
            double cell = island.Options.CellMeters;
            // Area is the visited-cell count times the cell size squared: 40 cells of 8 m give 40
            // × 8 × 8 = 2560, shown as "2560" in the m² slot.
            double areaM2 = island.VisitedCount * cell * cell;
            // Elapsed seconds become minutes with at most one decimal. 754 s is 12.566…, shown as
            // "12.6". 120 s shows as "2", because "0.#" drops a zero decimal.
            string minutes = (island.ElapsedSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture);
            // The clause is the translated count sentence. The findings' own text is appended
            // after a space only when it is non-empty and the client is not English, so an English
            // client gets the counts alone.
            string line = Format(translate, ReportNewKey, obs.New, obs.Dangers)
                          + (obs.Line.Length > 0 && !english ? " " + obs.Line : "");
            // Argument order matches the report template: {0} end label, {1} visited cells, {2}
            // area, {3} walked metres, {4} minutes, {5} the observed-place clause.
            string text = Format(translate, ReportKey,
                EndLabel(translate, m.End),
                island.VisitedCount,
                areaM2.ToString("0", CultureInfo.InvariantCulture),
                island.DistanceMeters.ToString("0", CultureInfo.InvariantCulture),
                minutes,
                line);
            // The finished text, which grows with the appended findings line, goes through
            // ExplorationMissionCodec.Cut with a limit of 600.
            return ExplorationMissionCodec.Cut(text, 600);
        }

        /// <summary>
        /// Each row pairs a key with Russian and English templates that use the same placeholder
        /// numbers, so the English fallback in Format receives arguments that fit it. Keys here
        /// must cover the constants above, the status keys Status uses literally, and every key
        /// EndKey returns, because Find throws for a missing one.
        /// </summary>
        private static readonly Entry[] Table = new[]
        {
            new Entry("exp.start.island",
                "Иду разведывать остров: ходить буду клетками по загруженной земле не дальше {0} м от этого места, обходя воду, обрывы и опасные места. Находки отмечу на карте, потом вернусь и доложу. «Стоп» или «вернись» прервёт разведку.",
                "Going to scout the island: I will walk cell by cell over loaded ground no farther than {0} m from here, avoiding water, cliffs and danger. I will mark finds on the map, then come back and report. \"Stop\" or \"come back\" ends the scouting."),
            new Entry("exp.start.biome",
                "Иду разведывать этот биом: не дальше {0} м от этого места и не выходя из него. Находки отмечу на карте, потом вернусь и доложу. «Стоп» или «вернись» прервёт разведку.",
                "Going to scout this biome: no farther than {0} m from here and never leaving it. I will mark finds on the map, then come back and report. \"Stop\" or \"come back\" ends the scouting."),
            new Entry("exp.refused",
                "Разведку дальше не продолжаю: {0}",
                "I am not continuing the scouting: {0}"),
            new Entry("exp.notready",
                "К дальней разведке не готов: {0}. Разведка не начата.",
                "I am not ready for a far scouting: {0}. The scouting did not start."),
            new Entry("exp.stop",
                "Останавливаю разведку: осмотрено клеток {0}. Прогресс сохранён; возвращаюсь, потом доложу.",
                "Stopping the scouting: {0} cells checked. Progress is saved; I am coming back and will report."),
            new Entry("exp.continue",
                "Прошлая разведка здесь упёрлась в предел ({0} клеток уже осмотрено): иду дальше по непройденным местам с новым запасом времени и пути.",
                "The last scouting here hit its limit ({0} cells already checked): I go on over the places not yet visited with a fresh time and path budget."),
            new Entry("exp.resumed",
                "Продолжаю разведку с сохранённого места.",
                "Continuing the scouting from the saved progress."),
            new Entry("exp.none",
                "Дальней разведки сейчас нет. Скажи «разведай остров».",
                "There is no far scouting right now. Say \"scout the island\"."),
            new Entry("exp.report",
                "Разведка: {0}. Осмотрено клеток {1} (около {2} м²), пройдено {3} м за {4} мин. {5}",
                "Scouting: {0}. Cells checked {1} (about {2} m2), walked {3} m in {4} min. {5}"),
            new Entry("exp.report.new",
                "Новых мест отмечено {0}, опасных мест на карте {1}. Всё отмечено значком [LC] на твоей карте.",
                "New places marked {0}, danger spots on the map {1}. Everything is marked with [LC] pins on your map."),

            // Status lines (long panel).
            new Entry("exp.status.waiting",
                "Разведка: жду, пока прогрузится земля вокруг ({0} с)",
                "Scouting: waiting for the ground around me to load ({0} s)"),
            new Entry("exp.status.walking",
                "Разведка: иду к клетке {0}, осмотрено {1}, до тебя {2} м",
                "Scouting: walking to cell {0}, {1} checked, {2} m from you"),
            new Entry("exp.status.relocating",
                "Разведка: перехожу к непройденному участку, {0} м",
                "Scouting: moving to an unvisited stretch, {0} m"),
            new Entry("exp.status.returning",
                "Разведка окончена ({0}): возвращаюсь, до тебя {1} м",
                "Scouting is over ({0}): coming back, {1} m from you"),
            new Entry("exp.status.paused",
                "Разведка приостановлена: {0}",
                "Scouting is paused: {0}"),
            new Entry("exp.status.done",
                "Разведка закончена: {0}",
                "Scouting is finished: {0}"),
            new Entry("exp.status.blocked",
                "Разведка остановилась: {0}",
                "Scouting stopped: {0}"),

            // Mission end labels.
            new Entry("exp.end.completed", "обошёл всё, что достижимо по загруженной земле", "covered everything reachable over loaded ground"),
            new Entry("exp.end.threat", "рядом опасность", "danger nearby"),
            new Entry("exp.end.hunger", "в рюкзаке нет еды: положи 2 порции и скажи «поешь»", "the pack has no food: put 2 portions in and say \"eat\""),
            new Entry("exp.end.weight", "рюкзак перегружен", "my pack is overloaded"),
            new Entry("exp.end.night", "наступила ночь", "night has fallen"),
            new Entry("exp.end.time", "вышло время разведки", "the scouting time is up"),
            new Entry("exp.end.distance", "набрался предел пройденного пути", "the walking limit was reached"),
            new Entry("exp.end.memory", "память маршрута заполнена", "the route memory is full"),
            new Entry("exp.end.cancelled", "ты остановил разведку", "you stopped the scouting"),
            new Entry("exp.end.refused", "дальний выход не разрешён", "the far trip is not allowed"),
            new Entry("exp.end.tripended", "дальний выход закончился (время, кадры или пауза)", "the far trip ended (time, frame rate or cooldown)"),
            new Entry("exp.end.blocked", "путь дальше недоступен", "the way onward is blocked"),
            new Entry("exp.end.vitals", "мало сил или здоровья", "low health or stamina"),
            new Entry("exp.end.newcommand", "ты дал другую команду", "you gave another command"),
            new Entry("exp.end.reload", "игра перезагрузилась", "the game was reloaded"),
            new Entry("exp.end.hold", "ты велел стоять", "you told me to hold"),
            new Entry("exp.end.timeout", "земля вокруг не прогрузилась вовремя", "the ground around me did not load in time"),
        };
    }
}
