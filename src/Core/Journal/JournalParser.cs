/*
 * Decides whether a chat line asks the companion about its journal. The text is normalised through
 * several steps: case and trailing punctuation are stripped, ё is folded to е, commas and
 * apostrophes become spaces, slang spellings are folded and filler words are dropped. The result
 * must then exactly equal one of the fixed phrases.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Journal
{
    public static class JournalParser
    {
        static readonly HashSet<string> Phrases = new HashSet<string>(StringComparer.Ordinal){
            "что ты делал","что нового","расскажи свой дневник","what did you do","what have you been doing",
            "whats new","what is new","tell me your journal",
            // Обиходные формы. Все фразы проходят тот же разбор:
            // регистр, ё/е, пунктуация и маленький набор обиходных
            // сокращений.
            "что делал","ты что делал","что ты делала","что делала","чем занимался","чем занималась",
            "чем ты занимался","чем ты занималась","что новенького","что ты успел","что успел сделать",
            "что ты успел сделать","что ты сделал","что сделал","что ты сегодня делал","что сегодня делал",
            "что делал сегодня","что было пока меня не было","что делал пока меня не было",
            "что ты делал пока меня не было","что было без меня","как прошел день","расскажи что делал",
            "расскажи что было","покажи дневник","твой дневник","что в дневнике","дневник",
            "что в журнале","покажи журнал","what have you done","what did you do today",
            "show your journal","what did you do while i was away","what did you do while i was gone",
            "what happened while i was away","what happened while i was gone","what happened without me",
            "what did you do without me","what did you get done","what did you accomplish",
            "tell me what you did","how was the day","how did the day go","show the journal",
            "show me the journal","show journal","show the diary","show your diary","your journal",
            "your diary","the journal","journal","diary","what is in the journal","what s in the journal",
            "whats in the journal"
        };

        static readonly HashSet<string> Filler = new HashSet<string>(StringComparer.Ordinal){
            "ну","а","слушай","слышь","эй","бля","блин","блять","короче","напарник","друг",
            "дружище","братан","бро","мне","там","вообще","ваще"
        };

        /// <summary>
        /// Each fold maps one whole word to one whole word; words inside a longer word are not
        /// touched.
        /// </summary>
        static readonly Dictionary<string, string> Folds = new Dictionary<string, string>(StringComparer.Ordinal){
            ["чо"]="что",["че"]="что",["шо"]="что",["што"]="что",
            ["новава"]="нового",["новова"]="нового",["делол"]="делал",["делл"]="делал"
        };
        public static bool IsQuestion(string text)
        {
            // Input that is null, longer than 128 characters or contains any control character is
            // never treated as a question.
            if (text==null || text.Length>128) return false;
            foreach (char c in text) if(char.IsControl(c)) return false;
            // Lowercasing uses the invariant culture, which covers Cyrillic; for example, "Что
            // нового?!" becomes "что нового".
            string clean=text.Trim().TrimEnd('?','.','!').Trim().ToLowerInvariant();
            // A semicolon anywhere rejects the text, even if the rest would match.
            if(clean.IndexOf(';')>=0) return false;
            var normalized=new StringBuilder(clean.Length);
            // Apostrophes split words, so "what's new" becomes the tokens "what", "s" and "new".
            foreach (string raw in clean.Replace('ё','е').Replace(',',' ').Replace('\'',' ').Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
            {
                string word=raw.Trim(new[]{'?','.','!','-'});
                if(word.Length==0) continue;
                string folded;
                // Folding runs before the filler check. For example, "Эй, чо нового?" drops "эй",
                // folds "чо" to "что" and ends as "что нового", which matches.
                if(Folds.TryGetValue(word,out folded) && folded!=null) word=folded;
                if(Filler.Contains(word)) continue;
                if(normalized.Length>0) normalized.Append(' ');
                normalized.Append(word);
            }
            // This joins the split apostrophe form back to the listed "whats new"; other split
            // forms such as "what s in the journal" are listed directly.
            string phrase=normalized.ToString().Replace("what s new","whats new");
            return Phrases.Contains(phrase);
        }
    }
}
