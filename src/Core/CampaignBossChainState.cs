/*
 * Mutable record for one boss-chain run, kept apart from CampaignContext and serialized by
 * CampaignBossChainCodec. Counter finds or creates a per-boss entry. Handled holds "boss/subject"
 * keys with a result, where 1 marks a skip. Both lists are capped at the limits the codec
 * enforces, and Clone deep-copies them.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Independent boss-campaign record. CampaignContext deliberately does not contain it.
    public sealed class BossChainCounters
    {
        public string Boss = "";
        public int Attempts, Deaths, PrepStarted;
    }
    public sealed class BossChainHandled
    {
        public string Key = "";
        public byte Result;
    }
    public sealed class BossChainRecord
    {
        /// <summary>
        /// Same limits that Validate enforces on decode, so records built through these methods
        /// stay within them.
        /// </summary>
        public const int MaximumCounters = 16, MaximumHandled = 48, MaximumText = 96, MaximumKey = 80;
        public long World;
        public long Owner;
        public string Npc = "";
        public string Target = "";
        public int Generation;
        public long StartedUtcTicks;
        public BossChainRunState State;
        public BossChainStop Stop;
        public int Total;
        public BossChainJobKind JobKind;
        public string JobBoss = "";
        public string JobSubject = "";
        public string JobPlanId = "";
        public BossChainPrepKind JobPrep;
        public int JobAmount;
        public int JobDeathsSeen;
        public BossChainCancelWhy CancelWhy;
        public byte JobBlock;
        public List<BossChainCounters> Counters = new List<BossChainCounters>();
        public List<BossChainHandled> Handled = new List<BossChainHandled>();
        public bool Active { get { return State == BossChainRunState.Running || State == BossChainRunState.Paused; } }
        public BossChainCounters Counter(string boss)
        {
            foreach (var c in Counters) if (string.Equals(c.Boss, boss, StringComparison.Ordinal)) return c;
            var created = new BossChainCounters { Boss = boss };
            // Once 16 bosses exist, a new boss gets a counter that is not in the list, so changes
            // to it are not stored.
            if (Counters.Count < MaximumCounters) Counters.Add(created);
            return created;
        }
        public static string HandledKey(string boss, string subject) { return boss + "/" + subject; }
        public bool IsHandled(string boss, string subject)
        {
            string key = HandledKey(boss, subject);
            foreach (var h in Handled) if (string.Equals(h.Key, key, StringComparison.Ordinal)) return true;
            return false;
        }
        public bool IsSkipped(string boss, string subject)
        {
            string key = HandledKey(boss, subject);
            // Result 1 marks a skip; a key handled with result 0 is handled but not skipped.
            foreach (var h in Handled) if (h.Result == 1 && string.Equals(h.Key, key, StringComparison.Ordinal)) return true;
            return false;
        }
        public void MarkHandled(string boss, string subject, byte result)
        {
            string key = HandledKey(boss, subject);
            // Over-long keys and keys already present are ignored; the first result recorded for a
            // key is kept.
            if (key.Length > MaximumKey || IsHandled(boss, subject)) return;
            // At the cap the oldest entry is dropped to make room.
            if (Handled.Count >= MaximumHandled) Handled.RemoveAt(0);
            Handled.Add(new BossChainHandled { Key = key, Result = result });
        }
        public BossChainRecord Clone()
        {
            // MemberwiseClone copies scalars and string references; the lists are then rebuilt
            // with fresh entries so the clone can be changed independently.
            var r = (BossChainRecord)MemberwiseClone();
            r.Counters = new List<BossChainCounters>();
            foreach (var c in Counters) r.Counters.Add(new BossChainCounters { Boss = c.Boss, Attempts = c.Attempts, Deaths = c.Deaths, PrepStarted = c.PrepStarted });
            r.Handled = new List<BossChainHandled>();
            foreach (var h in Handled) r.Handled.Add(new BossChainHandled { Key = h.Key, Result = h.Result });
            return r;
        }
        public void ClearJob()
        {
            JobKind = BossChainJobKind.None; JobBoss = JobSubject = JobPlanId = "";
            JobPrep = BossChainPrepKind.None; JobAmount = 0; JobDeathsSeen = 0; CancelWhy = BossChainCancelWhy.None; JobBlock = 0;
        }
    }
}
