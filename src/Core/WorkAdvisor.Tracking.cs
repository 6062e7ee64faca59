using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // <summary>One change in the tracked problems: appeared, fixed or returned.</summary>
    public readonly struct WorkEvent
    {
        // <summary>Appeared / Fixed / Returned.</summary>
        public WorkEventKind Kind { get; }

        // <summary>The row as it now is (or as it was, for Fixed).</summary>
        public WorkAdvisor.Entry Entry { get; }

        // <summary>Seconds the row had been around, for Fixed; otherwise 0.</summary>
        public double LastedSeconds { get; }

        public WorkEvent(WorkEventKind kind, WorkAdvisor.Entry entry, double lasted)
        {
            Kind = kind;
            Entry = entry;
            LastedSeconds = lasted;
        }
    }

    // <summary>Takes the observations of <see cref="WorkAdvisorRules"/> and keeps them across scans.</summary>
    // <remarks>
    // <para>
    // Nothing is stored apart from whether a problem has been around for a while and how long it lasted.
    // </para>
    // <para>
    // <see cref="Update"/> changes an entry only for the sources the caller read: an unread source is not a fixed
    // problem. Repeats of the same event are merged inside a window from the last notice.
    // </para>
    // <para>
    // <see cref="Due"/> spaces the scans, and the pending events for the log are capped.
    // </para>
    // </remarks>
    public sealed class WorkAdvisor
    {
        // <summary>How often the world is read.</summary>
        public const double ScanSeconds = 30;

        // <summary>Repeats of the same fact inside this window do not produce a second notice.</summary>
        public const double DedupSeconds = 60;

        // <summary>A fixed problem lingers this long (so it is still shown as fixed) and then is forgotten.</summary>
        public const double ForgetFixedSeconds = 900;

        // <summary>An entry whose source is not read any more stops counting as present.</summary>
        public const double StaleReadSeconds = 120;

        // <summary>No more entries than this are held.</summary>
        public const int MaximumEntries = 24;

        /// <summary>
        /// When full, the oldest pending event is dropped to make room.
        /// </summary>
        public const int MaximumPendingEvents = 32;

        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<WorkEvent> events = new List<WorkEvent>();
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastEmit = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Starting at 0 makes Due true for the first call with any non-negative time.
        /// </summary>
        private double nextScan;
        /// <summary>
        /// Negative infinity keeps the first Update from ever looking like the clock went
        /// backwards.
        /// </summary>
        private double lastNow = double.NegativeInfinity;

        // <summary>Scans that actually looked.</summary>
        public int Scans { get; private set; }

        // <summary>Game-clock time of the last scan, NaN before the first.</summary>
        public double LastScanAt { get; private set; } = double.NaN;

        // <summary>Everything currently held, in creation order.</summary>
        public IReadOnlyList<Entry> Entries => entries;

        // <summary>Whether it is time to look again.</summary>
        public bool Due(double now) => !(now < nextScan);

        // <summary>How many entries are currently active.</summary>
        public int ActiveCount
        {
            get
            {
                int n = 0;
                foreach (Entry e in entries)
                    if (e.Active)
                        n++;
                return n;
            }
        }

        // <summary>The most urgent active entry's severity.</summary>
        public WorkSeverity HighestActive
        {
            get
            {
                // With no active entries the answer is Info. Urgency follows the enum's numeric
                // order.
                WorkSeverity worst = WorkSeverity.Info;
                foreach (Entry e in entries)
                    if (e.Active && (byte)e.Severity > (byte)worst)
                        worst = e.Severity;
                return worst;
            }
        }

        // <summary>Forgets everything, including the pending events the next log drain would have reported.</summary>
        public void Reset()
        {
            entries.Clear();
            events.Clear();
            seen.Clear();
            lastEmit.Clear();
            nextScan = 0;
            lastNow = double.NegativeInfinity;
            Scans = 0;
            LastScanAt = double.NaN;
        }

        // <summary>Asks for a read at the next scan point, even in the middle of a scan interval.</summary>
        public void RequestScan() => nextScan = 0;

        // <summary>
        // Removes every entry whose source shares any bit of <paramref name="sources"/> without marking anything
        // fixed first. Used when a settings section is switched off: left to the next scan the problems would be
        // reported as FIXED though nothing was improved.
        // </summary>
        public void Forget(WorkSources sources)
        {
            // lastEmit is kept, so a problem raised again within DedupSeconds of its last Appeared
            // gets no new Appeared event.
            if (sources == WorkSources.None)
                return;
            entries.RemoveAll(e => (WorkAdvisorRules.SourceOf(e.Problem) & sources) != 0);
        }

        // <summary>One scan: match the observations against the held entries for the sources that were read.</summary>
        public void Update(double now, WorkSources read, IReadOnlyList<WorkObservation> observed)
        {
            // A bad time or a missing list is ignored completely: it is not counted, and the scan
            // point does not move.
            if (double.IsNaN(now) || double.IsInfinity(now) || observed == null)
                return;
            // Going back more than a millisecond in time resets everything, including the
            // undrained events. Smaller jitter is tolerated.
            if (now + 1e-3 < lastNow)
                Reset();
            lastNow = now;
            // The next scan point moves on every accepted Update, even one made before Due, so an
            // early call postpones the next scan.
            nextScan = now + ScanSeconds;
            Scans++;
            LastScanAt = now;
            seen.Clear();
            for (int i = 0; i < observed.Count; i++)
            {
                WorkObservation obs = observed[i];
                WorkSources source = WorkAdvisorRules.SourceOf(obs.Problem);
                // An observation from an unread or unmapped source neither creates nor refreshes a
                // row.
                if (source == WorkSources.None || (read & source) == 0)
                    continue;
                string key = obs.Key;
                // The first observation of a key wins. Later ones in the same scan do not
                // overwrite its reading. The second loop checks seen against Entry.Key, so obs.Key
                // must be built the same way, or an observed row would be marked fixed.
                if (!seen.Add(key))
                    continue;  // two rows of the same kind: listed once
                Entry e = Find(key);
                if (e == null)
                {
                    e = new Entry { Episodes = 1, Scans = 1, FirstSeen = now, LastSeen = now, LastRead = now, Active = true };
                    e.Take(obs);
                    entries.Add(e);
                    Emit(WorkEventKind.Appeared, e, 0, now);
                    continue;
                }
                // The reading is refreshed before the state is decided, so even a fixed row shows
                // the latest numbers.
                e.Take(obs);
                e.LastRead = now;
                if (e.Active)
                {
                    e.LastSeen = now;
                    e.Scans++;
                    continue;
                }
                if (now - e.FixedAt < DedupSeconds)
                {
                    // The condition flickered off and back inside one dedup window: the same problem, so no
                    // "returned" is raised. Episodes stays, the clock of first notice stays.
                    e.Active = true;
                    e.LastSeen = now;
                    e.Scans++;
                    e.FixedAt = 0;
                    continue;
                }
                // A real return starts a new episode. The clock restarts, so the next Fixed
                // reports only this episode's length.
                e.Active = true;
                e.Episodes++;
                e.FirstSeen = now;
                e.LastSeen = now;
                e.Scans = 1;
                e.FixedAt = 0;
                Emit(WorkEventKind.Returned, e, 0, now);
            }
            // Rows created or seen this scan are in seen and stay active.
            foreach (Entry e in entries)
            {
                WorkSources source = WorkAdvisorRules.SourceOf(e.Problem);
                if (source == WorkSources.None || (read & source) == 0)
                    continue;
                // Only the source that was read this scan may clear a problem.
                e.LastRead = now;
                if (!e.Active || seen.Contains(e.Key))
                    continue;
                e.Active = false;
                e.FixedAt = now;
                // Example: first seen at 100 and fixed at 400 gives a lasted of 300 s. It is never
                // negative.
                Emit(WorkEventKind.Fixed, e, Math.Max(0, now - e.FirstSeen), now);
            }
            Trim(now);
        }

        private Entry Find(string key)
        {
            foreach (Entry e in entries)
                if (string.Equals(e.Key, key, StringComparison.Ordinal))
                    return e;
            return null;
        }

        private void Emit(WorkEventKind kind, Entry e, double lasted, double now)
        {
            // Dedup is per key and per kind, so Fixed right after Appeared still goes out; only
            // the same kind repeating within 60 s is swallowed. The row's state changes either
            // way.
            string id = e.Key + "|" + ((byte)kind).ToString();
            if (lastEmit.TryGetValue(id, out double at) && now - at < DedupSeconds)
                return;
            // At 96 ids the whole memory is cleared, so the next repeat of any event passes once.
            if (lastEmit.Count >= 96)
                lastEmit.Clear();
            lastEmit[id] = now;
            if (events.Count >= MaximumPendingEvents)
                events.RemoveAt(0);
            // The event holds the entry itself, so later scans change what an undrained event
            // shows.
            events.Add(new WorkEvent(kind, e, lasted));
        }

        // <summary>What has changed since the last call.</summary>
        public List<WorkEvent> Drain()
        {
            // The caller owns the copy; the pending list starts empty again.
            var result = new List<WorkEvent>(events);
            events.Clear();
            return result;
        }

        // <summary>
        // The entries in display order: active ones over fixed ones; active ones by severity, then oldest first;
        // fixed ones with the most recent fix first.
        // </summary>
        public List<Entry> Snapshot()
        {
            var result = new List<Entry>(entries);
            // List.Sort is not stable, so rows tying on every key may swap between snapshots.
            result.Sort((x, y) =>
            {
                if (x.Active != y.Active)
                    return x.Active ? -1 : 1;
                if (x.Active)
                {
                    int bySeverity = ((byte)y.Severity).CompareTo((byte)x.Severity);
                    if (bySeverity != 0)
                        return bySeverity;
                    return x.FirstSeen.CompareTo(y.FirstSeen);
                }
                return y.FixedAt.CompareTo(x.FixedAt);  // most recent fix first
            });
            return result;
        }

        // <summary>
        // Fixed problems are forgotten after <see cref="ForgetFixedSeconds"/>, and the list is held to
        // <see cref="MaximumEntries"/>.
        // </summary>
        private void Trim(double now)
        {
            // Strictly more than 900 s after the fix; no event is raised on forgetting.
            entries.RemoveAll(e => !e.Active && now - e.FixedAt > ForgetFixedSeconds);
            while (entries.Count > MaximumEntries)
            {
                // Fixed rows are evicted first, oldest fix first. Eviction raises no event.
                Entry victim = null;
                foreach (Entry e in entries)
                    if (!e.Active && (victim == null || e.FixedAt < victim.FixedAt))
                        victim = e;
                // Only when everything is active: the lowest severity goes, earliest first seen
                // among equals. The list is non-empty here, so a victim is always found.
                if (victim == null)
                    foreach (Entry e in entries)
                        if (victim == null || (byte)e.Severity < (byte)victim.Severity
                            || (e.Severity == victim.Severity && e.FirstSeen < victim.FirstSeen))
                            victim = e;  // last resort: the quietest, earliest problem, not the newest
                entries.Remove(victim);
            }
        }

        // <summary>One tracked problem. Identity is Problem + Subject; the rest is the latest reading.</summary>
        public sealed class Entry
        {
            public WorkProblem Problem { get; internal set; }
            public string Subject { get; internal set; } = "";
            public string Label { get; internal set; } = "";
            public string Extra { get; internal set; } = "";
            public int A { get; internal set; }
            public int B { get; internal set; }
            public int C { get; internal set; }
            public WorkSeverity Severity { get; internal set; }
            public double FirstSeen { get; internal set; }
            public double LastSeen { get; internal set; }
            public double FixedAt { get; internal set; }
            public double LastRead { get; internal set; }
            public int Episodes { get; internal set; }
            public int Scans { get; internal set; }
            public bool Active { get; internal set; }

            /// <summary>
            /// Label, Extra and the numbers are not part of identity. Example: problem value 7 with
            /// subject "wood" gives "7:wood". The invariant culture keeps the digits the same
            /// everywhere.
            /// </summary>
            public string Key => ((byte)Problem).ToString(CultureInfo.InvariantCulture) + ":" + Subject;

            /// <summary>
            /// Only the reading is overwritten. Timestamps, counts and Active are left to the
            /// caller. Problem and Subject are unchanged in practice, since the row was found by
            /// this key.
            /// </summary>
            internal void Take(in WorkObservation o)
            {
                Problem = o.Problem;
                Subject = o.Subject;
                Label = o.Label;
                Extra = o.Extra;
                A = o.A;
                B = o.B;
                C = o.C;
                Severity = o.Severity;
            }
        }
    }
}
