/*
 * Turns source-memory query results, scout plans, scout outcomes and memory summaries into short
 * player-facing sentences, using a built-in key table with Russian and English wording. Most
 * pieces are resolved through Text. Text looks the key up in ByKey, asks the host's translate
 * callback for the wording and formats it with the invariant culture. The sentence-level
 * formatters then pass their result through Clip, which replaces control characters and caps the
 * length at MaximumText. ByKey is built once from Entries by the static initializers, and every
 * formatter reads that same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Ключ текста с русским и английским вариантом для таблицы перевода.</summary>
    public sealed class SourceTextEntry
    {
        /// <summary>
        /// Lookup key for ByKey; keys are compared ordinally, so case matters.
        /// </summary>
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }

        public SourceTextEntry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }

    /// <summary>
    /// Тексты памяти источников. Подстановка — через <c>{0}</c>, <c>{1}</c>…; итоговый текст не длиннее
    /// <see cref="MaximumText"/>, управляющие символы заменяются пробелами.
    /// </summary>
    public static class ResourceSourceText
    {
        /// <summary>Жёсткий предел текста решения и диагностики.</summary>
        public const int MaximumText = 420;

        /// <summary>
        /// Indexes Entries by key with ordinal comparison. A repeated key keeps the last entry,
        /// because the indexer overwrites instead of throwing.
        /// </summary>
        private static Dictionary<string, SourceTextEntry> Build()
        {
            Dictionary<string, SourceTextEntry> dictionary = new Dictionary<string, SourceTextEntry>(StringComparer.Ordinal);
            foreach (SourceTextEntry entry in Entries)
                dictionary[entry.Key] = entry;
            return dictionary;
        }

        /// <summary>
        /// Exposes the whole table in declaration order. It is the same array instance, viewed as
        /// read-only.
        /// </summary>
        public static IReadOnlyList<SourceTextEntry> All { get { return Entries; } }

        /// <summary>
        /// Текст ключа через переводчик носителя; неизвестный ключ возвращается как есть, пустой или
        /// сбойный перевод идёт по-русски.
        /// </summary>
        public static string Text(SourceTranslate translate, string key, params object[] args)
        {
            SourceTextEntry entry;
            // An unknown key is returned unchanged, so a missing table entry shows up as the raw
            // key in the text rather than as an exception.
            if (!ByKey.TryGetValue(key, out entry)) return key;

            string translated;
            // A null callback means Russian. Otherwise the callback receives the key and both
            // built-in variants and may return its own wording; any exception it throws falls back
            // to Russian.
            try { translated = translate == null ? entry.Ru : translate(entry.Key, entry.Ru, entry.En); }
            catch (Exception) { translated = entry.Ru; }
            // A null or empty translation also falls back to Russian, so a host that knows only
            // some keys still yields text.
            if (string.IsNullOrEmpty(translated)) translated = entry.Ru;

            // The translated template is formatted first. If it has a bad placeholder, for example
            // {5} when only three arguments are passed, the Russian template is tried. If that
            // also fails, the Russian template is returned unformatted.
            try { return string.Format(CultureInfo.InvariantCulture, translated, args); }
            catch (FormatException)
            {
                try { return string.Format(CultureInfo.InvariantCulture, entry.Ru, args); }
                catch (FormatException) { return entry.Ru; }
            }
        }

        public static string Label(SourceTranslate translate, SourceResource resource)
        {
            // The key comes from ResourceSourceRules.LabelKey and no arguments are passed, so the
            // entry is used as a plain word.
            return Text(translate, ResourceSourceRules.LabelKey(resource));
        }

        public static string Question(SourceTranslate translate, SourceResource resource)
        {
            // Same pattern as Label, but the key names a whole question sentence; Request uses it
            // inside srcmem.ask.where.
            return Text(translate, ResourceSourceRules.QuestionKey(resource));
        }

        public static string Direction(SourceTranslate translate, int index)
        {
            // The index is turned into a key by ResourceSourceRules.DirectionKey; an index with no
            // table entry comes back as that raw key.
            return Text(translate, ResourceSourceRules.DirectionKey(index));
        }

        public static string Age(SourceTranslate translate, long seconds)
        {
            // Negative ages are shown as 0 s.
            if (seconds < 0) seconds = 0;
            // Under 90 s the exact seconds are shown, so 89 s stays "89 s".
            if (seconds < 90) return Text(translate, "srcmem.age.s", seconds.ToString(CultureInfo.InvariantCulture));
            // Up to 5399 s, minutes are rounded to the nearest: 90 s gives (90+30)/60 = 2 min, and
            // 5399 s gives 5429/60 = 90 min.
            if (seconds < 5400) return Text(translate, "srcmem.age.m", ((seconds + 30) / 60).ToString(CultureInfo.InvariantCulture));
            // From 5400 s, hours are rounded to the nearest: 5400 s gives 7200/3600 = 2 h, and
            // 9000 s gives 10800/3600 = 3 h.
            return Text(translate, "srcmem.age.h", ((seconds + 1800) / 3600).ToString(CultureInfo.InvariantCulture));
        }

        public static string ExclusionLabel(SourceTranslate translate, SourceExclusion reason)
        {
            // Maps each exclusion reason to its phrase. Any other value yields an empty string
            // without a table lookup.
            switch (reason)
            {
                case SourceExclusion.Exhausted: return Text(translate, "srcmem.ex.exhausted");
                case SourceExclusion.Untrusted: return Text(translate, "srcmem.ex.untrusted");
                case SourceExclusion.Blocked: return Text(translate, "srcmem.ex.blocked");
                case SourceExclusion.Unreachable: return Text(translate, "srcmem.ex.unreachable");
                case SourceExclusion.NeedsBetterTool: return Text(translate, "srcmem.ex.tool");
                case SourceExclusion.TooFar: return Text(translate, "srcmem.ex.far");
                case SourceExclusion.TooRisky: return Text(translate, "srcmem.ex.risky");
                default: return "";
            }
        }

        /// <summary>Ответ по памяти на «где есть X».</summary>
        public static string Query(SourceTranslate translate, SourceQueryResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            string label = Label(translate, result.Resource);
            string text;
            SourceCandidate best = result.Best;
            // Branches are tried in priority order: a usable best candidate, then a candidate that
            // needs checking, then a NoneUsable verdict listing the exclusion reasons, and
            // otherwise the plain "unknown" sentence.
            if (best != null)
            {
                // Fills {0}..{4} of srcmem.known with the label, rounded metres, direction phrase,
                // age phrase and confidence as invariant text.
                text = Text(translate, "srcmem.known", label, Meters(best.Distance),
                            Direction(translate, best.DirectionIndex), Age(translate, best.AgeSeconds),
                            best.EffectiveConfidence.ToString(CultureInfo.InvariantCulture));
                // Risk sentences start with a space and carry their own full stop, so they follow
                // the main sentence directly. Any risk other than High or Moderate adds nothing.
                if (best.Risk == SourceRiskLevel.High) text += Text(translate, "srcmem.risk.high");
                else if (best.Risk == SourceRiskLevel.Moderate) text += Text(translate, "srcmem.risk.moderate");
            }
            else if (result.BestToVerify != null)
            {
                SourceCandidate old = result.BestToVerify;
                text = Text(translate, "srcmem.verify", label, Meters(old.Distance),
                            Direction(translate, old.DirectionIndex), Age(translate, old.AgeSeconds));
            }
            else if (result.Verdict == SourceVerdict.NoneUsable)
            {
                // The exclusion list is embedded in parentheses by the template. A NoneUsable
                // result with no excluded candidates gives empty parentheses.
                text = Text(translate, "srcmem.none_usable", label, ExclusionList(translate, result));
            }
            else
            {
                text = Text(translate, "srcmem.unknown", label);
            }
            // Only the finished sentence is clipped; Text itself never limits length.
            return Clip(text);
        }

        /// <summary>До <paramref name="limit"/> лучших подходящих источников с причинами пропуска остальных.</summary>
        public static string Ranking(SourceTranslate translate, SourceQueryResult result, int limit = 3)
        {
            if (result == null) throw new ArgumentNullException("result");
            // With nothing ranked, nothing to verify and nothing excluded, the compact list would
            // hold only the label, so the full Query answer is returned instead.
            if (result.Ranked.Count == 0 && result.NeedVerify.Count == 0 && result.Excluded.Count == 0)
                return Query(translate, result);

            // Output starts as "label:", and each later part is added after a single space.
            StringBuilder text = new StringBuilder(Label(translate, result.Resource)).Append(':');
            int shown = 0;
            foreach (SourceCandidate candidate in result.Ranked)
            {
                // The limit is clamped to 1..5: a limit of 0 still shows one line, and a limit of
                // 10 shows at most five.
                if (shown >= Math.Max(1, Math.Min(5, limit))) break;
                // The running number is pre-incremented inside the call, so lines are numbered
                // from 1.
                text.Append(' ').Append(Text(translate, "srcmem.rank.line",
                    (++shown).ToString(CultureInfo.InvariantCulture), Meters(candidate.Distance),
                    Direction(translate, candidate.DirectionIndex), Age(translate, candidate.AgeSeconds),
                    candidate.EffectiveConfidence.ToString(CultureInfo.InvariantCulture)));
                // A line ends with a risk sentence, which supplies its own full stop, or otherwise
                // with ';'.
                if (candidate.Risk == SourceRiskLevel.High) text.Append(Text(translate, "srcmem.risk.high"));
                else if (candidate.Risk == SourceRiskLevel.Moderate) text.Append(Text(translate, "srcmem.risk.moderate"));
                else text.Append(';');
            }

            // Unlike Query, the verify hint is added even when ranked candidates are shown.
            SourceCandidate old = result.BestToVerify;
            if (old != null)
                text.Append(' ').Append(Text(translate, "srcmem.rank.verify",
                    Meters(old.Distance), Direction(translate, old.DirectionIndex), Age(translate, old.AgeSeconds)));

            // Exclusion counts are appended only when something was excluded, so no empty "Not
            // usable" sentence appears.
            if (result.Excluded.Count > 0)
                text.Append(' ').Append(Text(translate, "srcmem.rank.excluded", ExclusionList(translate, result)));

            return Clip(text.ToString());
        }

        private static string ExclusionList(SourceTranslate translate, SourceQueryResult result)
        {
            // Holds one counter per SourceExclusion value, indexed by its integer value, for
            // values 0 through 7.
            int[] counts = new int[8];
            foreach (SourceCandidate candidate in result.Excluded)
                ++counts[(int)candidate.Excluded];
            StringBuilder text = new StringBuilder();
            // Reasons are listed by numeric value from 1 upward, so value 0 is never shown and the
            // order does not depend on the order of Excluded. Each reason appears as its phrase,
            // then " ×" and its count, and reasons are joined by ", ".
            for (int reason = 1; reason < counts.Length; ++reason)
            {
                if (counts[reason] == 0) continue;
                if (text.Length > 0) text.Append(", ");
                text.Append(ExclusionLabel(translate, (SourceExclusion)reason))
                    .Append(" ×").Append(counts[reason].ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>Ответ по плану осмотра: что будет сделано, о чём спросить игрока или почему пауза.</summary>
        public static string Request(SourceTranslate translate, ScoutRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            string label = Label(translate, request.Resource);
            string text;
            // Reverify and Survey describe the action about to start, and AskPlayer asks for help
            // and adds the reason. Any other kind is treated as a pause.
            switch (request.Kind)
            {
                case ScoutRequestKind.Reverify:
                    // Fills all seven placeholders of srcmem.scout.reverify; MaxSeconds is rounded
                    // to whole seconds by Whole.
                    text = Text(translate, "srcmem.scout.reverify", label, Meters(request.TargetDistance),
                                Direction(translate, request.TargetDirection), Age(translate, request.TargetAgeSeconds),
                                Meters(request.Radius), Whole(request.MaxSeconds),
                                request.MaxRisk.ToString(CultureInfo.InvariantCulture));
                    break;
                case ScoutRequestKind.Survey:
                    // The survey sentence has no target, so it reports only the radius, time
                    // limit, path limit and risk limit.
                    text = Text(translate, "srcmem.scout.survey", label, Meters(request.Radius),
                                Whole(request.MaxSeconds), Whole(request.MaxPathMeters),
                                request.MaxRisk.ToString(CultureInfo.InvariantCulture));
                    break;
                case ScoutRequestKind.AskPlayer:
                    // LeadMe names the remembered but distant source. Any other ask puts the
                    // generic question sentence into srcmem.ask.where.
                    text = request.Ask == ScoutAsk.LeadMe
                        ? Text(translate, "srcmem.ask.lead", label, Meters(request.TargetDistance),
                               Direction(translate, request.TargetDirection), Age(translate, request.TargetAgeSeconds))
                        : Text(translate, "srcmem.ask.where", Question(translate, request.Resource));
                    // Причина, по которой осмотр сам не начат.
                    string why = Why(translate, request);
                    // Why returns an empty string for reasons it does not handle, and then no
                    // trailing space is added.
                    if (why.Length > 0) text += " " + why;
                    break;
                // A pause with any reason other than AskedRecently or Cooldown leaves the text
                // empty, and Clip returns an empty string.
                default:
                    // Пауза: недавний вопрос или недавний осмотр.
                    if (request.Reason == ScoutReason.AskedRecently)
                        text = Text(translate, "srcmem.wait.asked", label);
                    else if (request.Reason == ScoutReason.Cooldown) text = Text(translate, "srcmem.wait.cooldown", label);
                    else text = "";
                    break;
            }
            return Clip(text);
        }

        /// <summary>
        /// Only reasons that explain why no survey starts by itself have a phrase; for the rest the
        /// caller appends nothing.
        /// </summary>
        private static string Why(SourceTranslate translate, ScoutRequest request)
        {
            switch (request.Reason)
            {
                case ScoutReason.NotInSurveyBiome: return Text(translate, "srcmem.why.biome");
                case ScoutReason.OwnerAway: return Text(translate, "srcmem.why.owner");
                case ScoutReason.AllSectorsCovered: return Text(translate, "srcmem.why.covered");
                case ScoutReason.Dangerous: return Text(translate, "srcmem.why.danger");
                case ScoutReason.AttemptLimit:
                    // The attempt count fills the parentheses of srcmem.why.limit.
                    return Text(translate, "srcmem.why.limit", request.AttemptsInWindow.ToString(CultureInfo.InvariantCulture));
                case ScoutReason.SourceBiomeNotSurveyable: return Text(translate, "srcmem.why.biome_src");
                default: return "";
            }
        }

        /// <summary>Итог проверки и осмотра: подтверждён ли источник, найдено ли новое, помечен ли источник.</summary>
        public static string Outcome(SourceTranslate translate, ScoutOutcome outcome)
        {
            // ScoutOutcome is a struct, so no null check is needed.
            string label = Label(translate, outcome.Resource);
            // A confirmed target ends the answer at once, and the found and coverage figures are
            // not reported.
            if (outcome.TargetConfirmed) return Clip(Text(translate, "srcmem.out.confirmed", label));

            // The two templates take their arguments in different orders, each matching its
            // placeholders. The found template takes label, count, coverage and radius; the nofind
            // template takes coverage, radius and label.
            string text = outcome.Found > 0
                ? Text(translate, "srcmem.out.found", label, outcome.Found.ToString(CultureInfo.InvariantCulture),
                       outcome.Coverage.ToString(CultureInfo.InvariantCulture), Meters(outcome.Radius))
                : Text(translate, "srcmem.out.nofind", outcome.Coverage.ToString(CultureInfo.InvariantCulture),
                       Meters(outcome.Radius), label);
            // A missed target adds its sentence after either the found or the nofind text.
            if (outcome.TargetMissed) text += " " + Text(translate, "srcmem.out.missed", label);
            return Clip(text);
        }

        public static string HarvestScan(SourceTranslate translate, SourceResource resource, float radius)
        {
            // The radius is rounded to whole metres and the resource appears by its translated
            // label.
            return Clip(Text(translate, "srcmem.out.scan", Meters(radius), Label(translate, resource)));
        }

        public static string Summary(SourceTranslate translate, ResourceSourceMemory memory, long nowTicks)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            // An empty memory gets its own sentence. Like the rest of Summary's output, it is not
            // passed through Clip.
            if (memory.Count == 0) return Text(translate, "srcmem.summary.empty");
            int trusted = 0, verify = 0, exhausted = 0;
            foreach (ResourceSource entry in memory.Sources)
            {
                // Trust is judged at nowTicks. A record counts as exhausted only when it is
                // neither Trusted nor VerifyFirst and its state is Exhausted, so the three
                // counters need not add up to memory.Count.
                switch (ResourceSourceRules.TrustOf(entry, nowTicks))
                {
                    case SourceTrust.Trusted: ++trusted; break;
                    case SourceTrust.VerifyFirst: ++verify; break;
                    default: if (entry.State == SourceState.Exhausted) ++exhausted; break;
                }
            }
            return Text(translate, "srcmem.summary", memory.Count.ToString(CultureInfo.InvariantCulture),
                        trusted.ToString(CultureInfo.InvariantCulture), verify.ToString(CultureInfo.InvariantCulture),
                        exhausted.ToString(CultureInfo.InvariantCulture));
        }

        // Целые метры в инвариантной культуре, чтобы вид числа не зависел от языка системы.
        private static string Meters(float value)
        {
            // NaN, infinities and negative values become 0. Math.Round rounds halves to even by
            // default, so 2.5 gives 2 and 3.5 gives 4.
            return (ResourceSourceRules.IsFinite(value) ? Math.Max(0, (int)Math.Round(value)) : 0)
                .ToString(CultureInfo.InvariantCulture);
        }

        private static string Whole(float value)
        {
            // Same rounding as Meters; used for seconds and path lengths.
            return (ResourceSourceRules.IsFinite(value) ? Math.Max(0, (int)Math.Round(value)) : 0)
                .ToString(CultureInfo.InvariantCulture);
        }

        private static string Clip(string text)
        {
            // Null text is returned as an empty string.
            if (text == null) return "";
            // Управляющие символы заменяются пробелами; длинный текст обрезается с многоточием.
            StringBuilder clean = null;
            for (int i = 0; i < text.Length; i++)
            {
                // A copy is made only once a control character is found, so text without one is
                // passed on unchanged.
                if (char.IsControl(text[i])) { clean = new StringBuilder(text); break; }
            }
            if (clean != null)
            {
                for (int i = 0; i < clean.Length; i++)
                    if (char.IsControl(clean[i])) clean[i] = ' ';
            }
            string value = clean != null ? clean.ToString() : text;
            // Long text keeps MaximumText - 1 characters plus an ellipsis, so the result is
            // exactly 420 characters: a 500-character text becomes its first 419 characters
            // followed by "…".
            return value.Length <= MaximumText ? value : value.Substring(0, MaximumText - 1) + "…";
        }

        /// <summary>
        /// Each entry pairs a key with its Russian and English wording. The Russian template is the
        /// fallback in Text, so its placeholders must match the arguments passed for that key.
        /// </summary>
        private static readonly SourceTextEntry[] Entries = new SourceTextEntry[]
        {
            new SourceTextEntry("srcmem.res.wood", "деревья", "trees"),
            new SourceTextEntry("srcmem.res.stone", "камень", "stone"),
            new SourceTextEntry("srcmem.res.flint", "кремень", "flint"),
            new SourceTextEntry("srcmem.res.copper", "медь", "copper"),
            new SourceTextEntry("srcmem.res.tin", "олово", "tin"),
            new SourceTextEntry("srcmem.res.iron", "железный лом", "scrap iron"),
            new SourceTextEntry("srcmem.res.silver", "серебро", "silver"),
            new SourceTextEntry("srcmem.res.coal", "уголь", "coal"),
            new SourceTextEntry("srcmem.res.obsidian", "обсидиан", "obsidian"),
            new SourceTextEntry("srcmem.res.ore", "руда", "ore"),

            new SourceTextEntry("srcmem.q.wood", "Где ближайшие деревья?", "Where are the nearest trees?"),
            new SourceTextEntry("srcmem.q.stone", "Где ближайший камень?", "Where is the nearest stone?"),
            new SourceTextEntry("srcmem.q.flint", "Где ближайший кремень?", "Where is the nearest flint?"),
            new SourceTextEntry("srcmem.q.copper", "Где ближайшая медь?", "Where is the nearest copper?"),
            new SourceTextEntry("srcmem.q.tin", "Где ближайшее олово?", "Where is the nearest tin?"),
            new SourceTextEntry("srcmem.q.iron", "Где ближайший железный лом?", "Where is the nearest scrap iron?"),
            new SourceTextEntry("srcmem.q.silver", "Где ближайшее серебро?", "Where is the nearest silver?"),
            new SourceTextEntry("srcmem.q.coal", "Где ближайший уголь?", "Where is the nearest coal?"),
            new SourceTextEntry("srcmem.q.obsidian", "Где ближайший обсидиан?", "Where is the nearest obsidian?"),
            new SourceTextEntry("srcmem.q.ore", "Где ближайшая руда?", "Where is the nearest ore?"),

            new SourceTextEntry("srcmem.dir.n", "к северу", "to the north"),
            new SourceTextEntry("srcmem.dir.ne", "к северо-востоку", "to the north-east"),
            new SourceTextEntry("srcmem.dir.e", "к востоку", "to the east"),
            new SourceTextEntry("srcmem.dir.se", "к юго-востоку", "to the south-east"),
            new SourceTextEntry("srcmem.dir.s", "к югу", "to the south"),
            new SourceTextEntry("srcmem.dir.sw", "к юго-западу", "to the south-west"),
            new SourceTextEntry("srcmem.dir.w", "к западу", "to the west"),
            new SourceTextEntry("srcmem.dir.nw", "к северо-западу", "to the north-west"),
            new SourceTextEntry("srcmem.age.s", "{0} с", "{0} s"),
            new SourceTextEntry("srcmem.age.m", "{0} мин", "{0} min"),
            new SourceTextEntry("srcmem.age.h", "{0} ч", "{0} h"),

            new SourceTextEntry("srcmem.known", "{0}: ближайший известный источник в {1} м {2}, виден {3} назад, уверенность {4}%.", "{0}: nearest known source {1} m {2}, seen {3} ago, confidence {4}%."),
            new SourceTextEntry("srcmem.risk.moderate", " Риск по дороге умеренный.", " The risk on the way is moderate."),
            new SourceTextEntry("srcmem.risk.high", " Риск по дороге высокий.", " The risk on the way is high."),
            new SourceTextEntry("srcmem.verify", "{0}: помню источник в {1} м {2} (виден {3} назад), но память устарела: сначала его нужно проверить.", "{0}: I remember a source {1} m {2} (seen {3} ago), but the memory is old: it must be checked first."),
            new SourceTextEntry("srcmem.unknown", "{0}: источник мне не известен.", "{0}: I do not know a source."),
            new SourceTextEntry("srcmem.none_usable", "{0}: источники помню, но подходящих сейчас нет ({1}).", "{0}: I remember sources, but none is usable now ({1})."),

            new SourceTextEntry("srcmem.ex.exhausted", "исчерпан", "exhausted"),
            new SourceTextEntry("srcmem.ex.untrusted", "память слишком старая", "memory too old"),
            new SourceTextEntry("srcmem.ex.blocked", "временно недоступен для добычи", "temporarily unusable for harvesting"),
            new SourceTextEntry("srcmem.ex.unreachable", "не нашёл пути", "no path found"),
            new SourceTextEntry("srcmem.ex.tool", "нужен инструмент лучше", "needs a better tool"),
            new SourceTextEntry("srcmem.ex.far", "слишком далеко", "too far"),
            new SourceTextEntry("srcmem.ex.risky", "слишком опасно", "too dangerous"),

            new SourceTextEntry("srcmem.scout.reverify", "Помню {0} примерно в {1} м {2} (виден {3} назад), но это устарело. Проверю место коротким осмотром: радиус {4} м, не дольше {5} с, риск не выше {6}; вернусь сам.", "I remember {0} about {1} m {2} (seen {3} ago), but that is old. I will check the place with a short survey: radius {4} m, no longer than {5} s, risk no higher than {6}; I will come back by myself."),
            new SourceTextEntry("srcmem.scout.survey", "Не знаю, где взять {0}. Осмотрю ограниченный участок: радиус {1} м, не дольше {2} с, путь до {3} м, риск не выше {4}; вернусь сам.", "I do not know where to get {0}. I will survey a limited area: radius {1} m, no longer than {2} s, path up to {3} m, risk no higher than {4}; I will come back by myself."),
            new SourceTextEntry("srcmem.ask.where", "{0} Покажи место или обменяемся картами: сам далеко не пойду.", "{0} Show me the place or let us swap maps: I will not wander far on my own."),
            new SourceTextEntry("srcmem.ask.lead", "Помню {0} примерно в {1} м {2} (виден {3} назад), но для моего осмотра это слишком далеко от тебя. Отведи меня туда или скажи, где ближайший источник.", "I remember {0} about {1} m {2} (seen {3} ago), but that is too far from you for my survey. Lead me there or tell me where the nearest source is."),
            new SourceTextEntry("srcmem.why.biome", "Здесь осмотр недоступен: я осматриваю только луга.", "A survey is unavailable here: I survey meadows only."),
            new SourceTextEntry("srcmem.why.owner", "Осмотр недоступен: тебя нет рядом.", "A survey is unavailable: you are not near."),
            new SourceTextEntry("srcmem.why.covered", "Ближайшие участки я уже осмотрел.", "I have already surveyed the nearest areas."),
            new SourceTextEntry("srcmem.why.danger", "Рядом с этими участками замечена опасность: осматривать их не буду.", "Danger was noticed near those areas: I will not survey them."),
            new SourceTextEntry("srcmem.why.limit", "Лимит осмотров ради этого ресурса исчерпан ({0}).", "The survey limit for this resource is spent ({0})."),
            new SourceTextEntry("srcmem.why.biome_src", "Место лежит вне лугов, где я осматриваю.", "That place lies outside the meadows I survey."),
            new SourceTextEntry("srcmem.wait.asked", "Я уже спрашивал про «{0}»; жду ответа.", "I already asked about \"{0}\"; I am waiting for an answer."),
            new SourceTextEntry("srcmem.wait.cooldown", "Недавно уже осматривал ради «{0}»; повторю чуть позже.", "I just surveyed for \"{0}\"; I will try again a little later."),

            new SourceTextEntry("srcmem.out.found", "Осмотр ради «{0}» завершён: новых источников — {1}; покрыто {2}% круга радиусом {3} м.", "The survey for \"{0}\" is done: new sources {1}; covered {2}% of a {3} m radius disk."),
            new SourceTextEntry("srcmem.out.nofind", "В осмотренной части (покрыто {0}% круга радиусом {1} м) источников «{2}» не замечено. Это не значит, что их нет в мире.", "In the part I covered ({0}% of a {1} m radius disk) I noticed no sources of \"{2}\". That does not mean there are none in the world."),
            new SourceTextEntry("srcmem.out.confirmed", "Проверил место: «{0}» на месте.", "I checked the place: \"{0}\" is still there."),
            new SourceTextEntry("srcmem.out.missed", "Проверил место: «{0}» там не заметил; источник помечен как возможно истощённый.", "I checked the place: I did not notice \"{0}\" there; the source is marked as possibly exhausted."),
            new SourceTextEntry("srcmem.out.scan", "В загруженной части радиуса {0} м вокруг места добычи подходящих источников «{1}» не нашлось. Это не значит, что их нет в мире.", "In the loaded part of the {0} m radius around the work spot no suitable source of \"{1}\" was found. That does not mean there are none in the world."),

            new SourceTextEntry("srcmem.chain.known", "Помню {0} в {1} м {2} (виден {3} назад), но это вне моего радиуса добычи. Отведи меня туда и скажи «продолжай изготовление».", "I remember {0} {1} m {2} (seen {3} ago), but that is outside my harvest radius. Lead me there and say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.survey", "Не знаю, где взять {0}: осмотрю участок радиусом {1} м (до {2} с) и вернусь сам. Потом скажи «продолжай изготовление».", "I do not know where to get {0}: I will survey a {1} m radius area (up to {2} s) and come back by myself. Then say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.reverify", "Помню {0} в {1} м {2}, но память устарела: проверю место коротким осмотром и вернусь сам. Потом скажи «продолжай изготовление».", "I remember {0} {1} m {2}, but the memory is old: I will check the place with a short survey and come back by myself. Then say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.ask", "{0} Покажи место или обменяемся картами, потом скажи «продолжай изготовление».", "{0} Show me the place or let us swap maps, then say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.lead", "Помню {0} в {1} м {2}, но это далеко для моего осмотра. Отведи меня туда, потом скажи «продолжай изготовление».", "I remember {0} {1} m {2}, but that is too far for my survey. Lead me there, then say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.wait", "Осмотры ради «{0}» уже были; жду сведений от тебя, потом скажи «продолжай изготовление».", "The surveys for \"{0}\" are done; I am waiting for your information, then say \"continue crafting\"."),
            new SourceTextEntry("srcmem.chain.come", " Подойди ко мне (до 3 м), иначе осмотр не начну.", " Come within 3 m of me, otherwise I will not start the survey."),

            new SourceTextEntry("srcmem.rank.line", "{0}) {1} м {2}, виден {3} назад, {4}%", "{0}) {1} m {2}, seen {3} ago, {4}%"),
            new SourceTextEntry("srcmem.rank.verify", "Сначала проверить: {0} м {1}, виден {2} назад.", "Check first: {0} m {1}, seen {2} ago."),
            new SourceTextEntry("srcmem.rank.excluded", "Не подходят: {0}.", "Not usable: {0}."),
            new SourceTextEntry("srcmem.summary", "Память источников: записей {0}, надёжных {1}, требуют проверки {2}, исчерпано {3}.", "Source memory: {0} records, {1} reliable, {2} need checking, {3} exhausted."),
            new SourceTextEntry("srcmem.summary.empty", "Память источников пока пуста.", "The source memory is empty so far."),
        };

        /// <summary>
        /// Must stay after Entries: static field initializers run in textual order, so Build here
        /// reads a filled array, while placed before Entries it would iterate a null array.
        /// </summary>
        private static readonly Dictionary<string, SourceTextEntry> ByKey = Build();
    }
}
