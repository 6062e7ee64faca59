/*
 * Maps the hauling-loop phrases in Russian and English to fixed intents: orders to carry the load
 * to a chest, questions about the trip, and permission to haul on its own turned on or off. The
 * input is cleaned of commas, semicolons, quotes and apostrophes, runs of spaces are collapsed,
 * and one polite or pronoun prefix is dropped. The result is then looked up exactly in a table
 * built once from four phrase lists.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Heuristic phrase table for the hauling loop. Exact-match only, bilingual,
    /// no backend and no NLP.
    /// </summary>
    public static class HaulPhraseParser
    {
        /// <summary>
        /// Built once when the type is first used and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, DialogueIntent> Phrases = Build();

        /// <returns>False when the phrase is not a hauling phrase; the caller decides what happens next.</returns>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default;
            if (normalized == null) return false;

            // Dropping apostrophes makes "don't haul on your own" equal the table entry "dont haul
            // on your own"; question marks and periods are kept.
            var cleaned = normalized
                .Replace(",", "").Replace(";", "")
                .Replace("\"", "").Replace("«", "").Replace("»", "").Replace("'", "");
            while (cleaned.Contains("  ")) cleaned = cleaned.Replace("  ", " ");
            // Collapsing spaces first means each prefix check below sees exactly one space after
            // its word.
            cleaned = cleaned.Trim();

            // Prefixes are stripped once each and only in this order; "пожалуйста ты отнеси груз"
            // becomes "отнеси груз", but "ты пожалуйста отнеси груз" keeps "пожалуйста" and
            // misses.
            if (cleaned.StartsWith("пожалуйста ", StringComparison.Ordinal))
                cleaned = cleaned.Substring(11);
            // Example: "please, unload" loses the comma, then its 7-character prefix, leaving
            // "unload", a haul order; "Please unload" keeps its capital and does not match.
            if (cleaned.StartsWith("please ", StringComparison.Ordinal))
                cleaned = cleaned.Substring(7);
            if (cleaned.StartsWith("ты ", StringComparison.Ordinal))
                cleaned = cleaned.Substring(3);

            // A miss returns false without setting a rejection, leaving the phrase for other
            // parsers.
            if (!Phrases.TryGetValue(cleaned, out DialogueIntent intent)) return false;
            result = DialogueParseResult.Parsed(intent);
            return true;
        }

        private static Dictionary<string, DialogueIntent> Build()
        {
            // Ordinal comparison keeps the lookup case-sensitive; the indexer assignments below
            // let a phrase listed twice keep its last intent instead of throwing.
            var table = new Dictionary<string, DialogueIntent>(StringComparer.Ordinal);

            string[] haulOrders =
            {
                "отнеси собранное в сундук", "отнеси добытое в сундук", "отнеси собранное",
                "отнеси добытое", "отнеси добычу в сундук", "отнеси добычу",
                "отнеси груз в сундук", "отнеси груз", "разгрузись", "разгрузись в сундук",
                "сложи собранное в сундук", "сложи добытое в сундук", "сложи добычу в сундук",
                "положи собранное в сундук", "положи добытое в сундук", "отнеси в сундук",
                "неси в сундук", "кидай в сундук", "скидывай в сундук", "сложи в сундук",
                "скинь в сундук", "put it in the chest", "carry the gathered load to the chest",
                "carry the load to the chest", "carry the gathered items to the chest",
                "haul the load to the chest", "unload", "unload into the chest", "unload at the chest",
                "put the gathered items in the chest", "deposit the gathered items"
            };
            // Every order phrase maps to the same argument-free HaulOrder intent.
            foreach (string phrase in haulOrders)
                table[phrase] = new DialogueIntent(DialogueIntentKind.HaulOrder, 0, "", null, 0f, false);

            string[] statusAsks =
            {
                "что с грузом", "что у тебя в грузе", "что с ходкой", "статус ходки",
                "ходка", "как ходка", "что с добытым", "сколько ты отнес", "что ты отнес",
                "haul status", "trip status", "how is the haul", "what is the load status"
            };
            foreach (string phrase in statusAsks)
                table[phrase] = new DialogueIntent(DialogueIntentKind.HaulStatus, 0, "", null, 0f, false);

            string[] permissionOn =
            {
                "разрешаю относить собранное сам", "разрешаю относить добытое сам",
                "разрешаю относить собранное в сундук", "разрешаю относить добытое в сундук",
                "можешь сам относить собранное в сундук", "можешь относить собранное сам",
                "можешь сам относить добытое в сундук", "относи собранное сам",
                "разрешаю ходки к сундуку", "разрешаю автоматические ходки",
                "you may carry the gathered load yourself", "you can carry the gathered load yourself",
                "allow hauling", "allow trips to the chest", "you may haul the load yourself"
            };
            foreach (string phrase in permissionOn)
                table[phrase] = new DialogueIntent(DialogueIntentKind.HaulPermission, 1, "", null, 0f, false);

            string[] permissionOff =
            {
                "не относи собранное сам", "не относи добытое сам", "запрещаю относить собранное сам",
                "запрещаю относить добытое сам", "запрещаю ходки к сундуку",
                "запрещаю автоматические ходки", "не ходи к сундуку сам",
                "do not carry the gathered load yourself", "dont carry the gathered load yourself",
                "forbid hauling", "do not haul on your own", "dont haul on your own"
            };
            foreach (string phrase in permissionOff)
                table[phrase] = new DialogueIntent(DialogueIntentKind.HaulPermission, 0, "", null, 0f, false);

            return table;
        }
    }
}
