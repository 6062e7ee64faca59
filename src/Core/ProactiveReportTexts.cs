/*
 * Keeps a fixed table of report and answer lines in Russian and English and renders them through
 * an optional translate callback. All is copied once into an ordinal Index. Text looks a key up,
 * takes its template from translate or from the table's own strings, and fills it with args. It
 * falls back to the raw template or the key itself, so problems with lookup, translation or
 * formatting return text instead of throwing. ReasonLabel builds a report.reason key from a
 * ReportReason name and renders it through Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The wording of proactive reports and of the answers to their questions, one entry a key,
    /// in Russian and English. The host registers All as translation defaults.
    /// </summary>
    public static class ProactiveReportTexts
    {
        public readonly struct Entry
        {
            /// <summary>
            /// Get-only properties set by the constructor, so an Entry cannot be changed after
            /// creation.
            /// </summary>
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// The report.reason keys must be the lower-cased names of ReportReason values, because
        /// ReasonLabel builds them that way; a reason without an entry prints its bare key.
        /// report.repeated and report.more begin with a space, which Text returns unchanged as part
        /// of the line.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("report.repeated", " (×{0})", " (×{0})"),
            new Entry("report.progress", "Прогресс: {0}.", "Progress: {0}."),
            new Entry("report.progress_n", "Сделано {0} из {1}.", "Done {0} of {1}."),
            new Entry("report.block", "Мешает: {0}.", "Blocked by: {0}."),
            new Entry("report.option", "Могу: {0}.", "I can: {0}."),
            new Entry("report.ask", "{0}", "{0}"),
            new Entry("report.alt", "Или: {0}.", "Or: {0}."),
            new Entry("report.reply", "Ответь «да» или «нет».", "Answer \"yes\" or \"no\"."),
            new Entry("report.reply_diff", "Ответь «да», «нет» или «по-другому».", "Answer \"yes\", \"no\" or \"differently\"."),
            new Entry("report.fold", "Ещё: {0}.", "Also: {0}."),
            new Entry("report.more", " И ещё {0}.", " And {0} more."),
            new Entry("report.ans.expired", "Этот вопрос уже устарел.", "That question has expired."),
            new Entry("report.ans.stale", "Обстановка изменилась, вопрос снят.", "Things have changed; the question is withdrawn."),
            new Entry("report.ans.closed", "Этот вопрос уже закрыт.", "That question is already closed."),
            new Entry("report.ans.ambiguous", "Не понял: да или нет?", "I did not get that: yes or no?"),
            new Entry("report.ans.explicit", "Это рискованно. Скажи прямо: «да, делай».", "That is risky. Say it plainly: \"yes, do it\"."),
            new Entry("report.ans.no_action", "Тут нечего делать, я просто сообщил.", "There is nothing to do; I was only telling you."),
            new Entry("report.ans.no_alt", "Другого варианта у меня нет.", "I have no other option."),
            new Entry("report.ans.withdrawn", "Хорошо, оставляю это.", "All right, I am leaving it."),
            new Entry("report.ans.snoozed", "Хорошо, пока не буду об этом напоминать.", "All right, I will not bring it up for a while."),
            new Entry("report.ans.declined", "Хорошо, не буду.", "All right, I will not."),
            new Entry("report.cmd.on", "Буду сам сообщать о делах.", "I will report on my own."),
            new Entry("report.cmd.off", "Не буду сам сообщать о делах.", "I will not report on my own."),
            new Entry("report.cmd.config_off", "Сообщения выключены в настройках.", "Reports are switched off in the settings."),
            new Entry("report.cmd.failed", "Не получилось изменить настройку сообщений.", "Could not change the report setting."),
            new Entry("report.opt.chain_yes", "продолжить цепочку", "continue the chain"),
            new Entry("report.opt.resume", "продолжить", "carry on"),
            new Entry("report.opt.home", "отнести добычу домой", "take the load home"),
            new Entry("report.opt.follow", "идти к тебе", "come to you"),
            new Entry("report.opt.cancel", "бросить это дело", "drop the job"),
            new Entry("report.catalog.notool", "Дашь инструмент, и я продолжу?", "Give me a tool and I carry on?"),
            new Entry("report.catalog.capacity", "Отнести добычу домой?", "Shall I take the load home?"),
            new Entry("report.catalog.stuck", "Идти к тебе?", "Shall I come to you?"),
            new Entry("report.rt.survey", "Разведка закончена: {0}.", "Survey finished: {0}."),
            new Entry("report.rt.survey_progress", "Точек {0} из {1}, новых мест {2}, опасностей {3}.", "Points {0} of {1}, new places {2}, dangers {3}."),
            new Entry("report.rt.interrupted", "Прервал дело ({0}) из-за опасности.", "Stopped the job ({0}) because of danger."),
            new Entry("report.rt.chain_done", "Цепочка закончена: {0}.", "Chain finished: {0}."),
            new Entry("report.rt.chain_paused", "Цепочка на паузе: {0}.", "Chain paused: {0}."),
            new Entry("report.rt.milestone", "Собираю дальше.", "Still gathering."),
            new Entry("report.reason.finished", "готово", "finished"),
            new Entry("report.reason.milestone", "этап пройден", "milestone"),
            new Entry("report.reason.nothingfound", "ничего не нашёл", "nothing found"),
            new Entry("report.reason.nopath", "нет пути", "no path"),
            new Entry("report.reason.notool", "нет подходящего инструмента", "no suitable tool"),
            new Entry("report.reason.capacityrefused", "некуда класть", "no room to carry"),
            new Entry("report.reason.stuck", "застрял", "stuck"),
            new Entry("report.reason.danger", "опасно", "danger"),
            new Entry("report.reason.retreat", "отступаю", "retreating"),
            new Entry("report.reason.noshelter", "нет укрытия", "no shelter"),
            new Entry("report.reason.died", "погиб", "died"),
            new Entry("report.reason.found", "нашёл редкое", "rare find"),
            new Entry("report.reason.needhelp", "нужна помощь", "need help"),
            new Entry("report.reason.paused", "пауза", "paused"),
            new Entry("report.reason.roleback", "вернулся к своей роли", "back to my role"),
            new Entry("report.reason.interrupted", "прервано", "interrupted"),
        };

        /// <summary>
        /// Must stay below All: static initialisers run in textual order, and Build reads All.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = Build();

        private static Dictionary<string, Entry> Build()
        {
            var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Assignment through the indexer lets a repeated key silently replace the earlier
            // entry, so the later line in All wins and the type still loads.
            foreach (Entry e in All) index[e.Key] = e;
            return index;
        }

        /// <summary>
        /// The line for a key through translate (Russian without one), filled with args. An unknown
        /// key comes back as itself, so a missing line shows; a null or empty key gives "".
        /// A template whose placeholders do not match args comes back unfilled.
        /// </summary>
        public static string Text(ActivityStatusPresenter.Translate translate, string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (!Index.TryGetValue(key, out Entry e)) return key;
            string template;
            // A translate that returns null, or throws any exception, yields the English line, so
            // a failing callback still produces readable text.
            try { template = translate == null ? e.Ru : translate(e.Key, e.Ru, e.En) ?? e.En; }
            catch (Exception) { template = e.En; }
            // Without args the template is returned unformatted, so literal braces survive:
            // Text(null, "report.ask") returns "{0}" as written. Passing a single null for args
            // also ends here.
            if (args == null || args.Length == 0) return template;
            // Arguments are formatted with the invariant culture: Text(null, "report.progress_n",
            // 3, 5) gives "Сделано 3 из 5.", and a double 2.5 prints as "2.5" even inside Russian
            // text.
            try { return string.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException) { return template; }
        }

        /// <summary>The short label of a report reason ("no path"), "" for None.</summary>
        public static string ReasonLabel(ActivityStatusPresenter.Translate translate, ReportReason reason) =>
            reason == ReportReason.None ? "" : Text(translate, "report.reason." + reason.ToString().ToLowerInvariant());
    }
}
