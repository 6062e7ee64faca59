/*
 * Works out which companion a typed remote message is for, and what phrase is left once a leading
 * companion name is removed. Resolve looks for the longest known name at the start of the input.
 * If no name leads the text, it falls back to the only companion or to the previously addressed
 * one. Names are compared through NormalizeName.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// When Ok is false, Index is always -1 and Phrase is empty. Named tells whether the text began
    /// with a name or the companion was picked by fallback.
    /// </summary>
    public readonly struct RemoteAddress
    {
        private RemoteAddress(bool ok, int index, string phrase, bool named, string errorKey, string errorName)
        {
            Ok = ok; Index = index; Phrase = phrase; Named = named; ErrorKey = errorKey; ErrorName = errorName;
        }
        public bool Ok { get; }
        public int Index { get; }
        public string Phrase { get; }
        public bool Named { get; }
        public string ErrorKey { get; }
        public string ErrorName { get; }
        internal static RemoteAddress Success(int index, string phrase, bool named)
            => new RemoteAddress(true, index, phrase, named, "", "");
        internal static RemoteAddress Failure(string key, string name = "")
            => new RemoteAddress(false, -1, "", false, key, name);
    }

    public static class RemoteAddressing
    {
        /// <summary>
        /// Example: "  Ёж-2! " becomes "еж 2". Letters and digits are kept, separators become
        /// spaces and other punctuation is dropped. Runs of separators are not merged.
        /// </summary>
        public static string NormalizeName(string name)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char raw in (name ?? "").Trim().ToLowerInvariant())
            {
                char c = raw == 'ё' ? 'е' : raw;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (c == '-' || c == '_' || c == ' ') sb.Append(' ');
            }
            return sb.ToString().Trim();
        }

        public static RemoteAddress Resolve(string input, IReadOnlyList<string> names, int lastIndex)
        {
            string text = (input ?? "").Trim();
            if (names == null || names.Count == 0)
                return RemoteAddress.Failure("rtalk.err.nocompanion");
            int match = -1;
            int matchLength = 0;
            bool ambiguous = false;
            string ambiguousName = "";
            for (int i = 0; i < names.Count; i++)
            {
                string candidate = (names[i] ?? "").Trim();
                if (candidate.Length == 0 || candidate.Length > text.Length
                    || !StartsWithName(text, candidate)) continue;
                // The longer name wins. With names "Ari" and "Ari Stone", the input "Ari Stone,
                // follow" picks "Ari Stone" and leaves "follow". A longer match also clears an
                // earlier tie.
                if (candidate.Length > matchLength)
                {
                    match = i; matchLength = candidate.Length;
                    ambiguous = false; ambiguousName = "";
                }
                else if (candidate.Length == matchLength
                    && NormalizeName(names[match]) == NormalizeName(candidate))
                {
                    // A tie only counts when both names normalize to the same text, such as two
                    // companions both called Ari. The error reports the later one.
                    ambiguous = true; ambiguousName = candidate;
                }
            }
            if (match >= 0 && !ambiguous)
            {
                string rest = text.Substring(matchLength).TrimStart(new[] { ' ', ',', ':', ';', '-', '—', '–', '.', '!' }).Trim();
                return rest.Length == 0 ? RemoteAddress.Failure("rtalk.err.empty")
                    : RemoteAddress.Success(match, rest, true);
            }
            if (ambiguous) return RemoteAddress.Failure("rtalk.err.ambiguous", ambiguousName);
            if (text.Length == 0) return RemoteAddress.Failure("rtalk.err.empty");
            // Without a leading name, a lone companion gets the whole text; otherwise the last
            // addressed index is used if it is still in range. Failing both, the first name is
            // passed along for the error message.
            if (names.Count == 1) return RemoteAddress.Success(0, text, false);
            if (lastIndex >= 0 && lastIndex < names.Count)
                return RemoteAddress.Success(lastIndex, text, false);
            return RemoteAddress.Failure("rtalk.err.noname", names[0]);
        }

        private static bool StartsWithName(string text, string name)
        {
            if (!text.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                && !FoldEquals(text.Substring(0, name.Length), name))
                return false;
            // The boundary check stops "Ari" from matching "Arianna". FoldEquals compares the
            // same-length prefix after normalization, so ё/е or hyphen/space differences still
            // match.
            return text.Length == name.Length || !char.IsLetterOrDigit(text[name.Length]);
        }

        private static bool FoldEquals(string a, string b)
            => NormalizeName(a) == NormalizeName(b);
    }
}
