using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Keeps report texts to one bounded line.</summary>
    public static class ReportSanitizer
    {
        /// <summary>
        /// Null becomes empty; control characters and line breaks become spaces, runs of spaces
        /// collapse to one, the ends are trimmed, and the result is fitted to maximum characters.
        /// </summary>
        public static string Clean(string text, int maximum)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var clean = new StringBuilder(text.Length);
            bool space = false;
            foreach (char c in text)
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    space = clean.Length > 0;
                    continue;
                }
                if (space) clean.Append(' ');
                space = false;
                clean.Append(c);
            }
            return Fit(clean.ToString(), maximum);
        }

        /// <summary>
        /// A text no longer than maximum stays as it is; a longer one keeps maximum - 1 characters
        /// (without a trailing space) and ends in '…'. A maximum below 1 gives empty text.
        /// </summary>
        public static string Fit(string text, int maximum)
        {
            if (string.IsNullOrEmpty(text) || maximum < 1) return "";
            if (text.Length <= maximum) return text;
            if (maximum == 1) return "…";
            return text.Substring(0, maximum - 1).TrimEnd() + "…";
        }
    }
}
