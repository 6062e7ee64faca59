using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Journal;

namespace Altarex.Valheim.LivingCompanion.Journal
{
    internal static class JournalDialogueAdapter
    {
        /// <summary>Answers a question about what the companion remembers. Returns false when
        /// the phrase is not such a question.</summary>
        internal static bool TryAnswer(string phrase, CompanionMemoryJournal memory, out string answer)
        {
            answer = "";
            // Non-questions return false with the answer left empty.
            if (!JournalParser.IsQuestion(phrase))
                return false;
            // The clock is built from the current UTC time. The text is Russian only when the
            // current language is exactly "ru".
            answer = JournalSummarizer.Build(memory, new JournalClock(System.DateTime.UtcNow.Ticks, -1, null), CompanionLocalization.CurrentLanguage == "ru", 4).Text;
            return true;
        }
    }
}
