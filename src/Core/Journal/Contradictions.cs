namespace Altarex.Valheim.LivingCompanion.Core.Journal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>UTC observation paired with a caller-owned Durable Clock day.</summary>
    public sealed class JournalGameDayStamp
    {
        /// <summary>Creates a validated observation day mapping.</summary>
        public JournalGameDayStamp(long worldUid, string factId, long observedUtcTicks, int gameDay)
        {
            MemoryFact.ValidateText(factId, 64, false);
            // Ticks must be above zero, unlike LearningRules.ValidTime, and the game day is
            // bounded to 0 through 1000000.
            if (worldUid == 0 || observedUtcTicks <= 0 || observedUtcTicks > DateTime.MaxValue.Ticks || gameDay < 0 || gameDay > 1000000)
            {
                throw new ArgumentException("Invalid journal day evidence");
            }
            WorldUid = worldUid;
            FactId = factId;
            ObservedUtcTicks = observedUtcTicks;
            GameDay = gameDay;
        }

        /// <summary>Gets island generation UID.</summary>
        public long WorldUid { get; }

        /// <summary>Gets persistent fact ID.</summary>
        public string FactId { get; }

        /// <summary>Gets UTC observation ticks.</summary>
        public long ObservedUtcTicks { get; }

        /// <summary>Gets non-negative bounded Durable Clock day.</summary>
        public int GameDay { get; }
    }

    /// <summary>Caller-owned predicate input for deterministic journal retrieval.</summary>
    public sealed class JournalClock
    {
        /// <summary>Creates immutable bounded day evidence.</summary>
        public JournalClock(long nowUtcTicks, int currentGameDay = -1, IReadOnlyList<JournalGameDayStamp> dayStamps = null)
        {
            // A game day of -1 means unavailable. At most 256 stamps are accepted, and a null list
            // means none.
            if (nowUtcTicks <= 0 || nowUtcTicks > DateTime.MaxValue.Ticks || currentGameDay < -1 || currentGameDay > 1000000 || (dayStamps != null && dayStamps.Count > 256))
            {
                throw new ArgumentException("Invalid bounded journal clock");
            }
            // Copied into a new list, so later changes to the caller's list do not reach this
            // clock. Null entries are rejected.
            var copy = new List<JournalGameDayStamp>();
            if (dayStamps != null)
            {
                foreach (var stamp in dayStamps)
                {
                    if (stamp == null)
                    {
                        throw new ArgumentException("Missing day evidence");
                    }
                    copy.Add(stamp);
                }
            }
            NowUtcTicks = nowUtcTicks;
            CurrentGameDay = currentGameDay;
            DayStamps = copy.AsReadOnly();
        }

        /// <summary>Gets caller-supplied UTC now for elapsed comparison only.</summary>
        public long NowUtcTicks { get; }

        /// <summary>Gets current bounded Durable Clock day, or -1 when unavailable.</summary>
        public int CurrentGameDay { get; }

        /// <summary>Gets immutable observation-day evidence.</summary>
        public IReadOnlyList<JournalGameDayStamp> DayStamps { get; }

        internal bool TryDay(MemoryFact fact, out int day)
        {
            day = -1;
            if (CurrentGameDay < 0)
            {
                return false;
            }
            var found = 0;
            foreach (var stamp in DayStamps)
            {
                // A match requires the same world, the same fact id and exactly the same
                // observation ticks.
                if (stamp.WorldUid == fact.WorldUid && stamp.FactId == fact.Id && stamp.ObservedUtcTicks == fact.ObservedUtcTicks)
                {
                    // One matching stamp dated after the current day makes the whole lookup fail,
                    // even if another match is valid.
                    if (stamp.GameDay > CurrentGameDay)
                    {
                        return false;
                    }
                    day = stamp.GameDay;
                    found++;
                }
            }
            // Exactly one match is required. Two matches, even on the same day, give false while
            // day holds the last one, so callers must check the result.
            return found == 1;
        }
    }

    /// <summary>Bounded nonempty summary and exactly preserved retrieval provenance.</summary>
    public sealed class JournalSummary
    {
        internal JournalSummary(string text, List<string> ids, int eligible, int considered, int omitted, bool usedGameDay)
        {
            Text = text;
            // AsReadOnly wraps the list without copying, so later changes to ids would show
            // through.
            IncludedFactIds = ids.AsReadOnly();
            EligibleFacts = eligible;
            ConsideredFacts = considered;
            OmittedForLength = omitted;
            UsedGameDayEvidence = usedGameDay;
        }

        /// <summary>Gets final sanitized prompt text.</summary>
        public string Text { get; }

        /// <summary>Gets IDs of included facts.</summary>
        public IReadOnlyList<string> IncludedFactIds { get; }

        /// <summary>Gets recency/confidence eligible count.</summary>
        public int EligibleFacts { get; }

        /// <summary>Gets rows considered from the caller snapshot.</summary>
        public int ConsideredFacts { get; }

        /// <summary>Gets eligible facts omitted by the length bound.</summary>
        public int OmittedForLength { get; }

        /// <summary>Gets whether optional game-day evidence contributed.</summary>
        public bool UsedGameDayEvidence { get; }
    }
}
