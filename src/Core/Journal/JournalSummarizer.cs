/*
 * Builds a short journal answer from verified memory facts. It filters the facts by world, source,
 * time and category, takes the newest ones up to a clamped limit, and prefixes each with a
 * relative time. Facts are appended while the text, plus room for an omission note, stays within
 * 384 characters. The returned summary carries the included fact ids, the counts and whether any
 * game-day time was used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Journal
{
    public static class JournalSummarizer
    {
        public const int MaximumCharacters = 384;
        public const int MaximumFactsPerAnswer = 8;
        public static JournalSummary Build(CompanionMemoryJournal memory,JournalClock clock,bool russian,int maximumFacts=4)
        {
            if(clock==null) throw new ArgumentNullException("clock");
            var ids=new List<string>();
            if(memory==null) return new JournalSummary(russian?"Проверенная память сейчас недоступна.":"Verified memory is currently unavailable.",ids,0,0,0,false);
            // The requested count is clamped to the range 0 to 8: 20 becomes 8 and -3 becomes 0.
            int limit=Math.Max(0,Math.Min(MaximumFactsPerAnswer,maximumFacts));
            // Newest facts come first; facts with the same timestamp are ordered by Id with
            // ordinal comparison, so the order is repeatable.
            List<MemoryFact> eligible=memory.Facts.Where(f=>Eligible(f,memory.WorldUid,clock.NowUtcTicks)).OrderByDescending(f=>f.ObservedUtcTicks).ThenBy(f=>f.Id,StringComparer.Ordinal).ToList();
            if(eligible.Count==0 || limit==0) return new JournalSummary(russian?"Подтверждённых событий для этого дневника пока нет.":"There are no confirmed events for this journal yet.",ids,eligible.Count,0,0,false);
            var selected=eligible.Take(limit).ToList();
            var answer=new StringBuilder(russian?"Последние подтверждённые события: ":"Latest confirmed events: ");
            int omitted=0;
            bool approx=false;
            // The note is sized for the worst case, where every selected fact is omitted, so room
            // always remains to append the real note.
            string suffix=Omitted(selected.Count,russian);
            foreach(MemoryFact f in selected)
            {
                bool unused;
                string time=RelativeTime(f,clock,russian,out unused);
                string item=(ids.Count==0?"":"; ")+time+": "+f.Value;
                // A fact that does not fit is counted and skipped, but a later, shorter fact can
                // still be added. The "; " separator is only used after the first accepted fact.
                if(answer.Length+item.Length+suffix.Length>MaximumCharacters){omitted++;continue;}
                // The summary is marked approximate if any included fact used a game-day time.
                answer.Append(item);ids.Add(f.Id);approx|=unused;
            }
            // This branch is taken when facts were selected but none fitted, so the answer
            // explains that instead of listing them.
            if(ids.Count==0) return new JournalSummary(russian?"Подтверждённые события есть, но их полный текст не помещается в краткий дневник.":"Confirmed events exist, but their full text does not fit in the short journal.",ids,eligible.Count,selected.Count,omitted,false);
            if(omitted>0) answer.Append(Omitted(omitted,russian));
            return new JournalSummary(answer.ToString(),ids,eligible.Count,selected.Count,omitted,approx);
        }
        /// <summary>
        /// A fact qualifies only if it is from this world, comes from a verified game result, is
        /// not in the future, and is in one of the four listed categories.
        /// </summary>
        static bool Eligible(MemoryFact f,long world,long now){return f.WorldUid==world && f.Source==MemorySource.VerifiedGameResult && f.ObservedUtcTicks<=now && (f.Category==MemoryCategory.TaskAccepted||f.Category==MemoryCategory.WorkConfirmed||f.Category==MemoryCategory.SocialEvent||f.Category==MemoryCategory.RouteFailure);}
        public static string RelativeTime(MemoryFact fact,JournalClock clock,bool russian,out bool usedGameDay)
        {
            if(fact==null||clock==null) throw new ArgumentNullException("Journal time input");
            usedGameDay=false;
            // A fact stamped after the clock's current time gets an unverified label instead of a
            // negative age.
            if(fact.ObservedUtcTicks>clock.NowUtcTicks) return russian?"время события не подтверждено":"event time is unverified";
            int day;
            // Game days are used only when the clock resolves the fact's day and that day lies
            // before the current one; 1 gives "yesterday" and 3 gives "3 game days ago". The same
            // game day falls through to wall-clock time.
            if(clock.TryDay(fact,out day)){int d=clock.CurrentGameDay-day;if(d>0){usedGameDay=true;return d==1?(russian?"вчера (игровой день)":"yesterday (game day)"):I(d)+(russian?" игр. дн. назад":" game days ago");}}
            // Integer division truncates, so 119 seconds reads as "1 min ago" and 7199 seconds
            // reads as "1 hr ago".
            long seconds=(clock.NowUtcTicks-fact.ObservedUtcTicks)/TimeSpan.TicksPerSecond;
            if(seconds<1) return russian?"только что":"just now";
            if(seconds<60) return I(seconds)+(russian?" сек назад":" sec ago");
            if(seconds<3600) return I(seconds/60)+(russian?" мин назад":" min ago");
            return I(seconds/3600)+(russian?" ч назад":" hr ago");
        }
        static string I(long value){return value.ToString(CultureInfo.InvariantCulture);}
        static string Omitted(int count,bool russian){return russian?" Ещё "+I(count)+" фактов не помещаются.":" "+I(count)+" more facts do not fit.";}
    }
}
