/*
 * Turns a cleaned-up phrase into a routine intent by exact lookup. Granting a task sets value 1,
 * revoking sets 0, and the resource names the task: "rest", "work", "eat", "trips", "leave" or
 * "all"; status questions get a RoutineStatus intent. TryParse strips more hedge words than the
 * sibling parsers, including a leading "теперь" and a trailing "пожалуйста" or "please". A small
 * set of broad "do as you like" phrases is checked first and answered with a rejection carrying
 * refusal text, so those phrases never reach the permission table.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Parses the self-directed-routine phrases: granting, revoking and asking
    /// about the companion's routine permissions.
    /// </summary>
    public static class RoutinePhraseParser
    {
        /// <summary>
        /// Fetched through CoreText at each use instead of being stored, so the text is whatever
        /// CoreText returns at that moment.
        /// </summary>
        private static string Refusal
        {
            get { return CoreText.Text(DialogueParserTexts.RoutineRefusal); }
        }

        /// <summary>
        /// Value 1 marks a grant of the named task.
        /// </summary>
        private static DialogueIntent Grant(string code)
        {
            return new DialogueIntent(DialogueIntentKind.RoutinePermission, 1, code, null, 0f, false);
        }

        /// <summary>
        /// Value 0 marks a revoke of the named task.
        /// </summary>
        private static DialogueIntent Revoke(string code)
        {
            return new DialogueIntent(DialogueIntentKind.RoutinePermission, 0, code, null, 0f, false);
        }

        /// <summary>
        /// The fixed table. Several phrases appear in both word orders because
        /// either reads as natural Russian.
        /// </summary>
        private static Dictionary<string, DialogueIntent> Build()
        {
            // Ordinal keys with indexer writes: a repeated phrase does not throw, and the later
            // loop's intent wins.
            var m = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);

            // Grants "rest". Both Russian word orders are listed because lookup is exact.
            foreach (string p in new[]
            {
                // ─── rest at home ──────────────────────────────────────────
                "можешь отдыхать дома ночью", "можешь ночью отдыхать дома",
                "отдыхай дома ночью", "ночью отдыхай дома",
                "разрешаю отдыхать дома ночью", "разрешаю отдыхать ночью дома",
                "можешь отдыхать дома вечером и ночью", "вечером и ночью отдыхай дома",
                "you may rest at home at night", "you can rest at home at night",
                "rest at home at night",
            })
                m[p] = Grant("rest");

            // Grants "work".
            foreach (string p in new[]
            {
                // ─── work nearby ───────────────────────────────────────────
                "можешь работать поблизости", "можешь работать рядом с домом",
                "можешь работать возле дома", "работай поблизости",
                "работай рядом с домом", "разрешаю самостоятельную работу поблизости",
                "разрешаю работать поблизости", "разрешаю работать рядом с домом",
                "можешь днем работать рядом с домом", "днем работай рядом с домом",
                "you may work nearby", "you can work nearby",
                "you may work near home", "you can work near home",
                "work near home", "work nearby",
            })
                m[p] = Grant("work");

            // Grants "eat".
            foreach (string p in new[]
            {
                // ─── self-feeding when hungry ──────────────────────────────
                "ешь сам когда голоден", "можешь есть сам когда голоден",
                "можешь есть сам когда проголодаешься", "ешь сам когда проголодаешься",
                "разрешаю есть сам когда голоден", "разрешаю есть самому когда голоден",
                "eat on your own when hungry", "you may eat when hungry",
                "eat by yourself when hungry",
            })
                m[p] = Grant("eat");

            // Grants "trips".
            foreach (string p in new[]
            {
                // ─── taking a far trip alone ───────────────────────────────
                "можешь уходить далеко сам", "можешь уходить далеко один",
                "можешь ходить далеко сам", "разрешаю автономные выходы",
                "разрешаю уходить далеко самостоятельно", "включи автономные выходы",
                "you may go far on your own", "you can go far on your own",
                "allow autonomous trips", "enable autonomous trips",
            })
                m[p] = Grant("trips");

            // ─── revoking a single task ────────────────────────────────
            foreach (string p in new[]
            {
                "не уходи без команды", "не уходи без приказа", "не уходи без разрешения",
                "не уходи сам", "не уходи домой без команды",
                "do not leave without orders", "do not leave without a command",
                "dont leave without orders", "dont leave without a command",
            })
                m[p] = Revoke("leave");

            // Revokes "rest"; "не уходи отдыхать без команды" revokes rest, not "leave".
            foreach (string p in new[]
            {
                "не отдыхай дома ночью", "не отдыхай дома без команды",
                "не уходи отдыхать без команды", "запрещаю отдыхать дома ночью",
                "do not rest at home at night", "dont rest at home at night",
            })
                m[p] = Revoke("rest");

            // Revokes "work".
            foreach (string p in new[]
            {
                "не работай без команды", "не работай сам", "не работай поблизости",
                "не работай рядом с домом", "запрещаю работать поблизости",
                "запрещаю самостоятельную работу",
                "do not work without orders", "do not work nearby",
                "dont work on your own", "dont work without orders",
            })
                m[p] = Revoke("work");

            // Revokes "eat".
            foreach (string p in new[]
            {
                "не ешь без команды", "не ешь сам", "не ешь сам когда голоден",
                "запрещаю есть самому",
                "do not eat without orders", "do not eat on your own",
                "dont eat without orders",
            })
                m[p] = Revoke("eat");

            // Revokes "trips". "leave" has only revoke phrases in this table, and so does "all"
            // below.
            foreach (string p in new[]
            {
                "не уходи далеко один", "не уходи далеко без меня",
                "запрещаю автономные выходы", "отключи автономные выходы",
                "выключи автономные выходы",
                "do not go far alone", "dont go far alone",
                "forbid autonomous trips", "disable autonomous trips",
            })
                m[p] = Revoke("trips");

            // ─── revoking everything ───────────────────────────────────
            foreach (string p in new[]
            {
                "отключи распорядок", "отмени распорядок", "сбрось распорядок",
                "забудь распорядок", "без распорядка", "никакого распорядка",
                "turn off the routine", "no routine", "clear your routine",
            })
                m[p] = Revoke("all");

            // ─── asking about it ───────────────────────────────────────
            foreach (string p in new[]
            {
                "распорядок", "твой распорядок", "какой у тебя распорядок",
                "что по распорядку", "расскажи о распорядке", "расскажи про распорядок",
                "что ты делаешь по распорядку", "режим дня", "какой у тебя режим дня",
                "routine", "your routine", "what is your routine", "daily routine",
            })
                m[p] = new DialogueIntent(DialogueIntentKind.RoutineStatus, 0, "", null, 0f, false);

            return m;
        }

        /// <summary>
        /// Built once at type load; every lookup returns the stored intent for its phrase.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        /// <summary>
        /// Phrases that sound like a permission but are refused instead of granted.
        /// </summary>
        private static readonly HashSet<string> NotAPermission = new HashSet<string>(StringComparer.Ordinal)
        {
            "действуй самостоятельно", "действуй сам", "делай что хочешь", "занимайся чем хочешь",
            "act on your own", "act independently", "do whatever you want",
        };

        /// <summary>
        /// Tries the routine grammar.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null) return false;

            // Commas, semicolons, quotes and apostrophes go first, so "don't eat without orders"
            // reaches its key.
            string t = normalized.Replace(",", "").Replace(";", "").Replace("\"", "")
                                 .Replace("«", "").Replace("»", "").Replace("'", "");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // Runs of spaces were collapsed above; this trims the ends.
            t = t.Trim();

            // Leading hedges are stripped once each in the order пожалуйста, please, ты, теперь.
            // Example: "ты теперь можешь работать поблизости пожалуйста" loses "ты ", then "теперь
            // ", then the trailing " пожалуйста", leaving "можешь работать поблизости", which
            // grants "work". With "теперь ты ..." the "ты" stays and the lookup misses.
            if (t.StartsWith("пожалуйста ", StringComparison.Ordinal)) t = t.Substring(11);
            if (t.StartsWith("please ", StringComparison.Ordinal)) t = t.Substring(7);
            if (t.StartsWith("ты ", StringComparison.Ordinal)) t = t.Substring(3);
            // 7 is the length of "теперь ".
            if (t.StartsWith("теперь ", StringComparison.Ordinal)) t = t.Substring(7);
            // Trailing hedges: 11 and 7 are the lengths of " пожалуйста" and " please" with their
            // leading space, and at most one of each is removed.
            if (t.EndsWith(" пожалуйста", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 11);
            if (t.EndsWith(" please", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 7);

            // Checked before the table, so these phrases return true with a rejection holding the
            // refusal text rather than a parsed intent.
            if (NotAPermission.Contains(t))
            {
                result = DialogueParseResult.Rejected(Refusal);
                return true;
            }

            DialogueIntent hit;
            // A miss returns false with the default result.
            if (!Phrases.TryGetValue(t, out hit)) return false;
            // Example: "no routine" yields RoutinePermission with value 0 and resource "all".
            result = DialogueParseResult.Parsed(hit);
            return true;
        }
    }
}
