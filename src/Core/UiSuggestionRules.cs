using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The rules of the command-line suggestions, pure: no game, no screen, so
    /// they can be read on any machine. The chat shows the companion's own
    /// words on its own panel and offers, under it, the commands that fit what
    /// the person has typed so far. Everything that recognises a command lives
    /// here.
    /// </summary>
    public static class UiSuggestionRules
    {
        /// <summary>How many suggestions are shown at once — enough to choose
        /// from, few enough to leave the window quiet.</summary>
        public const int MaximumResults = 6;

        /// <summary>The longest query that is matched. A longer line is cut to
        /// this length before it is matched.</summary>
        public const int MaximumQueryLength = 40;

        /// <summary>Below this length, nothing is suggested.</summary>
        public const int MinimumQueryLength = 1;

        /// <summary>The verbs that introduce a command. The longest one that
        /// fits is the one that counts — "go get" is never mistaken for a
        /// shorter verb.</summary>
        private static readonly string[] Verbs =
        {
            "иди добудь", "добудь", "добывай", "сделай", "создай", "изготовь",
            "построй", "собери", "принеси", "найди", "победи", "исследуй",
            "go get", "get me", "craft", "build", "make", "gather", "bring", "find"
        };

        /// <summary>Starter verbs offered before anything is typed, in the
        /// language that is in use.</summary>
        private static readonly string[] StarterVerbsRu = { "иди добудь", "сделай", "построй" };
        private static readonly string[] StarterVerbsEn = { "go get", "make", "build" };

        /// <summary>The verb at the start of <paramref name="input"/>, or ""
        /// when none is there. Detection independent of the language in use:
        /// a command written in either tongue is recognised.</summary>
        public static string DetectVerb(string input)
        {
            // Fold turns null into "" and lowercases, so "Go-Get" is compared as "go get".
            var folded = Fold(input);
            var best = "";
            foreach (var verb in Verbs)
            {
                // The verb must be the whole line or be followed by a space, so "make" does not
                // claim "maker".
                if (folded == verb || folded.StartsWith(verb + " ", StringComparison.Ordinal))
                {
                    // Strictly longer wins, so among equal lengths the first listed verb stays.
                    if (verb.Length > best.Length) best = verb;
                }
            }
            return best;
        }

        /// <summary>The part of the line after its verb — the name being
        /// sought. Empty when the line stops at the verb. Collapsed and
        /// bounded: the query is what gets matched and shown.</summary>
        public static string QueryOf(string input)
        {
            var verb = DetectVerb(input);
            var text = Collapse(input);
            if (verb.Length == 0) return Bound(text);
            var folded = Fold(text);
            // The verb was detected at the start of this same text, so at is normally 0; a
            // negative index falls back to the whole line.
            int at = folded.IndexOf(verb, StringComparison.Ordinal);
            int after = at < 0 ? 0 : at + verb.Length;
            // Example: "сделай  меч" collapses to "сделай меч", the verb has 6 characters, and the
            // rest trims to "меч". A line that is only the verb yields "".
            return Bound(after >= text.Length ? "" : text.Substring(after).Trim());
        }

        /// <summary>One trimmed line with single spaces.</summary>
        private static string Collapse(string input)
        {
            // Null input is treated as an empty line.
            var text = (input ?? "").Trim();
            while (text.IndexOf("  ", StringComparison.Ordinal) >= 0) text = text.Replace("  ", " ");
            return text;
        }

        /// <summary>A query no longer than the longest name worth offering.</summary>
        private static string Bound(string query)
            => query.Length <= MaximumQueryLength ? query : query.Substring(0, MaximumQueryLength);

        /// <summary>Comparison form of a name: case, ё, dashes and extra blanks
        /// do not decide a match. Pure, no engine APIs.</summary>
        public static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char c in text.Trim())
            {
                char lower = char.ToLowerInvariant(c);
                // ё folds to е, so "мёд" and "мед" match each other.
                if (lower == 'ё') lower = 'е';
                // Dashes and underscores become blanks, so "iron_scrap" matches "iron scrap".
                if (lower == '-' || lower == '_') lower = ' ';
                sb.Append(lower);
            }
            var result = sb.ToString();
            while (result.IndexOf("  ", StringComparison.Ordinal) >= 0) result = result.Replace("  ", " ");
            return result;
        }

        /// <summary>How well a name answers a query: 100 exact, then a name
        /// that begins with the query, then a word that begins with it, then
        /// one that contains it, and at last a name that holds the query's
        /// letters in order. A shorter name places higher, and nothing reaches
        /// zero without a reason.</summary>
        public static int Score(string query, string name)
        {
            string q = Fold(query);
            string n = Fold(name);
            // An empty query or an empty name never scores.
            if (q.Length < MinimumQueryLength || n.Length == 0) return 0;
            if (n == q) return 100;
            // The length penalty is capped at 10, so the bands never overlap: prefix 70–80, word
            // start 50–60, contains 30–40, letters in order 20. Example: "cop" against "copper
            // ore" gives (10 - 3) / 4 = 1, so the score is 79.
            if (n.StartsWith(q, StringComparison.Ordinal)) return 80 - Math.Min(10, (n.Length - q.Length) / 4);
            foreach (var word in n.Split(' '))
            {
                if (word.Length > 0 && word.StartsWith(q, StringComparison.Ordinal)) return 60 - Math.Min(10, (n.Length - q.Length) / 4);
            }
            if (n.IndexOf(q, StringComparison.Ordinal) >= 0) return 40 - Math.Min(10, (n.Length - q.Length) / 4);
            // Letter by letter: each letter of the query somewhere in the name,
            // in order. Spaces in the query are skipped.
            int at = 0;
            foreach (char c in q)
            {
                if (c == ' ') continue;
                // After the last letter, at can equal n.Length. IndexOf accepts that index and
                // returns -1.
                at = n.IndexOf(c, at);
                if (at < 0) return 0;
                at++;
            }
            // A short query would answer nearly everything; a real query says
            // more.
            return q.Length >= 3 ? 20 : 0;
        }

        /// <summary>The suggestions that fit <paramref name="input"/>, best
        /// first and at most <paramref name="maximum"/>. Each remembers the
        /// command it stands for: the verb plus the name. Nothing is offered
        /// until something is typed.</summary>
        public static List<UiSuggestion> Rank(string input, IEnumerable<string> names,
                                              int maximum = MaximumResults)
        {
            var results = new List<UiSuggestion>();
            // Null names gives an empty list, not an exception.
            if (names == null) return results;
            var query = QueryOf(input);
            if (Fold(query).Length < MinimumQueryLength) return results;
            var verb = DetectVerb(input);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in names)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var key = Fold(raw);
                // Dedupe is by folded form, so "Iron-Scrap" and "iron scrap" show once, keeping
                // the spelling seen first.
                if (!seen.Add(key)) continue;          // the same name offered twice shows once
                int score = Score(query, raw);
                if (score <= 0) continue;
                results.Add(new UiSuggestion { Name = raw.Trim(), Score = score, Text = Compose(verb, raw.Trim(), input) });
            }
            results.Sort((a, b) =>
            {
                int by = b.Score.CompareTo(a.Score);
                if (by != 0) return by;
                // List.Sort is not stable. The name tiebreak keeps the order the same from one
                // keystroke to the next.
                int shorter = a.Name.Length.CompareTo(b.Name.Length);    // the name that was asked, not a longer cousin
                return shorter != 0 ? shorter : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // A negative maximum clears the list, and a maximum at or above the count keeps it
            // whole.
            if (maximum < results.Count) results.RemoveRange(Math.Max(0, maximum), results.Count - Math.Max(0, maximum));
            return results;
        }

        /// <summary>The line a suggestion sends: the verb (as it was written)
        /// and the chosen name.</summary>
        public static string Compose(string verb, string name, string input)
        {
            var text = Collapse(input);
            // With no verb, the suggestion is just the name.
            if (verb.Length == 0) return name;
            int at = Fold(text).IndexOf(verb, StringComparison.Ordinal);
            // The verb is kept as typed, for example "Сделай" stays capitalised. Math.Min keeps
            // the substring inside the line.
            string head = at < 0 ? verb : text.Substring(at, Math.Min(verb.Length, text.Length - at));
            return head + " " + name;
        }

        /// <summary>The verbs offered before anything is typed, in the language
        /// that is in use.</summary>
        public static IReadOnlyList<string> StarterVerbs
            => CoreText.English ? StarterVerbsEn : StarterVerbsRu;
    }
}
