using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Locates a contentless courtesy phrase (<c>please</c>/<c>пожалуйста</c>, <c>будь добр</c>, …) at the
    /// edge of a speech segment and removes it, so the parser dispatches the real command.
    /// <para>
    /// A courtesy opener is removed from the start of the segment, a polite "please" from its end.
    /// A segment made up of nothing but the courtesy phrase is left as it is.
    /// </para>
    /// </summary>
    public static class Courtesy
    {
        /// <summary>
        /// A courtesy opener at the very start of the segment, optionally followed by a comma, an
        /// exclamation mark, a colon or a dash, and always by a space.
        /// </summary>
        private static readonly Regex Head = new Regex(
            @"\A(?:пожалуйста|пожалуйсто|пжлст|пожал|плиз|плз|please|pls" +
                // Openers match as whole words only: a space must follow them.
            "|слушай|слушайте|эй|ну|ладно|давай|окей|ок" +
            "|будь добр|будь добра|будь любезен|прошу тебя|прошу|а теперь|теперь|так)" +
            "(?:[,!:]| -| —)? +",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, System.TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// A pure tail: NOTHING but an optional separator may stand between the command and the
        /// closing "please".
        /// </summary>
        private static readonly Regex Tail = new Regex(
            @" *(?:[,!]| -| —)? +(?:пожалуйста|пожалуйсто|пжлст|плиз|плз|please|pls)[\.!]*\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, System.TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Returns <paramref name="text"/> with its courtesy openers and/or polite tail removed, or
        /// the input unchanged when it is not of that shape.
        /// <para>
        /// Up to three phrases are removed, an opener being preferred over a tail in each pass
        /// ("пожалуйста, пожалуйста, умри" ⇒ "умри", "умри, пожалуйста" ⇒ "умри").
        /// </para></summary>
        public static string Strip(string text)
        {
            // A null input comes back as an empty string, and an empty one is returned unchanged.
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            // Each pass removes one phrase, so at most three go and a fourth courtesy phrase stays
            // in the text.
            for (var pass = 0; pass < 3; pass++)
            {
                var head = Head.Match(text);
                // Head always ends in a space, so a match as long as the whole text means the
                // segment is only the opener. It is then kept rather than emptied.
                if (head.Success && head.Length < text.Length)
                {
                    text = text.Substring(head.Length).TrimStart();
                    // Restarting the pass is what makes an opener win over a tail each time.
                    continue;
                }

                // The match spans its leading space; cutting at its Index drops exactly the
                // phrase and the separator in front of it.
                var tail = Tail.Match(text);
                // An Index of zero means nothing stands before the "please", so the segment is
                // left whole.
                if (!tail.Success || tail.Index <= 0)
                    break;

                text = text.Substring(0, tail.Index).TrimEnd();
            }

            return text;
        }
    }
}
