/*
 * Maps a cleaned-up phrase to a sneak intent by exact lookup in one ordinal table. The table gives
 * SneakOn with value 1 for quiet walking or 2 for crouched sneaking, SneakOff, or SneakStatus for
 * questions. TryParse strips punctuation, spacing and leading hedges like its siblings, but keeps
 * a leading "ты" when the full phrase is already a key.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Parses the player's SNEAK phrases out of transcript text — pure, no game
    /// types.
    /// </summary>
    public static class SneakPhraseParser
    {
        /// <summary>
        /// Indexer writes let a phrase repeat without throwing; the later loop's intent wins.
        /// </summary>
        private static Dictionary<string, DialogueIntent> Build()
        {
            var m = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);

            // Quiet walking: SneakOn, value 1.
            foreach (string p in new[]
            {
                // ─── SNEAK ON ──────────────────────────────────────────────
                "тише", "тихо", "будь тише", "будь тихим", "веди себя тихо",
                "иди тихо", "иди тише", "не шуми", "не шумите", "не шумай",
                "иди тихо рядом со спящими",
                "quiet", "be quiet", "keep quiet", "keep it down",
                "dont make noise", "dont make any noise", "move quietly",
                "walk quietly", "be stealthy",
            })
                m[p] = new DialogueIntent(DialogueIntentKind.SneakOn, 1, "", null, 0f, false);

            // Low, crouched sneaking: SneakOn, value 2.
            foreach (string p in new[]
            {
                // ─── SNEAK ON, LOW ─────────────────────────────────────────
                "крадись", "красться", "иди крадучись", "иди скрытно",
                "иди пригнувшись", "пригнись", "пригнись и иди",
                "крадись за мной", "иди за мной крадучись",
                "sneak", "sneak mode", "go sneaking", "start sneaking",
                "sneak with me", "stay low", "crouch down",
            })
                m[p] = new DialogueIntent(DialogueIntentKind.SneakOn, 2, "", null, 0f, false);

            // SneakOff with value 0. "не крадись" is its own key, so it reads as off rather than
            // on.
            foreach (string p in new[]
            {
                // ─── SNEAK OFF ─────────────────────────────────────────────
                "не крадись", "хватит красться", "перестань красться",
                "можно шуметь", "можешь шуметь", "иди обычно", "иди обычным шагом",
                "иди в полный рост", "в полный рост",
                "stop sneaking", "dont sneak", "walk normally", "normal walk",
                "you can make noise", "stand tall",
            })
                m[p] = new DialogueIntent(DialogueIntentKind.SneakOff, 0, "", null, 0f, false);

            // Status questions, several of them starting with "ты", which is why TryParse keeps
            // that word when the whole text matches.
            foreach (string p in new[]
            {
                // ─── ASKING IT — never a command ───────────────────────────
                "ты крадешься", "ты идешь тихо", "крадешься ли ты", "как ты идешь",
                "ты тихо идешь", "какой у тебя шаг",
                "are you sneaking", "are you quiet", "how are you walking",
                "sneak status",
            })
                m[p] = new DialogueIntent(DialogueIntentKind.SneakStatus, 0, "", null, 0f, false);

            return m;
        }

        /// <summary>
        /// Built at type load, before TryParse can run; that method reads it even to decide whether
        /// to strip "ты".
        /// </summary>
        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        /// <summary>
        /// Tries the sneak grammar. Strips the «пожалуйста» / «please» / «ты»
        /// hedges and does NOT strip «сейчас».
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null) return false;

            // Drops commas, semicolons, quotes and apostrophes, so "don't sneak" reaches the key
            // "dont sneak".
            string t = normalized.Replace(",", "").Replace(";", "").Replace("\"", "")
                                 .Replace("«", "").Replace("»", "").Replace("'", "");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // Runs of spaces were collapsed above; this trims the ends.
            t = t.Trim();

            // Leading hedges.
            if (t.StartsWith("пожалуйста ", StringComparison.Ordinal)) t = t.Substring(11);
            // 7 here and 3 below are the lengths of the hedge words with their space.
            if (t.StartsWith("please ", StringComparison.Ordinal)) t = t.Substring(7);
            // Keep a leading "ты" when the whole text is itself a known phrase.
            if (t.StartsWith("ты ", StringComparison.Ordinal)
                && !Phrases.ContainsKey(t)) t = t.Substring(3);

            // Example: "ты крадешься" is a key, keeps its "ты" and yields SneakStatus, while "ты
            // иди тихо" is not a key, loses "ты " and yields SneakOn with value 1.
            DialogueIntent hit;
            // A miss returns false with the default result.
            if (!Phrases.TryGetValue(t, out hit)) return false;
            result = DialogueParseResult.Parsed(hit);
            return true;
        }
    }
}
