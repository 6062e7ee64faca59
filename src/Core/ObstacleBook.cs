using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Counters live ONLY while an obstacle goal is alive (the controller resets when the
    // goal changes), so the first try on every new goal starts from zero. Store ids, never
    // asset labels. Small fixed arrays only — each id carries its own budget, so one
    // stubborn log cannot eat the attempts of the gate behind it.
    public sealed class ObstacleBook
    {
        /// <summary>
        /// Fixed capacity: a thirteenth distinct id on the same goal pushes out the first one
        /// inserted.
        /// </summary>
        public const int MaxEntries = 12;
        public const int MaxBreaksPerGoal = 3;
        public const int MaxJumpTries = 2;
        public const float CooldownSeconds = 6f;
        public const float AnnounceSeconds = 45f;

        private struct Entry
        {
            public long Id;
            public int JumpTries;
            public int BreakRuns;            // every break start on this id
            public bool BreakStarted;        // the whole-goal counter was charged once
            public bool BreakFailed;
            public bool Refused;
            public float AnnouncedAt;
        }

        private readonly Entry[] entries = new Entry[MaxEntries];
        private int count;
        private string goal = "";
        private float cooldownUntil;

        public int BreaksThisGoal { get; private set; }
        public int JumpsThisGoal { get; private set; }
        public string Goal => goal;
        public int Count => count;

        /// <summary>Controller-owned lifecycle. A different key wipes everything;
        /// the same key keeps the counters.</summary>
        public void SetGoal(string key)
        {
            // Null and "" are the same goal, so SetGoal(null) on a fresh book keeps everything.
            key = key ?? "";
            // Calling this every frame with the same key is cheap and never resets counters or
            // cooldown.
            if (string.Equals(key, goal, StringComparison.Ordinal)) return;
            goal = key;
            count = 0;
            cooldownUntil = 0f;
            BreaksThisGoal = 0;
            JumpsThisGoal = 0;
            Array.Clear(entries, 0, entries.Length);
        }

        public void Reset()
        {
            goal = "";
            count = 0;
            cooldownUntil = 0f;
            BreaksThisGoal = 0;
            JumpsThisGoal = 0;
            Array.Clear(entries, 0, entries.Length);
        }

        private int Find(long id)
        {
            for (var i = 0; i < count; i++)
                if (entries[i].Id == id) return i;
            return -1;
        }

        private int Ensure(long id)
        {
            var at = Find(id);
            if (at >= 0) return at;
            if (count < MaxEntries)
            {
                // AnnouncedAt starts at -1000 so the first MayAnnounce at any game time from -955
                // on passes (now 0: 0 - -1000 = 1000 >= 45).
                entries[count] = new Entry { Id = id, AnnouncedAt = -1000f };
                return count++;
            }
            // Full: evict the oldest.
            for (var i = 1; i < MaxEntries; i++) entries[i - 1] = entries[i];
            entries[MaxEntries - 1] = new Entry { Id = id, AnnouncedAt = -1000f };
            return MaxEntries - 1;
        }

        /// <summary>
        /// A NaN time never reads as cooling down.
        /// </summary>
        public bool CooldownActive(float now) => !float.IsNaN(now) && now < cooldownUntil;
        /// <summary>
        /// The readers use Find, not Ensure: asking about an unknown id returns 0 or false and
        /// never inserts or evicts.
        /// </summary>
        public int JumpTries(long id) { var at = Find(id); return at >= 0 ? entries[at].JumpTries : 0; }
        public bool BreakFailed(long id) { var at = Find(id); return at >= 0 && entries[at].BreakFailed; }
        public bool Refused(long id) { var at = Find(id); return at >= 0 && entries[at].Refused; }
        public bool BreakStarted(long id) { var at = Find(id); return at >= 0 && entries[at].BreakStarted; }
        /// <summary>Tool starts this goal has already charged to a specific instance.</summary>
        public int BreakRuns(long id) { var at = Find(id); return at >= 0 ? entries[at].BreakRuns : 0; }

        public void NoteJump(long id, float now)
        {
            var at = Ensure(id);
            entries[at].JumpTries++;
            JumpsThisGoal++;
            // The cooldown is restarted, not extended: the last note wins. A jump noted at 10 s
            // blocks until 16 s.
            cooldownUntil = now + CooldownSeconds;
        }

        public void NoteBreakStarted(long id, float now)
        {
            var at = Ensure(id);
            entries[at].BreakRuns++;
            // The goal-wide break counter is charged once per id while its entry survives;
            // repeated starts only raise BreakRuns.
            if (!entries[at].BreakStarted)
            {
                entries[at].BreakStarted = true;
                BreaksThisGoal++;
            }
            cooldownUntil = now + CooldownSeconds;
        }

        public void NoteBreakFinished(long id, bool success, float now)
        {
            var at = Ensure(id);
            // A later success never clears an earlier failure on the same id.
            if (!success) entries[at].BreakFailed = true;
            cooldownUntil = now + CooldownSeconds;
        }

        public void Refuse(long id)
        {
            var at = Ensure(id);
            // Refusing sets no cooldown.
            entries[at].Refused = true;
        }

        /// <summary>At most one speech line per AnnounceSeconds from this id: stuck states
        /// must never become chat spam.</summary>
        public bool MayAnnounce(long id, float now)
        {
            // Ensure here means that merely asking can insert an entry and evict the oldest one.
            var at = Ensure(id);
            // Announced at 10 s: refused until 55 s, allowed from 55 s on.
            if (now - entries[at].AnnouncedAt < AnnounceSeconds) return false;
            entries[at].AnnouncedAt = now;
            return true;
        }
    }
}
