/*
 * Rate-limits scout requests per phase key. Callers ask Evaluate whether a request may go now,
 * then call NoteRequested once it is made. A request is refused during the cooldown after the last
 * noted one, and once cap requests have been noted for the same key within one window. A window
 * opens at the first request noted for a key and restarts when the key changes or the window
 * elapses. Reset returns to the unused state.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class HuntScoutBudget
    {
        public const int MaximumCap = 10;
        public const int DefaultCap = 3;
        public const double DefaultCooldownSeconds = 120.0;
        public const double DefaultWindowSeconds = 1800.0;

        readonly int cap;
        readonly double cooldown;
        readonly double window;
        int count;
        string key = "";
        double windowStart = double.NegativeInfinity;
        double lastAt = double.NegativeInfinity;

        public HuntScoutBudget(int cap = DefaultCap, double cooldownSeconds = DefaultCooldownSeconds,
            double windowSeconds = DefaultWindowSeconds) {
            if (cap < 1 || cap > MaximumCap) throw new ArgumentOutOfRangeException("cap");
            if (double.IsNaN(cooldownSeconds) || double.IsInfinity(cooldownSeconds) ||
                cooldownSeconds < 0 || cooldownSeconds > 3600)
                throw new ArgumentOutOfRangeException("cooldownSeconds");
            // The window may not be shorter than the cooldown.
            if (double.IsNaN(windowSeconds) || double.IsInfinity(windowSeconds) ||
                windowSeconds < cooldownSeconds || windowSeconds > 86400)
                throw new ArgumentOutOfRangeException("windowSeconds");
            this.cap = cap;
            cooldown = cooldownSeconds;
            window = windowSeconds;
        }
        public int Cap => cap;
        public double CooldownSeconds => cooldown;

        public static string KeyOf(string creature, string item) {
            return creature + "|" + item;
        }

        public string Key => key;
        public int Count => count;

        public HuntScoutRefusal Evaluate(string phaseKey, double now) {
            if (string.IsNullOrEmpty(phaseKey) || double.IsNaN(now) || double.IsInfinity(now) ||
                now < 0)
                return HuntScoutRefusal.BadRequest;
            // The cooldown spans all keys, because lastAt is kept when the key changes. Example:
            // cooldown 120 and last note at 1000; Evaluate at 1100 gives Cooldown, at 1120 it
            // passes this check.
            if (!double.IsNegativeInfinity(lastAt) && now - lastAt < cooldown)
                return HuntScoutRefusal.Cooldown;
            // With the defaults and a window opened at 0, a third note makes count 3, so a request
            // at 1700 gives CapReached. At 1800 the window has elapsed and the request passes.
            if (SameWindow(phaseKey, now) && count >= cap) return HuntScoutRefusal.CapReached;
            return HuntScoutRefusal.None;
        }

        public void NoteRequested(string phaseKey, double now) {
            if (string.IsNullOrEmpty(phaseKey) || double.IsNaN(now) || double.IsInfinity(now) ||
                now < 0)
                return;
            // A new key or an elapsed window starts a fresh window counted from this request.
            if (!SameWindow(phaseKey, now)) { key = phaseKey; count = 0; windowStart = now; }
            if (count < int.MaxValue) count++;
            lastAt = now;
        }

        public void Reset() {
            key = "";
            count = 0;
            windowStart = lastAt = double.NegativeInfinity;
        }

        bool SameWindow(string phaseKey, double now) {
            // The now >= windowStart test makes a clock that steps back start a new window.
            return count > 0 && string.Equals(key, phaseKey, StringComparison.Ordinal) &&
                now - windowStart < window && now >= windowStart;
        }
    }
}
