/*
 * Keeps bounded, session-only diagnostics for companion NPCs. It also times companion work per
 * category and shares nearby-piece scans between callers. Every CompanionDiagnostics entry point
 * first checks the enabled state, built from the bound config entry, the runtime override and the
 * logger's health. It clears the shared journal whenever that state flips, then hands the event to
 * DiagnosticJournal, which rate-limits, deduplicates, formats and stores it. Any line the journal
 * returns is written to the BepInEx log. PerfProbe feeds Stopwatch timings into a budget model and
 * reports throttle level changes as session events through the same path. PieceScanShare answers
 * radius queries from one snapshot only while a scope returned by Open is held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Byte-cheap NPC observability.  Disabled diagnostics allocate nothing
    /// new after the shared model's first allocation and never call Unity.
    /// There are no live queues, persistence, files, network calls or MonoBehaviour.
    /// </summary>
    public static class CompanionDiagnostics
    {
        /// <summary>
        /// The one journal behind every public method. It is cleared by Initialize, by Clear, by
        /// any flip of the enabled state and by a logger failure.
        /// </summary>
        private static readonly DiagnosticJournal journal = new DiagnosticJournal();
        private static ConfigFile configuration;
        private static ConfigEntry<bool> enableDiagnostics;
        private static ConfigEntry<float> observationInterval;
        private static ManualLogSource logger;
        /// <summary>
        /// Null lets the EnableDiagnostics entry decide; true or false overrides it. It lives only
        /// in this static field and Initialize resets it to null.
        /// </summary>
        private static bool? runtimeOverride;
        /// <summary>
        /// The enabled state seen by the last SynchronizeEnabled call, kept so a transition can be
        /// detected and the journal cleared.
        /// </summary>
        private static bool lastEnabled;
        /// <summary>
        /// Set by Emit when LogInfo throws. It keeps Enabled false until Initialize is called again
        /// with a logger.
        /// </summary>
        private static bool loggerFailed;

        public static bool? RuntimeOverride
        {
            get
            {
                return runtimeOverride;
            }
        }

        public static bool Enabled
        {
            get
            {
                // All three conditions must hold. A non-null override beats the config entry, and
                // with no override and no bound entry the result is false.
                return !loggerFailed && logger != null && (runtimeOverride ??
                    ((enableDiagnostics == null) ? false : enableDiagnostics.Value));
            }
        }

        public static string Status
        {
            get
            {
                if (!Enabled)
                {
                    return loggerFailed ? "diagnostics disabled: logger unavailable" :
                        "diagnostics disabled";
                }

                // The figures 8 and 64 are written literally here; they match
                // DiagnosticJournal.MaximumCompanions and MaximumEvents.
                return "diagnostics enabled; tracked=" + journal.CompanionCount + "/8; events<=64 " +
                    "per NPC; session-only";
            }
        }

        public static void Initialize(ConfigFile config, ManualLogSource log)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            configuration = config;
            logger = log;
            // Re-initialising starts from the config alone: a previous logger failure and any
            // console override are forgotten.
            loggerFailed = false;
            runtimeOverride = null;
            enableDiagnostics = config.Bind(
                "Diagnostics",
                "EnableDiagnostics",
                false,
                "Optional NPC session diagnostics. Logs only bounded state changes; no world/save writes. Console override is temporary.");
            observationInterval = config.Bind(
                "Diagnostics",
                "ObservationIntervalSeconds",
                2.0f,
                new ConfigDescription(
                    "Minimum interval between observations of one loaded NPC (1..30 seconds).",
                    new AcceptableValueRange<float>(1.0f, 30.0f)));
            // lastEnabled is taken after clearing, so the first SynchronizeEnabled does not see a
            // false transition and clear a second time.
            journal.Clear();
            lastEnabled = Enabled;
        }

        public static void SetRuntimeEnabled(bool? enabled)
        {
            runtimeOverride = enabled;
            // Synchronising here means a flip clears the journal at once rather than on the next
            // event.
            SynchronizeEnabled();
        }

        public static void Clear()
        {
            journal.Clear();
        }

        public static void Observe(CompanionHumanoid body)
        {
            // SynchronizeEnabled runs before the null check, so even a call with a null body
            // applies a pending enable flip.
            if (!SynchronizeEnabled() || body == null)
            {
                return;
            }
            try
            {
                // The Unity instance ID is the journal key; log lines show the trace's small
                // sequential label instead.
                int key = body.GetInstanceID();
                double now = Time.realtimeSinceStartup;
                // The interval is sanitised because BeginObservation refuses anything outside
                // 1..30. NaN or infinity becomes 2, then the value is clamped, so 0.5 gives 1 and
                // 45 gives 30.
                float interval = (observationInterval == null) ? 2.0f :
                    observationInterval.Value;
                if (float.IsNaN(interval) || float.IsInfinity(interval))
                {
                    interval = 2.0f;
                }
                interval = Math.Max(1.0f, Math.Min(30.0f, interval));
                // False while the NPC's previous observation is still within its interval. The
                // call also creates or refreshes the NPC's trace.
                if (!journal.BeginObservation(key, now, interval))
                {
                    return;
                }

                ZNetView view = body.GetComponent<ZNetView>();
                // An inactive body always produces the same fingerprint, so it is logged once and
                // again only after the state changes.
                if (!body.isActiveAndEnabled || view == null || !view.IsValid())
                {
                    Emit(journal.Observe(key, now, "inactive/invalid-view",
                        "inactive or invalid network view; live state unavailable"));
                    return;
                }

                float health = body.GetHealth();
                float maxHealth = body.GetMaxHealth();
                float stamina = body.Stamina;
                float maxStamina = body.GetMaxStamina();
                bool persistenceFailed = body.PersistenceError;
                bool survivalFailed = (body.Survival != null) && body.Survival.Failed;
                bool ready = body.StateReady;
                bool owner = view.IsOwner();
                bool dead = body.IsDead();
                string mode = body.Mode.ToString();
                string activity = CompanionStatusReporter.CodeFor(body);
                // The status is cut to 96 characters for the fingerprint but to 48 in the logged
                // details.
                string status = DiagnosticJournal.Clean(body.Status, 96);

                CompanionEconomy commerce = body.GetComponent<CompanionEconomy>();
                Altarex.Valheim.LivingCompanion.Core.EconomyTask loadedTask = (commerce == null) ? null : commerce.ActiveTask;
                // The task id is cut to 8 characters and the reason to 64; with no economy
                // component or no active task the text is "none-loaded".
                string loadedTaskDetails = (loadedTask == null) ? "none-loaded" :
                    (DiagnosticJournal.Clean(loadedTask.Id, 8) + " " + loadedTask.Kind + " " +
                    loadedTask.Status + " " + loadedTask.Completed + "/" + loadedTask.Requested + " " +
                    DiagnosticJournal.Clean(loadedTask.Reason, 64));
                bool commerceFailed = (commerce != null) && commerce.Failed;
                string commerceDetails = "; economyFailed=" + commerceFailed +
                    "; task=" + loadedTaskDetails;
                CompanionForaging foraging = body.GetComponent<CompanionForaging>();
                CompanionBuilding building = body.GetComponent<CompanionBuilding>();
                commerceDetails += "; forageFailed=" +
                    ((foraging != null) && foraging.PersistenceError) +
                    "; buildingFailed=" +
                    ((building != null) && building.PersistenceError);

                string prefix = "mode=" + mode + "; ready=" + ready + "; owner=" + owner +
                    "; dead=" + dead + "; persistenceFailed=" + persistenceFailed +
                    "; survivalFailed=" + survivalFailed + "; status=" + status +
                    "; activity=" + activity;
                // This string is only the change fingerprint, never logged. Health and stamina
                // enter as 5-point buckets, so 47.3 to 46.0 (both bucket 9) logs nothing, while
                // 45.0 to 44.9 (9 to 8) counts as a change.
                string snapshot = prefix + commerceDetails + "; hp=" + DiagnosticJournal.Bucket(health) + "/" +
                    DiagnosticJournal.Bucket(maxHealth) + "; sp=" +
                    DiagnosticJournal.Bucket(stamina) + "/" + DiagnosticJournal.Bucket(maxStamina);
                // This is the text that is logged. It carries exact one-decimal values, and the
                // five failure flags are packed as digits in the order B/S/E/F/Bld, for example
                // "01000".
                string details = "mode=" + mode + "; ready=" + ready + "; owner=" + owner +
                    "; dead=" + dead +
                    "; failed(B/S/E/F/Bld)=" + Bit(persistenceFailed) + Bit(survivalFailed) +
                    Bit(commerceFailed) + Bit(foraging != null && foraging.PersistenceError) +
                    Bit(building != null && building.PersistenceError) +
                    "; HP=" + DiagnosticJournal.Number(health) + "/" +
                    DiagnosticJournal.Number(maxHealth) + "; SP=" +
                    DiagnosticJournal.Number(stamina) + "/" + DiagnosticJournal.Number(maxStamina) +
                    "; status=" + DiagnosticJournal.Clean(body.Status, 48) +
                    "; activity=" + activity + "; task=" + loadedTaskDetails;
                // The journal returns null when the fingerprint is unchanged or the event is
                // refused, and Emit then writes nothing.
                Emit(journal.Observe(key, now, snapshot, details));
            }
            catch (Exception ex)
            {
                // Only the exception's type name is recorded, never its message. Record catches
                // its own failures, so nothing escapes Observe.
                Record(body, "observe-unavailable", ex.GetType().Name);
            }
        }

        public static bool Record(CompanionHumanoid body, string eventName, string details)
        {
            if (!SynchronizeEnabled() || body == null) return false;
            try
            {
                // The ordinary budget applies here: within a 10-second window, at most 4 events
                // per NPC and 16 across all keys.
                return Emit(journal.Record(body.GetInstanceID(), Time.realtimeSinceStartup,
                    eventName, details));
            }
            catch
            {
                return false;
            }
        }

        public static bool RecordCombat(CompanionHumanoid body, string eventName, string details)
        {
            if (!SynchronizeEnabled() || body == null) return false;
            try
            {
                // Combat events use the per-NPC priority budget of 48 per 10 seconds, which is not
                // counted against the 16-event session cap.
                return Emit(journal.RecordPriority(body.GetInstanceID(), Time.realtimeSinceStartup,
                    eventName, details));
            }
            catch
            {
                return false;
            }
        }

        public static bool RecordPriority(CompanionHumanoid body, string eventName, string details)
        {
            if (!SynchronizeEnabled() || body == null) return false;
            try
            {
                // Shares the same priority budget and trace as RecordCombat and RecordDecision for
                // that NPC.
                return Emit(journal.RecordPriority(body.GetInstanceID(), Time.realtimeSinceStartup,
                    eventName, details));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Diagnostics of the Why-advisor: which advice was chosen each cycle and why.
        /// Uses the priority budget so that it does not compete with the ordinary
        /// per-companion event budget.
        /// </summary>
        public static bool RecordDecision(CompanionHumanoid body, string eventName, string details)
        {
            if (!SynchronizeEnabled() || body == null) return false;
            try
            {
                return Emit(journal.RecordPriority(body.GetInstanceID(), Time.realtimeSinceStartup,
                    eventName, details));
            }
            catch
            {
                return false;
            }
        }

        public static bool RecordSession(string eventName, string details)
        {
            if (!SynchronizeEnabled()) return false;
            try
            {
                // Session-wide events use int.MinValue as their key. That key takes one of the 8
                // trace slots like any companion and can be evicted the same way.
                return Emit(journal.Record(int.MinValue, Time.realtimeSinceStartup, eventName,
                    details));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the current bounded in-memory journal, optionally for one companion.
        /// </summary>
        public static string[] Dump(CompanionHumanoid body = null)
        {
            // When disabled, the status line is returned instead of entries; the journal was
            // cleared at the flip in any case.
            if (!SynchronizeEnabled()) return new string[] { Status };
            try
            {
                // A null key dumps every trace in dictionary enumeration order; otherwise only the
                // body's trace is dumped.
                return journal.Dump((body == null) ? (int?)null : body.GetInstanceID());
            }
            catch
            {
                return new string[] { "diagnostic target unavailable" };
            }
        }

        private static bool SynchronizeEnabled()
        {
            // Enabled can change without any call here, through a config edit or a logger failure.
            // Checking on each entry point means the journal is cleared on every transition,
            // either way, before it is used again.
            bool active = Enabled;
            if (active != lastEnabled)
            {
                journal.Clear();
                lastEnabled = active;
            }
            return active;
        }

        private static string Bit(bool value)
        {
            return value ? "1" : "0";
        }

        private static bool Emit(string line)
        {
            // Returning false tells Record callers the event was not logged, whether it was
            // refused by the journal or there was no logger.
            if (line == null || logger == null) return false;
            try
            {
                logger.LogInfo(line);
                return true;
            }
            catch
            {
                // A broken logger must not become recurring side effects.
                loggerFailed = true;
                // Clearing drops the stored entries; with loggerFailed set, Enabled stays false,
                // so no further writes are attempted.
                journal.Clear();
                return false;
            }
        }
    }

    /// <summary>
    /// Bounded per-key ring buffers of formatted log lines, guarded by count windows, duplicate
    /// suppression and a limit on tracked keys. It has no Unity or logging calls of its own; the
    /// caller decides what to do with each returned line.
    /// </summary>
    internal sealed class DiagnosticJournal
    {
        internal const int MaximumCompanions = 8;
        internal const int MaximumEvents = 64;
        internal const int MaximumDetails = 256;
        internal const int MaximumEventName = 32;
        /// <summary>
        /// One 10-second window length serves the session, per-NPC and priority budgets;
        /// DuplicateWindow separately bounds how far back Admit looks for repeats.
        /// </summary>
        internal const double EventWindow = 10.0;
        internal const double DuplicateWindow = 10.0;
        internal const int EventsPerCompanionWindow = 4;
        internal const int EventsPerSessionWindow = 16;
        internal const int PriorityEventsPerCompanionWindow = 48;

        /// <summary>
        /// Per-key state: a 64-slot ring of admitted entries plus the counters for both budgets and
        /// the last state fingerprint.
        /// </summary>
        private sealed class Trace
        {
            internal readonly int Label;
            internal readonly Entry[] Entries = new Entry[MaximumEvents];
            /// <summary>
            /// Write is the slot the next entry goes into; Count grows to 64 and then stays there
            /// while older entries are overwritten.
            /// </summary>
            internal int Write;
            internal int Count;
            internal int EventsInWindow;
            /// <summary>
            /// Refused events counted since the last admitted line; the number is appended to that
            /// next line and then reset.
            /// </summary>
            internal int Suppressed;
            internal int PriorityInWindow;
            internal double LastSeen;
            internal double NextObservation;
            internal double WindowStart;
            /// <summary>
            /// NaN here makes ResetWindow open a fresh priority window on the first priority event.
            /// WindowStart instead starts at the creation time.
            /// </summary>
            internal double PriorityWindowStart = double.NaN;
            internal string LastSnapshot = "";

            internal Trace(int label, double now)
            {
                Label = label;
                LastSeen = WindowStart = now;
            }
        }

        private sealed class Entry
        {
            internal readonly double Time;
            internal readonly string Name;
            internal readonly string Details;
            internal readonly string Line;

            internal Entry(double time, string name, string details, string line)
            {
                Time = time;
                Name = name;
                Details = details;
                Line = line;
            }
        }

        private readonly Dictionary<int, Trace> traces = new Dictionary<int, Trace>();
        /// <summary>
        /// One sequence across all traces, so seq numbers order lines from different NPCs; Clear
        /// restarts it.
        /// </summary>
        private long sequence;
        private int nextLabel;
        private int sessionEvents;
        /// <summary>
        /// NaN lets the first Record after construction or Clear open the session window.
        /// </summary>
        private double sessionWindowStart = double.NaN;

        internal int CompanionCount
        {
            get
            {
                return traces.Count;
            }
        }

        internal bool BeginObservation(int key, double now, double interval)
        {
            // Rejects a negative or non-finite clock and any interval outside 1..30 seconds, so
            // nothing is observed for such input.
            if (!Finite(now) || !Finite(interval) || interval < 1.0 || interval > 30.0) return false;
            Trace trace = Touch(key, now);
            // A new trace has NextObservation 0, so its first observation always passes.
            if (now < trace.NextObservation) return false;
            trace.NextObservation = now + interval;
            return true;
        }

        internal string Observe(int key, double now, string fingerprint, string details)
        {
            if (!Finite(now)) return null;
            Trace trace = Touch(key, now);
            string snapshot = Clean(fingerprint, 1024);
            // An unchanged fingerprint is not an event: nothing is logged and the suppression
            // count does not grow.
            if (snapshot == trace.LastSnapshot) return null;
            string line = Record(key, now, "state", details);
            // The fingerprint is stored only when the line was admitted. A change that was
            // rate-limited is therefore offered again on the next observation.
            if (line != null) trace.LastSnapshot = snapshot;
            return line;
        }

        internal string Record(int key, double now, string eventName, string details)
        {
            if (!Finite(now)) return null;
            Trace trace = Touch(key, now);
            // Both windows are renewed before the checks, so a call 10 or more seconds after the
            // window start begins with zero counts.
            ResetWindow(now, ref sessionWindowStart, ref sessionEvents);
            ResetWindow(now, ref trace.WindowStart, ref trace.EventsInWindow);
            // For example, the fifth event from one NPC within 10 seconds is refused, as is the
            // seventeenth event across all keys, even if that NPC has budget left.
            if (sessionEvents >= EventsPerSessionWindow ||
                trace.EventsInWindow >= EventsPerCompanionWindow)
            {
                Suppress(trace);
                return null;
            }

            // Admit can still refuse the event as empty or duplicate; the counters grow only for
            // lines actually produced.
            string line = Admit(trace, now, eventName, details);
            if (line != null)
            {
                trace.EventsInWindow++;
                sessionEvents++;
            }
            return line;
        }

        internal string RecordPriority(int key, double now, string eventName, string details)
        {
            if (!Finite(now)) return null;
            Trace trace = Touch(key, now);
            // The priority window is per NPC only; there is no session-wide cap on priority
            // events.
            ResetWindow(now, ref trace.PriorityWindowStart, ref trace.PriorityInWindow);
            if (trace.PriorityInWindow >= PriorityEventsPerCompanionWindow)
            {
                Suppress(trace);
                return null;
            }

            string line = Admit(trace, now, eventName, details);
            if (line != null) trace.PriorityInWindow++;
            return line;
        }

        private string Admit(Trace trace, double now, string eventName, string details)
        {
            string name = Clean(eventName, MaximumEventName);
            // A name that cleans down to nothing is dropped without counting as suppressed.
            if (name.Length == 0) return null;
            string safeDetails = Clean(details, MaximumDetails);
            // Walks from the newest entry backwards and stops at the first one more than 10
            // seconds older than now. An identical name and details within that span are refused.
            for (int offset = 0; offset < trace.Count; offset++)
            {
                // The modular index steps back from Write: with Write 0 and offset 0 it reads slot
                // 63, the newest entry after a wrap.
                Entry previous = trace.Entries[(trace.Write - offset - 1 + MaximumEvents) %
                    MaximumEvents];
                if (now - previous.Time > DuplicateWindow) break;
                // The Time <= now test skips entries stamped later than now, which happens after
                // the clock runs backwards.
                if (previous.Time <= now && previous.Name == name && previous.Details == safeDetails)
                {
                    Suppress(trace);
                    return null;
                }
            }

            string suppressed = trace.Suppressed == 0 ? "" : "; suppressed=" +
                trace.Suppressed.ToString(CultureInfo.InvariantCulture);
            // This gives lines such as "LC_DIAG npc#3 seq=17 t=12.5 state: mode=..." with a ";
            // suppressed=N" suffix when events were refused before it.
            string line = "LC_DIAG npc#" + trace.Label.ToString(CultureInfo.InvariantCulture) +
                " seq=" + (++sequence).ToString(CultureInfo.InvariantCulture) + " t=" +
                now.ToString("F1", CultureInfo.InvariantCulture) + " " + name + ": " +
                safeDetails + suppressed;
            // Once the ring holds 64 entries, this overwrites the oldest one.
            trace.Entries[trace.Write] = new Entry(now, name, safeDetails, line);
            trace.Write = (trace.Write + 1) % MaximumEvents;
            trace.Count = Math.Min(MaximumEvents, trace.Count + 1);
            trace.Suppressed = 0;
            return line;
        }

        internal string[] Dump(int? key = null)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, Trace> item in traces)
            {
                if (key != null && item.Key != key.Value) continue;
                Trace trace = item.Value;
                for (int offset = 0; offset < trace.Count; offset++)
                {
                    // Entries are read oldest first, starting Count slots behind Write; with Count
                    // 64 and Write 10 the first slot read is 10.
                    lines.Add(trace.Entries[(trace.Write - trace.Count + offset +
                        MaximumEvents) % MaximumEvents].Line);
                }
                // Suppressions not yet reported are shown on that trace's last dumped line;
                // nothing is stored.
                if (trace.Suppressed != 0 && trace.Count != 0)
                {
                    lines[lines.Count - 1] += "; pending suppressed=" +
                        trace.Suppressed.ToString(CultureInfo.InvariantCulture);
                }
            }
            return lines.ToArray();
        }

        internal void Clear()
        {
            traces.Clear();
            sequence = 0L;
            // Labels restart at 1, so npc# numbers are only meaningful between clears.
            nextLabel = 0;
            sessionEvents = 0;
            sessionWindowStart = double.NaN;
        }

        private Trace Touch(int key, double now)
        {
            Trace trace;
            if (traces.TryGetValue(key, out trace))
            {
                // The clock went backwards. The observation time, ordinary window and fingerprint
                // are reset here; the priority and session windows reset themselves in ResetWindow
                // because now is earlier than their start.
                if (now < trace.LastSeen)
                {
                    // Scene/time reset: do not trust stale windows or snapshots.
                    trace.NextObservation = 0.0;
                    trace.WindowStart = now;
                    trace.EventsInWindow = 0;
                    trace.LastSnapshot = "";
                }
                trace.LastSeen = now;
                return trace;
            }

            // At 8 traces, the one with the oldest LastSeen is evicted to make room, and its
            // entries go with it. Labels are never reused, so a returning NPC gets a new npc#
            // number.
            if (traces.Count == MaximumCompanions)
            {
                int oldest = 0;
                double oldestTime = double.PositiveInfinity;
                foreach (KeyValuePair<int, Trace> item in traces)
                {
                    if (item.Value.LastSeen < oldestTime)
                    {
                        oldest = item.Key;
                        oldestTime = item.Value.LastSeen;
                    }
                }
                traces.Remove(oldest);
            }
            trace = new Trace(++nextLabel, now);
            traces.Add(key, trace);
            return trace;
        }

        private static void ResetWindow(double now, ref double start, ref int count)
        {
            // A window expires once 10 seconds have passed: with start 3.0, a call at 13.0 resets
            // the count to 0.
            if (!Finite(start) || now < start || now - start >= EventWindow)
            {
                start = now;
                count = 0;
            }
        }

        private static void Suppress(Trace trace)
        {
            // Saturates rather than overflowing into a negative count.
            if (trace.Suppressed < int.MaxValue) trace.Suppressed++;
        }

        internal static bool Finite(double value)
        {
            // Negative values count as not finite too, so a negative clock, health or stamina is
            // rejected.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }

        internal static string Clean(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Only the first 2048 characters are examined, both for redaction and for copying.
            int inputLength = Math.Min(value.Length, 2048);
            string input = value.Substring(0, inputLength);
            // If any path-, URL- or credential-like marker appears, the whole value is replaced by
            // one fixed text instead of being partly copied.
            if (input.IndexOf(":\\", StringComparison.Ordinal) >= 0 ||
                input.IndexOf("://", StringComparison.Ordinal) >= 0 ||
                input.IndexOf("\\\\", StringComparison.Ordinal) >= 0 ||
                input.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                input.IndexOf("api_key", StringComparison.OrdinalIgnoreCase) >= 0 ||
                input.IndexOf("authorization", StringComparison.OrdinalIgnoreCase) >= 0 ||
                input.IndexOf("token=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "[redacted diagnostic payload]";
            }

            StringBuilder clean = new StringBuilder(Math.Min(maximum, inputLength));
            // Copying stops once maximum characters are kept. Runs of control and format
            // characters collapse into one space, and none is added at the start.
            for (int i = 0; i < inputLength && clean.Length < maximum; i++)
            {
                char c = value[i];
                if (char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)
                {
                    if (clean.Length > 0 && clean[clean.Length - 1] != ' ') clean.Append(' ');
                    continue;
                }
                // A surrogate pair is kept only if both halves fit, so truncation never splits one
                // character.
                if (char.IsHighSurrogate(c))
                {
                    // Keep truncation on scalar boundaries; lone surrogates are dropped.
                    if (i + 1 < inputLength && char.IsLowSurrogate(value[i + 1]) &&
                        clean.Length + 2 <= maximum)
                    {
                        clean.Append(c).Append(value[++i]);
                    }
                    continue;
                }
                if (char.IsLowSurrogate(c)) continue;
                clean.Append(c);
            }
            // Trim removes a trailing space left by a collapsed control run, so the result may be
            // shorter than maximum.
            return clean.ToString().Trim();
        }

        internal static string Number(float value)
        {
            if (!Finite(value)) return "invalid";
            // One decimal with the invariant culture: 47.25f gives "47.3" or "47.2" depending on
            // float rounding, and -1 gives "invalid".
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }

        internal static string Bucket(float value)
        {
            if (!Finite(value)) return "invalid";
            // Bucket is the floor of value divided by 5: 47.3 gives 9, 4.9 gives 0, and NaN or
            // negative values give "invalid".
            return Math.Floor(value / 5.0).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A per-category cost probe for the NPC's watching work. Three parts: the
    /// MEASUREMENT (Begin/End with Stopwatch timestamps, nothing allocated), the THROTTLE
    /// (whether a timer widens under load), and the REPORTING (a session journal line
    /// whenever the throttling level changes). The probe and the throttle have their own
    /// settings, so the budget can be measured with throttling switched off.
    /// </summary>
    internal static class PerfProbe
    {
        private static ConfigEntry<bool> enableProbe;
        private static ConfigEntry<bool> enableThrottle;
        private static ConfigEntry<float> frameBudget;
        private static ConfigEntry<float> secondBudget;
        private static bool? runtimeOverride;
        /// <summary>
        /// Cached by Refresh so Begin and ScaleInterval only read a field when the probe is off.
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// The model's LevelChanges value at the last report; End reports only when the model's
        /// count moves past it.
        /// </summary>
        private static long reportedChanges;
        /// <summary>
        /// Replaced with a fresh model whenever the enabled state or any budget setting changes,
        /// which discards its statistics.
        /// </summary>
        private static Altarex.Valheim.LivingCompanion.Core.CompanionPerfBudget
            model = new Altarex.Valheim.LivingCompanion.Core.CompanionPerfBudget();

        internal static bool Enabled { get { return enabled; } }
        internal static Altarex.Valheim.LivingCompanion.Core.CompanionPerfBudget Model { get { return model; } }

        internal static void Initialize(BepInEx.Configuration.ConfigFile config)
        {
            if (config == null) throw new ArgumentNullException("config");
            runtimeOverride = null;
            enableProbe = config.Bind("Diagnostics", "EnablePerfProbe", false,
                "Optional NPC time probe (Stopwatch per category, no allocation). Off by default. Console override lc_perf is temporary. Throttling only works while the probe is on.");
            enableThrottle = config.Bind("Diagnostics", "PerfThrottle", true,
                "While the probe is on, widen the timers of deferrable NPC work (place observer, forage scan, status sampling) only when the measured budget is exceeded. Combat is never throttled.");
            frameBudget = config.Bind("Diagnostics", "PerfFrameBudgetMs", 2f,
                new BepInEx.Configuration.ConfigDescription(
                    "Provisional per-frame NPC time budget in milliseconds, not calibrated on a real system (0.25..50).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.25f, 50f)));
            secondBudget = config.Bind("Diagnostics", "PerfSecondBudgetMs", 60f,
                new BepInEx.Configuration.ConfigDescription(
                    "Provisional per-second NPC time budget in milliseconds, not calibrated on a real system (1..1000).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 1000f)));
            // Any config edit re-runs Refresh, so a change takes effect without calling Initialize
            // again.
            enableProbe.SettingChanged += delegate { Refresh(); };
            enableThrottle.SettingChanged += delegate { Refresh(); };
            frameBudget.SettingChanged += delegate { Refresh(); };
            secondBudget.SettingChanged += delegate { Refresh(); };
            Refresh();
        }

        internal static void SetRuntimeEnabled(bool? value)
        {
            runtimeOverride = value;
            Refresh();
        }

        private static void Refresh()
        {
            // The override wins over EnableProbe. With entries not yet bound, the defaults are 2
            // ms per frame, 60 ms per second and throttling on.
            bool next = runtimeOverride ?? (enableProbe != null && enableProbe.Value);
            var settings = Altarex.Valheim.LivingCompanion.Core.PerfBudgetSettings.Create(
                frameBudget != null ? (double)frameBudget.Value : 2.0,
                secondBudget != null ? (double)secondBudget.Value : 60.0,
                enableThrottle == null || enableThrottle.Value);
            // The model is rebuilt only on a real change, so Refresh calls with identical settings
            // keep the accumulated measurements.
            if (next != enabled || settings.FrameBudgetMs != model.Settings.FrameBudgetMs ||
                settings.SecondBudgetMs != model.Settings.SecondBudgetMs ||
                settings.ThrottleEnabled != model.Settings.ThrottleEnabled)
            {
                model = new Altarex.Valheim.LivingCompanion.Core.CompanionPerfBudget(settings);
                reportedChanges = 0L;
            }
            enabled = next;
        }

        /// <summary>
        /// Stopwatch.GetTimestamp() only when the probe is on; 0 otherwise, which is the
        /// whole of the <c>lc_perf off</c> fast path (one field read, nothing else).
        /// </summary>
        internal static long Begin(Altarex.Valheim.LivingCompanion.Core.PerfCategory category)
        {
            // 0 is the "not measuring" token that End ignores; categories with a byte value of 9
            // or more are never timed.
            if (!enabled || (byte)category >= 9) return 0L;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A genuine timestamp of 0 is shifted to 1 so it cannot be mistaken for the off token.
            return now == 0L ? 1L : now;
        }

        internal static void End(Altarex.Valheim.LivingCompanion.Core.PerfCategory category,
            long token, int actor = 0)
        {
            // If the probe was switched off between Begin and End, the measurement is dropped.
            if (token == 0L || !enabled) return;
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp() - token;
            // Ticks become microseconds through the Stopwatch frequency: 25,000 ticks at
            // 10,000,000 per second give 2,500 µs. A non-positive difference records 0.
            long micros = ticks <= 0L
                ? 0L
                : (long)(ticks * 1000000.0 / System.Diagnostics.Stopwatch.Frequency);
            model.Record(category, UnityEngine.Time.realtimeSinceStartupAsDouble,
                UnityEngine.Time.frameCount, micros, actor);
            if (model.LevelChanges != reportedChanges) ReportLevelChange();
        }

        /// <summary>Multiplies a timer cadence while throttled; the base when off.</summary>
        internal static float ScaleInterval(Altarex.Valheim.LivingCompanion.Core.PerfCategory category,
            float baseInterval)
        {
            if (!enabled) return baseInterval;
            return model.ScaleInterval(category, baseInterval);
        }

        private static void ReportLevelChange()
        {
            // The counter is updated before logging, so a level change is reported at most once
            // even when RecordSession refuses it.
            reportedChanges = model.LevelChanges;
            CompanionDiagnostics.RecordSession("perf-throttle",
                Altarex.Valheim.LivingCompanion.Core.PerfReport.Compact(model,
                    UnityEngine.Time.realtimeSinceStartupAsDouble));
        }

        internal static string Status
        {
            get
            {
                return !enabled
                    ? "perf probe disabled (EnablePerfProbe=false or lc_perf off); nothing is measured or throttled"
                    : "perf probe enabled; " + Altarex.Valheim.LivingCompanion.Core.PerfReport.Headline(model,
                        UnityEngine.Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary><c>lc_perf on|off|config|reset|status</c>.</summary>
        internal static string[] RunCommand(string action)
        {
            switch (action)
            {
                case "on": SetRuntimeEnabled(true); break;
                case "off": SetRuntimeEnabled(false); break;
                // "config" removes the console override, so EnableProbe decides again.
                case "config": SetRuntimeEnabled(null); break;
                case "reset":
                    // Reset clears the model's figures in place, keeping its settings, and resets
                    // the report counter to match.
                    model.Reset();
                    reportedChanges = 0L;
                    break;
                case "status":
                    break;
                default:
                    return new[] { "Usage: lc_perf on|off|config|reset|status" };
            }
            // While disabled, only the status line is returned, even right after a reset.
            if (!enabled) return new[] { Status };
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            JournalSummary(now);
            var report = Altarex.Valheim.LivingCompanion.Core.PerfReport.Lines(model, now);
            // The report grows by one slot for the shared piece scan line.
            Array.Resize(ref report, report.Length + 1);
            // The shared piece scan is not tied to one actor, so its line is appended here.
            report[report.Length - 1] = PieceScanShare.Report();
            return report;
        }

        private static void JournalSummary(double now)
        {
            string line = Altarex.Valheim.LivingCompanion.Core.PerfReport.Compact(model, now);
            bool written = false;
            // The compact summary goes to each loaded companion's trace. If none accepts it
            // because none is loaded, diagnostics are off or budgets are spent, it is written once
            // as a session event.
            List<Character> all = Character.GetAllCharacters();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    CompanionHumanoid companion = all[i] as CompanionHumanoid;
                    // Casting to object gives a plain reference null test, not Unity's
                    // destroyed-object comparison.
                    if ((object)companion != null && CompanionDiagnostics.Record(companion, "perf", line)) written = true;
                }
            }
            if (!written) CompanionDiagnostics.RecordSession("perf", line);
        }
    }

    /// <summary>
    /// Shares scans of nearby pieces inside one open scope. The first request takes one
    /// snapshot of the loaded pieces in a window around its centre, copying their
    /// positions at that time; later requests whose radius lies inside that window
    /// (<see cref="PieceScanRules.Covers"/>) are filtered from the snapshot with the
    /// stock comparison, strict <c>distance &lt; radius</c>, in the snapshot's order.
    /// Requests outside the window get a pass of their own. Without an open scope the
    /// stock method is called directly.
    /// </summary>
    internal static class PieceScanShare
    {
        /// <summary>
        /// Open scopes can nest; the snapshot lives until the outermost scope closes.
        /// </summary>
        private static int depth;
        private static bool have;
        private static Vector3 centre;
        private static float window;
        /// <summary>
        /// snapshot and positions are parallel lists, and index i in one matches index i in the
        /// other.
        /// </summary>
        private static readonly List<Piece> snapshot = new List<Piece>(256);
        private static readonly List<Vector3> positions = new List<Vector3>(256);

        /// <summary>Calls made while a scope is open.</summary>
        internal static long Requests { get; private set; }
        /// <summary>Full scans of the piece registry.</summary>
        internal static long Passes { get; private set; }
        /// <summary>Calls answered from the shared snapshot.</summary>
        internal static long Served { get; private set; }

        internal static bool Active { get { return depth > 0; } }

        internal static Scope Open()
        {
            // Each Open raises the depth; the returned Scope has to be disposed once to lower it
            // again.
            depth++;
            return new Scope();
        }

        private static void Close()
        {
            // A Close at depth 0 changes nothing; only the close that reaches 0 drops the
            // snapshot.
            if (depth > 0) depth--;
            if (depth > 0) return;
            have = false;
            snapshot.Clear();
            positions.Clear();
        }

        /// <summary>
        /// The stock method's contract, falling straight through when no scope is open.
        /// </summary>
        internal static void InRadius(Vector3 p, float radius, List<Piece> into)
        {
            if (depth == 0)
            {
                Piece.GetAllPiecesInRadius(p, radius, into);
                return;
            }
            PieceScanShare.Requests++;
            // The first request in a scope builds the snapshot around its own point. Radius 20
            // gives an 80 m window; radius 100 gives 101 m.
            if (!have)
            {
                snapshot.Clear();
                positions.Clear();
                float grown = PieceScanRules.WindowFor(radius);
                PieceScanShare.Passes++;
                Piece.GetAllPiecesInRadius(p, grown, snapshot);
                // The position at the pass, which later distances are measured against.
                for (int i = 0; i < snapshot.Count; i++) positions.Add(snapshot[i].transform.position);
                centre = p;
                window = grown;
                have = true;
            }
            // The first finite request is always covered by its own window. A later one is served
            // only if offset plus radius is at most window minus 0.5: radius 20 at 10 m from the
            // centre fits in 80 (30 ≤ 79.5), while radius 20 at 70 m does not (90).
            if (!PieceScanRules.Covers(Vector3.Distance(centre, p), radius, window))
            {
                PieceScanShare.Passes++;
                // An uncovered request gets an exact pass that is not cached and does not replace
                // the snapshot.
                Piece.GetAllPiecesInRadius(p, radius, into);
                return;
            }
            PieceScanShare.Served++;
            // Appends into `into` without clearing it, like the stock method.
            for (int i = 0; i < snapshot.Count; i++)
            {
                // Distances use the positions recorded at the snapshot pass, not the pieces'
                // current transforms.
                if (Vector3.Distance(p, positions[i]) < radius) into.Add(snapshot[i]);
            }
        }

        internal static string Report()
        {
            // The counters are never reset, so the figures are cumulative. Saved is requests minus
            // passes, floored at 0: 5 requests answered with 1 pass report 4 saved.
            return "LC_PERF shared piece scan: requests=" + PieceScanShare.Requests.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                + " registry passes=" + PieceScanShare.Passes.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                + " saved=" + System.Math.Max(0L, PieceScanShare.Requests
                    - PieceScanShare.Passes).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " (one pass walks every loaded piece; the chooser's read asks up to 5 times)";
        }

        internal readonly struct Scope : IDisposable
        {
            /// <summary>
            /// Scope holds no state, so each Dispose call, even on a copy, closes one level.
            /// </summary>
            public void Dispose() { PieceScanShare.Close(); }
        }
    }

    /// <summary>The pure conditions of <see cref="PieceScanShare"/>, kept outside Unity.</summary>
    internal static class PieceScanRules
    {
        /// <summary>
        /// The least window size; a first radius above 79 m widens the window to radius plus 1.
        /// </summary>
        internal const float WindowMeters = 80f;
        // Headroom against rounding when the same centre is computed twice.
        internal const float Margin = 0.5f;

        /// <summary>
        /// Unlike DiagnosticJournal.Finite, this accepts negative values; Covers rejects a negative
        /// offset separately.
        /// </summary>
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        internal static float WindowFor(float firstRadius)
        {
            // A NaN or infinite first radius falls back to 80 m; Covers then refuses that request,
            // so it gets its own pass.
            return System.Math.Max(WindowMeters, Finite(firstRadius) ? firstRadius + 1f : WindowMeters);
        }

        /// <summary>
        /// True when a request's whole radius lies inside the snapshot: its distance from
        /// the snapshot's centre plus its radius is at most the window minus the margin.
        /// An infinite radius always misses, so the request gets its own exact pass. NaN
        /// on any side misses for the same reason: a condition that cannot be evaluated
        /// falls back instead of being trusted.
        /// </summary>
        internal static bool Covers(float offset, float radius, float window)
        {
            return Finite(offset) && Finite(window) && !float.IsNaN(radius)
                && !float.IsPositiveInfinity(radius) && offset >= 0f && offset + radius <= window - Margin;
        }
    }
}
