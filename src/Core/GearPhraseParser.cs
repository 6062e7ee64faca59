/*
 * Maps a cleaned-up phrase to a gear order or a gear question by exact lookup in one ordinal table
 * built once. TryParse applies the same punctuation, spacing and hedge stripping as the other
 * phrase parsers, then returns GearOrder or GearStatus with value 0, or false when the text is not
 * a key.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Parses the gearing phrases: orders to pick better gear and questions
    /// about what the companion is holding.
    /// </summary>
    public static class GearPhraseParser
    {
        /// <summary>
        /// Orders and questions share one table keyed by the full phrase, so a question such as
        /// "почему лук" maps to GearStatus and never to an order.
        /// </summary>
        private static Dictionary<string, DialogueIntentKind> Build()
        {
            var m = new Dictionary<string, DialogueIntentKind>(StringComparer.Ordinal);

            // Bare orders map to GearOrder. Nouns are not parsed separately, so each accepted
            // spelling is listed whole.
            foreach (string p in new[]
            {
                // ─── BARE COMMANDS ─────────────────────────────────────────
                "выбери оружие", "выбери лучшее оружие", "выбери свое оружие",
                "подбери оружие", "подбери лучшее оружие",
                "выбери снаряжение", "выбери лучшее снаряжение",
                "подбери снаряжение", "подбери лучшее снаряжение",
                "одевайся лучше", "оденься лучше", "надень лучшее", "надень лучшее снаряжение",
                "подбери лучшее", "выбери лучшее", "надень броню", "оденься",
                "put on your armor", "put on your armour", "put on armor", "put on armour",
                "choose your weapon", "choose the best weapon", "pick your weapon",
                "pick the best weapon", "choose your gear", "choose the best gear",
                "pick your gear", "pick the best gear",
                "gear up", "dress better", "wear your best gear", "equip your best gear", "equip the best gear",
            })
                m[p] = DialogueIntentKind.GearOrder;

            // Questions about what is held, or about a weapon or gear change, map to GearStatus.
            foreach (string p in new[]
            {
                // ─── ASKING IT — never a command ───────────────────────────
                "что у тебя в руках", "что у тебя в руке", "что в руках",
                "что держишь", "что ты держишь", "что держишь в руках", "что ты держишь в руках",
                "какое у тебя оружие", "какое оружие у тебя в руках",
                "почему взял лук", "почему ты взял лук", "почему достал лук",
                "почему ты достал лук", "почему лук",
                "почему взял оружие", "почему ты взял оружие",
                "почему сменил оружие", "почему ты сменил оружие",
                "почему сменил снаряжение", "почему ты сменил снаряжение",
                "почему ты надел это",
                "what are you holding", "what do you hold", "what is in your hands",
                "whats in your hands", "what is in your hand", "which weapon do you hold",
                "why did you take the bow", "why did you draw the bow", "why the bow",
                "why did you switch weapons", "why did you change weapons",
                "why did you switch your weapon", "why did you change your gear",
                "why did you take that weapon",
            })
                m[p] = DialogueIntentKind.GearStatus;

            return m;
        }

        private static readonly Dictionary<string, DialogueIntentKind> Phrases = Build();

        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = default(DialogueParseResult);
            if (normalized == null) return false;

            // Drops commas, semicolons, quotes and apostrophes, so "what's in your hands" reaches
            // the key "whats in your hands".
            string t = normalized.Replace(",", "").Replace(";", "").Replace("\"", "")
                                 .Replace("«", "").Replace("»", "").Replace("'", "");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // Runs of spaces are collapsed before this trim removes whatever is left at the ends.
            t = t.Trim();

            // Leading hedges are removed once each, in this order. 11, 7 and 3 are the lengths of
            // the hedge words with their trailing space.
            if (t.StartsWith("пожалуйста ", StringComparison.Ordinal)) t = t.Substring(11);
            if (t.StartsWith("please ", StringComparison.Ordinal)) t = t.Substring(7);
            // "ты что держишь" loses "ты " and matches "что держишь".
            if (t.StartsWith("ты ", StringComparison.Ordinal)) t = t.Substring(3);

            DialogueIntentKind hit;
            // Only an exact key matches, so "выбери оружие сейчас" has an extra word and returns
            // false.
            if (!Phrases.TryGetValue(t, out hit)) return false;
            // The intent carries only its kind: value 0 and an empty resource.
            result = DialogueParseResult.Parsed(new DialogueIntent(hit, 0, "", null, 0f, false));
            return true;
        }
    }
}
