using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Command spellings the recognizer writes wrongly («рубы», «скравти», «моудер», …) are
    /// folded into the spellings the parser knows, and swear words are dropped, so a misheard
    /// «нарубы три камня» still parses as «наруби три камня».
    /// </summary>
    public static class SpokenFolds
    {
        /// <summary>
        /// Misheard spelling ⇒ the spelling the parser knows.
        /// </summary>
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["нарубы"] = "наруби", ["срубы"] = "сруби", ["рубы"] = "руби", ["нарубаи"] = "нарубай",
            ["сабери"] = "собери", ["сабирай"] = "собирай", ["собири"] = "собери",
            ["убеи"] = "убей", ["убэй"] = "убей",
            ["атнеси"] = "отнеси", ["отнесы"] = "отнеси", ["принесы"] = "принеси",
            ["построи"] = "построй", ["скравти"] = "скрафти", ["скрафть"] = "скрафти",
            ["моудер"] = "модер", ["моудера"] = "модера", ["моудеру"] = "модеру",
            ["костемасса"] = "масса", ["костемассу"] = "массу", ["костемассы"] = "массы",
            ["костемассе"] = "массу", ["костемассой"] = "массу",
        };

        /// <summary>
        /// Swear words carry no command, so dropping them is always safe.
        /// </summary>
        private static readonly HashSet<string> Swear = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "бля", "блять", "блядь", "блэт", "бляха", "блин", "сука", "нахуй", "нахер", "нахрен",
            "нафиг", "епта", "ебать", "епт", "заебал", "заебала", "пиздец",
        };

        /// <summary>
        /// Returns the text with misheard spellings replaced and swear words removed. A null input
        /// becomes "", and text needing no change comes back as the same string.
        /// </summary>
        public static string Apply(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            var words = text.Split(' ');
            var output = new StringBuilder(text.Length);
            var changed = false;

            foreach (var word in words)
            {
                // Peel the trailing punctuation the recognizer appends: it is stripped for the
                // lookup and put back after the word.
                int keep = word.Length;
                // Any run of commas, exclamation marks and full stops is peeled, so "руби!!" is
                // looked up as "руби".
                while (keep > 0 && (word[keep - 1] == ',' || word[keep - 1] == '!' || word[keep - 1] == '.'))
                    keep--;
                var stem = word.Substring(0, keep);
                var tail = word.Substring(keep);

                // A dropped swear word takes its trailing punctuation with it.
                if (Swear.Contains(stem))
                {
                    changed = true;
                    continue;
                }

                if (Words.TryGetValue(stem, out var replacement) && replacement != null)
                {
                    changed = true;
                    stem = replacement;
                }

                if (output.Length > 0)
                    output.Append(' ');
                output.Append(stem).Append(tail);
            }

            if (!changed)
                return text;

            // Dropping words can leave a comma at either edge, so "руби , блин" would end as "руби
            // ," and becomes "руби". A line of only swear words becomes empty.
            return output.ToString().Trim().TrimEnd(',').TrimStart(',').Trim();
        }
    }
}
