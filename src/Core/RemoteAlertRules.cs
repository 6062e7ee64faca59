using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct RemoteAlertEvent
    {
        public RemoteAlertKind Kind { get; }
        public string Source { get; }
        public string Detail { get; }
        public int Variant { get; }                      /* ore vs altar / storm vs night */
        public bool HasPosition { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public RemoteAlertEvent(RemoteAlertKind kind, string source, string detail = "", int variant = 0, bool hasPosition = false,
            float x = 0, float y = 0, float z = 0)
        { Kind = kind; Source = source ?? ""; Detail = detail ?? ""; Variant = variant; HasPosition = hasPosition; X = x; Y = y; Z = z; }
    }
    public readonly struct RemoteAlert
    {
        public RemoteAlertEvent Event { get; }
        public double QueuedAt { get; }
        public RemoteAlert(RemoteAlertEvent e, double queuedAt) { Event = e; QueuedAt = queuedAt; }
    }

    /// <summary>The pure radio judge. Priority is a claim about what the player can USE in a second
    /// (2026-05-31): Critical = usable only while alive, Important = needs your hands,
    /// Info = worth a note, never a fight.</summary>
    public static class RemoteAlertRules
    {
        public const int QueueCapacity = 6;              /* per limiter */
        public const double MinGapSeconds = 3.0;         /* screen readability floor, both levels */
        public const double MaxAgeSeconds = 90.0;        /* a stale report carries no new fact */
        /// <summary>
        /// The limiter treats a smaller priority value as more urgent, in both eviction and
        /// selection.
        /// </summary>
        public static RemoteAlertPriority PriorityOf(RemoteAlertKind kind) => kind switch
        {
            RemoteAlertKind.Downed or RemoteAlertKind.UnderAttack or RemoteAlertKind.BaseThreat => RemoteAlertPriority.Critical,
            RemoteAlertKind.InventoryFull or RemoteAlertKind.ToolBroken or RemoteAlertKind.OutOfFood or RemoteAlertKind.Stuck => RemoteAlertPriority.Important,
            _ => RemoteAlertPriority.Info,
        };
        public static double CooldownSeconds(RemoteAlertKind kind) => kind switch
        {
            RemoteAlertKind.Downed => 120, RemoteAlertKind.UnderAttack => 45, RemoteAlertKind.InventoryFull => 300,
            RemoteAlertKind.ToolBroken => 300, RemoteAlertKind.OutOfFood => 300, RemoteAlertKind.Stuck => 180,
            RemoteAlertKind.BaseThreat => 120, RemoteAlertKind.TaskDone => 20, RemoteAlertKind.RareFind => 30,
            RemoteAlertKind.Shelter => 600, _ => 600,
        };
        /// <summary>Live rung lookup — never a captured RemoteAlertLevel.</summary>
        public static bool Allows(RemoteAlertLevel level, RemoteAlertKind kind)
            => level == RemoteAlertLevel.All || (level == RemoteAlertLevel.Important && PriorityOf(kind) != RemoteAlertPriority.Info);
        /// <summary>
        /// A nonzero variant selects ore or storm; the sensors send 1 only when Shelter is 2.
        /// Unknown kinds reuse the stuck text.
        /// </summary>
        public static string TextKey(RemoteAlertKind kind, int variant) => kind switch
        {
            RemoteAlertKind.Downed => "alert.downed", RemoteAlertKind.UnderAttack => "alert.attacked",
            RemoteAlertKind.InventoryFull => "alert.inventory_full", RemoteAlertKind.ToolBroken => "alert.tool_broken",
            RemoteAlertKind.OutOfFood => "alert.out_of_food", RemoteAlertKind.Stuck => "alert.stuck",
            RemoteAlertKind.BaseThreat => "alert.base_threat", RemoteAlertKind.TaskDone => "alert.task_done",
            RemoteAlertKind.RareFind => variant != 0 ? "alert.rare.ore" : "alert.rare.boss_altar",
            RemoteAlertKind.Shelter => variant != 0 ? "alert.shelter.storm" : "alert.shelter.night",
            _ => "alert.stuck",
        };
        /// <summary>"Off"/"Important"/"All" → level. False on an unknown word.</summary>
        public static bool TryParseLevel(string text, out RemoteAlertLevel level)
        {
            // On a false return the level is still Important.
            level = RemoteAlertLevel.Important;
            // Null becomes empty, and surrounding whitespace is ignored.
            string w = (text ?? "").Trim();
            if (string.Equals(w, "Off", StringComparison.OrdinalIgnoreCase)) { level = RemoteAlertLevel.Off; return true; }
            if (string.Equals(w, "Important", StringComparison.OrdinalIgnoreCase)) { level = RemoteAlertLevel.Important; return true; }
            if (string.Equals(w, "All", StringComparison.OrdinalIgnoreCase)) { level = RemoteAlertLevel.All; return true; }
            return false;
        }

        /// <summary>Legacy amount view: 0 Off, 1 Important, ≥2 All.</summary>
        public static RemoteAlertLevel FromAmount(int amount) => amount <= 0 ? RemoteAlertLevel.Off : amount == 1 ? RemoteAlertLevel.Important : RemoteAlertLevel.All;
    }

    /// <summary>Per-(source,kind) cooldown + a bounded queue + an absolute screen-pacing floor. The FIRST
    /// condition instance is shown at once; repeats WHILE it persists are what the identity cooldown
    /// silences. A later DISTINCT instance (different key or detail) appends to the bounded row.</summary>
    public sealed class RemoteAlertLimiter
    {
        public const int CooldownCapacity = 64;          /* bound the identity map under long-run churn */
        public const int CriticalReserve = 8;            /* fresh death/stall identities outrank stale clutter */
        readonly List<RemoteAlert> queue = new List<RemoteAlert>();
        readonly Dictionary<string, Stamp> lastAccepted = new Dictionary<string, Stamp>(StringComparer.Ordinal);
        double lastShown = double.NegativeInfinity;
        public int Dropped { get; private set; }
        public int Count => queue.Count;
        /// <summary>Total alerts shown (all instances).</summary>
        public int Shown { get; private set; }
        readonly struct Stamp
        {
            internal readonly double At, Seconds;
            internal Stamp(double at, double seconds) { At = at; Seconds = seconds; }
        }

        /// <summary>
        /// Detail is not part of the key, so events differing only in detail share one cooldown and
        /// one queue row.
        /// </summary>
        static string KeyOf(RemoteAlertEvent e) => e.Source + "|" + ((byte)e.Kind);
        public RemoteAlertOffer Offer(RemoteAlertEvent e, double now, RemoteAlertLevel level)
        {
            if (!RemoteAlertRules.Allows(level, e.Kind)) return RemoteAlertOffer.Off;
            string key = KeyOf(e);
            bool needsNewIdentitySlot = !lastAccepted.TryGetValue(key, out Stamp old);
            // A cooldown holds only for At <= now < At + Seconds; a clock that went backwards ends
            // it.
            if (!needsNewIdentitySlot && now - old.At < old.Seconds && now >= old.At) return RemoteAlertOffer.Cooldown;
            /* PB11-CR1: the released-condition instance starts its normal cooldown first; its bounded
             * identity index is reused only later, never while its old queue row is still active. */
            if (needsNewIdentitySlot && !MakeRoomForIdentity(e, now)) { Dropped++; return RemoteAlertOffer.DroppedLowPriority; }
            // Reached only after the cooldown lapsed: the queued row for this key is overwritten
            // in place with the new event and time, and the cooldown restarts, so the queue does
            // not grow.
            for (int i = 0; i < queue.Count; i++) if (KeyOf(queue[i].Event) == key) { queue[i] = new RemoteAlert(e, now); lastAccepted[key] = new Stamp(now, RemoteAlertRules.CooldownSeconds(e.Kind)); return RemoteAlertOffer.Replaced; }
            if (queue.Count >= RemoteAlertRules.QueueCapacity)
            {
                // The worst row has the largest priority value, with the oldest breaking ties.
                int worst = 0;
                for (int i = 1; i < queue.Count; i++)
                {
                    var pi = RemoteAlertRules.PriorityOf(queue[i].Event.Kind);
                    var pw = RemoteAlertRules.PriorityOf(queue[worst].Event.Kind);
                    if (pi > pw || (pi == pw && queue[i].QueuedAt < queue[worst].QueuedAt)) worst = i;
                }
                // If even the worst row is more urgent, the newcomer is dropped unstamped and may
                // be offered again. Equal priority evicts the oldest row.
                if (RemoteAlertRules.PriorityOf(queue[worst].Event.Kind) < RemoteAlertRules.PriorityOf(e.Kind)) { Dropped++; return RemoteAlertOffer.DroppedLowPriority; }
                queue.RemoveAt(worst); Dropped++;
            }
            queue.Add(new RemoteAlert(e, now));
            lastAccepted[key] = new Stamp(now, RemoteAlertRules.CooldownSeconds(e.Kind));
            return RemoteAlertOffer.Accepted;
        }
        /// <summary>Next alert by (priority, then queue time); stale ones are discarded and counted,
        /// the gap floor leaves the queue intact.</summary>
        public bool TryNext(double now, out RemoteAlert alert)
        {
            alert = default;
            // Walks backwards so RemoveAt does not skip rows. Anything older than 90 s is
            // discarded and counted.
            for (int i = queue.Count - 1; i >= 0; i--) if (now - queue[i].QueuedAt > RemoteAlertRules.MaxAgeSeconds) { queue.RemoveAt(i); Dropped++; }
            // Checked after the stale sweep, so waiting on the 3 s gap still ages rows out.
            // lastShown starts at negative infinity, so the first alert shows at once.
            if (queue.Count == 0 || now - lastShown < RemoteAlertRules.MinGapSeconds) return false;
            int best = 0;
            for (int i = 1; i < queue.Count; i++)
            {
                var pi = RemoteAlertRules.PriorityOf(queue[i].Event.Kind);
                var pb = RemoteAlertRules.PriorityOf(queue[best].Event.Kind);
                // Most urgent first, oldest first within a priority.
                if (pi < pb || (pi == pb && queue[i].QueuedAt < queue[best].QueuedAt)) best = i;
            }
            alert = queue[best];
            queue.RemoveAt(best);
            lastShown = now;
            Shown++;
            return true;
        }
        /// <summary>
        /// Dropped and Shown are kept.
        /// </summary>
        public void Clear() { queue.Clear(); lastAccepted.Clear(); lastShown = double.NegativeInfinity; }

        bool MakeRoomForIdentity(RemoteAlertEvent e, double now)
        {
            bool critical = RemoteAlertRules.PriorityOf(e.Kind) == RemoteAlertPriority.Critical;
            // Non-critical kinds stop at 56 identities, leaving 8 slots only critical kinds can
            // take.
            int cap = critical ? CooldownCapacity : CooldownCapacity - CriticalReserve;
            if (lastAccepted.Count < cap) return true;
            var expired = new List<string>();
            foreach (var pair in lastAccepted)
                if (now - pair.Value.At >= pair.Value.Seconds || now < pair.Value.At) expired.Add(pair.Key);
            foreach (var key in expired) lastAccepted.Remove(key);
            if (lastAccepted.Count < cap) return true;
            if (!critical) return false;
            // A critical kind that still finds no room evicts the oldest stamp, even one still
            // cooling down.
            string oldest = ""; double oldestAt = double.PositiveInfinity;
            foreach (var pair in lastAccepted) if (pair.Value.At < oldestAt) { oldestAt = pair.Value.At; oldest = pair.Key; }
            lastAccepted.Remove(oldest);
            return true;
        }
    }

    /// <summary>The real-sensor edge machine (PB-1). Conditions are STATES: the first true tick offers one
    /// instance and latches; re-offers happen ONLY after the condition has been false for RearmSeconds
    /// (10 s hysteresis defeats threshold flicker). The limiter's cooldown is then a second, longer ring.</summary>
    public sealed class RemoteAlertSensors
    {
        public const double RearmSeconds = 10.0;                /* false this long → may offer again */
        public const float DownedBelow = 0.20f;                 /* at or below → downed */
        public const float DownedRecoveredAbove = 0.50f;        /* a latched Downed holds until health reaches this */
        public const float AttackedBelow = 0.50f;               /* "Attacked" only while under real pressure */
        readonly string source;
        /// <summary>
        /// Indexed by the kind's numeric value, so every polled kind must stay below 16.
        /// </summary>
        readonly bool[] active = new bool[16];                  // indexed by (byte)kind
        readonly double[] clearSince = new double[16];          // NaN = not currently pending clear
        public RemoteAlertSensors(string source)
        { this.source = source ?? ""; for (int i = 0; i < clearSince.Length; i++) clearSince[i] = double.NaN; }

        /// <summary>
        /// Offers once on the rising edge. Re-arming needs the condition false for 10 s in a row,
        /// since any true tick clears the timer. If false at t=0 and still false at t=10, the next
        /// true tick offers again.
        /// </summary>
        bool Edge(RemoteAlertKind kind, bool condition, double now)
        {
            int i = (int)kind;
            if (condition)
            {
                clearSince[i] = double.NaN;
                if (active[i]) return false;                    /* latched until hysteresis re-arms */
                active[i] = true;
                return true;                                     /* first true instance: the ONE offer */
            }
            if (!active[i]) return false;
            if (double.IsNaN(clearSince[i])) clearSince[i] = now;
            else if (now - clearSince[i] >= RearmSeconds) { active[i] = false; clearSince[i] = double.NaN; }
            return false;
        }

        /// <summary>
        /// Returns a fresh list each call; the events are candidates for the limiter.
        /// </summary>
        public System.Collections.Generic.List<RemoteAlertEvent> Poll(in RemoteAlertFacts f, double now)
        {
            var outEvents = new System.Collections.Generic.List<RemoteAlertEvent>();
            // Death clears every latch, so the next life alerts afresh.
            if (!f.Alive) { Reset(); return outEvents; }
            bool invalidHealth = float.IsNaN(f.HealthFraction) || float.IsInfinity(f.HealthFraction);
            // Non-finite health counts as full, and both health alerts are forced off.
            float h = invalidHealth ? 1f : Math.Min(1f, Math.Max(0f, f.HealthFraction));
            // Downed latches at 0.20 or below and holds until 0.50. For example 0.18 latches, 0.40
            // still holds, and 0.50 starts the clear timer.
            bool downedCondition = !invalidHealth && (h <= DownedBelow || (active[(int)RemoteAlertKind.Downed] && h < DownedRecoveredAbove));
            // For example 0.184 gives "18".
            int hpPct = (int)Math.Round(h * 100f);
            if (Edge(RemoteAlertKind.Downed, downedCondition, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.Downed, source, hpPct.ToString()));
            /* Attacked: recently damaged and below AttackedBelow, never together with Downed. */
            bool attacked = !invalidHealth && f.DamagedRecently && h < AttackedBelow && !downedCondition;
            // Excluded across the whole latched Downed band, up to 0.50.
            if (Edge(RemoteAlertKind.UnderAttack, attacked, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.UnderAttack, source, hpPct.ToString()));
            if (Edge(RemoteAlertKind.InventoryFull, f.InventoryFull, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.InventoryFull, source));
            if (Edge(RemoteAlertKind.ToolBroken, !string.IsNullOrEmpty(f.BrokenTool), now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.ToolBroken, source, f.BrokenTool ?? ""));
            if (Edge(RemoteAlertKind.OutOfFood, f.OutOfFood, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.OutOfFood, source));
            if (Edge(RemoteAlertKind.Stuck, f.Stuck, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.Stuck, source, f.StuckDetail ?? ""));
            if (Edge(RemoteAlertKind.BaseThreat, f.BaseThreat, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.BaseThreat, source, f.ThreatDetail ?? ""));
            /* PB5-CR2: Shelter rearm belongs to the real condition only. */
            if (Edge(RemoteAlertKind.Shelter, f.Shelter > 0, now))
                outEvents.Add(new RemoteAlertEvent(RemoteAlertKind.Shelter, source, "", f.Shelter == 2 ? 1 : 0));
            return outEvents;
        }
        public void Reset()
        { for (int i = 0; i < active.Length; i++) { active[i] = false; clearSince[i] = double.NaN; } }
        /// <summary>Test/seam view of the pending bit.</summary>
        public bool IsActive(RemoteAlertKind kind) => active[(int)kind];
    }
}
