namespace Altarex.Valheim.LivingCompanion.Core
{
    using System.Collections.Generic;

    /// <summary>Summary timing for one native attack; values are seconds from attack start.</summary>
    public readonly struct AttackTiming
    {
        public readonly float WindupToHit;
        public readonly float HitToEnd;
        public readonly float Duration;
        public readonly int Samples;

        public AttackTiming(float windupToHit, float hitToEnd, float duration, int samples)
        {
            WindupToHit = windupToHit;
            HitToEnd = hitToEnd;
            Duration = duration;
            Samples = samples;
        }

        public bool Valid
        {
            // Only the windup is required. Recovery and duration may be missing or zero and are
            // checked separately through HasRecovery and HasDuration.
            get { return Samples > 0 && Positive(WindupToHit) && WindupToHit < 30f; }
        }

        /// <summary>True when the native animation end was reliably observed; false means the value is probably truncated.</summary>
        public bool HasDuration
        {
            get { return Positive(Duration) && Duration < 60f; }
        }

        /// <summary>True when hit-to-end recovery is a reliable partner-window hint.</summary>
        public bool HasRecovery
        {
            get { return Positive(HitToEnd) && HitToEnd < 60f; }
        }

        private static bool Positive(float v)
        {
            // Infinity would pass a plain v > 0 test, so it must be excluded explicitly.
            return !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f;
        }
    }

    /// <summary>One creature / observed item / attack slot sample set.</summary>
    public readonly struct AttackTimingEntry
    {
        public readonly string Creature;      // authored prefab name
        public readonly string Item;          // observed equipped or native item
        public readonly bool Secondary;
        public readonly AttackTiming Timing;
        public AttackTimingEntry(string creature, string item, bool secondary, AttackTiming timing)
        {
            Creature = creature;
            Item = item;
            Secondary = secondary;
            Timing = timing;
        }
    }

    /// <summary>
    /// Compiled named timing tables for planner and reaction decisions.
    ///
    /// Numeric values are summaries of decoded native animation curves from the target build.
    /// Keep them immutable so timing changes remain explicit data revisions rather than scattered
    /// constants. Unknown creatures/attacks return false and callers use documented fallbacks.
    /// Source sha256: B11929A262A91313CE6821621039BA27AACFF0E51D6A1A019703A901F18F5C00.
    /// </summary>
    public sealed class AttackTimingBook : IAttackTimingSource
    {
        /// <summary>Safety bound against a hostile config/asset; a reviewed universe is well under this.</summary>
        public const int MaximumAttacks = 20000;

        /// <summary>
        /// Shared instance used whenever no book is installed. Lookups on it always miss.
        /// </summary>
        public static readonly AttackTimingBook Empty = new AttackTimingBook();

        /// <summary>
        /// Holds exactly one timing per creature/item/slot key. A repeated Add overwrites the
        /// earlier value.
        /// </summary>
        private readonly Dictionary<string, AttackTiming> byKey = new Dictionary<string, AttackTiming>(System.StringComparer.Ordinal);
        /// <summary>
        /// Every accepted Add is appended here, including ones that replaced a key in byKey.
        /// ShortestWindup and MeanWindup therefore also see superseded timings.
        /// </summary>
        private readonly Dictionary<string, List<AttackTiming>> byCreature = new Dictionary<string, List<AttackTiming>>(System.StringComparer.Ordinal);

        public int Count { get { return byKey.Count; } }

        private static string Key(string creature, string item, bool secondary)
        {
            // Unit separator 0x1F joins the parts. Entries splits on the same character, so a name
            // containing it would not round-trip.
            return creature + '\x1F' + item + '\x1F' + (secondary ? 's' : 'p');
        }

        public bool Add(string creature, string item, bool secondary, AttackTiming timing)
        {
            // Null or empty names and timings that fail Valid are rejected with false and do not
            // change the book.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(item) || !timing.Valid) return false;
            // At the cap, new keys are refused, but an existing key can still be overwritten.
            if (byKey.Count >= MaximumAttacks && !byKey.ContainsKey(Key(creature, item, secondary))) return false;
            string key = Key(creature, item, secondary);
            byKey[key] = timing;
            List<AttackTiming> list;
            if (!byCreature.TryGetValue(creature, out list)) byCreature[creature] = list = new List<AttackTiming>();
            list.Add(timing);
            return true;
        }

        public bool TryGet(string creature, string item, bool secondary, out AttackTiming timing)
        {
            // Null names become "", which Add never stores, so such lookups always miss.
            return byKey.TryGetValue(Key(creature ?? "", item ?? "", secondary), out timing);
        }

        /// <summary>All entries, sorted, for Config Manager / UI introspection. Allocates; not hot-path.</summary>
        public List<AttackTimingEntry> Entries()
        {
            var list = new List<AttackTimingEntry>(byKey.Count);
            foreach (KeyValuePair<string, AttackTiming> kv in byKey)
            {
                string[] parts = kv.Key.Split('\x1F');
                // Skips keys that do not split into exactly three parts.
                if (parts.Length == 3)
                    list.Add(new AttackTimingEntry(parts[0], parts[1], parts[2] == "s", kv.Value));
            }
            list.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Creature, b.Creature);
                if (c != 0) return c;
                c = string.CompareOrdinal(a.Item, b.Item);
                // Orders by creature, then item, then slot. Primary comes before secondary because
                // false sorts before true.
                return c == 0 ? a.Secondary.CompareTo(b.Secondary) : c;
            });
            return list;
        }

        /// <summary>Fastest documented hit time for the creature, or 0 when unknown.</summary>
        public float ShortestWindup(string creature)
        {
            List<AttackTiming> list;
            if (creature == null || !byCreature.TryGetValue(creature, out list)) return 0f;
            float best = 0f;
            // 0 acts as "not yet set"; every valid windup is > 0. Example: Bjorn's windups give
            // 0.7556.
            foreach (AttackTiming t in list) if (t.Valid && (best <= 0f || t.WindupToHit < best)) best = t.WindupToHit;
            return best;
        }

        /// <summary>Mean hit time across all this creature's attacks, or 0 when unknown.</summary>
        public float MeanWindup(string creature)
        {
            List<AttackTiming> list;
            if (creature == null || !byCreature.TryGetValue(creature, out list)) return 0f;
            double sum = 0; int n = 0;
            foreach (AttackTiming t in list) if (t.Valid) { sum += t.WindupToHit; n++; }
            // Summed in double, and 0 when no valid timing exists. Example: Troll (1.2444 + 1.4666
            // + 1.1111 + 0.8222) / 4 ≈ 1.1611.
            return n == 0 ? 0f : (float)(sum / n);
        }
    }
}
