using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // The classifier owns language recognition; intents are matched whole, never by substring.
    public static class ReportReplyClassifier
    {
        // A compound answer decides only when all of its words agree, so "да сделай" confirms.
        private struct Word
        {
            public ReportReplyKind Kind;
            public bool Strong;
        }

        /// <summary>
        /// Keys are compared ordinally, so a reply matches only in the exact lower-case, ё-free
        /// form that Normalize produces.
        /// </summary>
        private static readonly Dictionary<string, Word> Words = BuildWords();

        private static Dictionary<string, Word> BuildWords()
        {
            var table = new Dictionary<string, Word>(StringComparer.Ordinal);
            // Multi-word phrases such as "сделай это" or "do it" match only as the whole reply.
            // Split into fragments they are unknown words, so "да, do it" is no reply.
            Add(ReportReplyKind.Yes, true, "да", "давай", "сделай", "делай", "сделай это", "сделай так", "делай так", "согласен", "согласна", "подтверждаю", "yes", "do it", "go ahead", "confirm");
            // These are assent too, but only a weak one: alone they are no explicit confirmation.
            Add(ReportReplyKind.Yes, false, "ок", "окей", "ладно", "хорошо", "ага", "угу", "ok", "okay", "sure", "fine");
            Add(ReportReplyKind.No, true, "нет", "не надо", "не нужно", "не делай", "no", "nope", "don't", "do not", "dont");
            Add(ReportReplyKind.Later, true, "позже", "потом", "не сейчас", "подожди", "погоди", "later", "not now", "wait");
            Add(ReportReplyKind.Cancel, true, "отмена", "отмени", "отменить", "отмени это", "cancel");
            Add(ReportReplyKind.Different, true, "по-другому", "по другому", "иначе", "другой вариант", "другое", "differently", "another way", "something else");
            return table;

            void Add(ReportReplyKind kind, bool strong, params string[] phrases)
            {
                // A phrase listed twice keeps the kind and strength of its last listing.
                foreach (string phrase in phrases)
                    table[phrase] = new Word { Kind = kind, Strong = strong };
            }
        }

        // Lower-case, remove terminal punctuation, repeated whitespace and a leading or trailing "пожалуйста"/"please".
        // Interior punctuation is kept: it decides whether two answers can combine into a compound.
        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            // Trailing punctuation and spaces go in one pass, so "да !" becomes "да". Leading
            // punctuation stays and prevents a match.
            string mapped = text.Trim().ToLowerInvariant().Replace('ё', 'е').TrimEnd('.', '!', '?', ',', '…', ' ');
            var builder = new StringBuilder(mapped.Length);
            bool space = false;
            foreach (char ch in mapped)
            {
                if (char.IsWhiteSpace(ch))
                {
                    space = builder.Length > 0;
                    continue;
                }
                if (space)
                {
                    builder.Append(' ');
                    space = false;
                }
                builder.Append(ch);
            }
            // Neutral courtesy is not an intent: "сделай, пожалуйста" must confirm exactly like "сделай".
            return Regex.Replace(builder.ToString(), @"\A(?:пожалуйста|please)[ ,]+|[ ,]+(?:пожалуйста|please)\z", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        }

        // strong = an explicit confirmation, which the caller requires before any risky action gate.
        public static ReportReplyKind Classify(string text, out bool strong)
        {
            strong = false;
            if (text != null)
                foreach (char ch in text)
                    if (char.IsControl(ch))
                        return ReportReplyKind.None; // control characters are never a reply
            string normalized = Normalize(text);
            // Anything past 32 normalized characters is treated as ordinary speech, not an answer.
            if (normalized.Length == 0 || normalized.Length > 32)
                return ReportReplyKind.None;
            if (Words.TryGetValue(normalized, out Word single))
            {
                strong = single.Strong;
                return single.Kind;
            }
            // Up to three fixed fragments combine only when all are recognized and they cannot mean two acts.
            string[] fragments = normalized.Split(new[] { ' ', ',', '/', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (fragments.Length < 2 || fragments.Length > 3)
                return ReportReplyKind.None;
            ReportReplyKind found = ReportReplyKind.None;
            bool anyStrong = false;
            foreach (string fragment in fragments)
            {
                if (!Words.TryGetValue(fragment, out Word word))
                    return ReportReplyKind.None;
                // A conflict is reported as soon as it is seen, so "да нет" is Ambiguous. An
                // unknown fragment reached first makes the whole reply None.
                if (found != ReportReplyKind.None && word.Kind != found)
                    return ReportReplyKind.Ambiguous;
                found = word.Kind;
                // One strong fragment makes the compound strong, so "ок да" counts as explicit.
                anyStrong |= word.Strong;
            }
            strong = anyStrong; // and the unanimous kind stands - "да сделай" is a confirmation, not ambiguity
            return found;
        }
    }
}
