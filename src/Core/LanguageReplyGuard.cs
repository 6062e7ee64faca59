using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The language module may speak of intentions only: the game alone confirms that work was
    /// done. ClaimsCompletion finds the words the prompt forbids («сделал», «готово», «собрал»...)
    /// and their English counterparts, so such a reply is refused.
    /// </summary>
    public static class LanguageReplyGuard
    {
        // Word starts, matched at the start of a word, case-insensitively.
        private static readonly string[] Claims =
        {
            "сделал", "готово", "собрал", "выполнил", "построил", "принес", "принёс", "закончил", "добыл", "скрафтил",
            "done", "finished", "completed", "built", "gathered", "collected", "crafted",
        };

        public static bool ClaimsCompletion(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string lower = text.ToLowerInvariant();
            foreach (string claim in Claims)
            {
                int at = 0;
                while ((at = lower.IndexOf(claim, at, StringComparison.Ordinal)) >= 0)
                {
                    if (at == 0 || !char.IsLetter(lower[at - 1])) return true;
                    at += claim.Length;
                }
            }
            return false;
        }
    }
}
