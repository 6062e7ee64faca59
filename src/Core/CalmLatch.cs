/*
 * Debounces a boolean: Apply switches to a new wanted value only once the current one has held for
 * the minimum time, or at once when the call is urgent. A negative, NaN or infinite time skips the
 * latch entirely, returning wanted and leaving all state as it was.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    // A boolean that only flips after it has held its value for a minimum time, unless the
    // change is urgent. A clock that runs backwards starts it over.
    public sealed class CalmLatch
    {
        public const float DefaultHoldSeconds = 0.35f;
        private bool value;
        private bool hasValue;
        private float changedAt = float.NegativeInfinity;
        private float latest = float.NegativeInfinity;

        public int Changes { get; private set; }

        public bool Value { get { return value; } }

        public void Reset()
        {
            hasValue = false;
            changedAt = float.NegativeInfinity;
            latest = float.NegativeInfinity;
            Changes = 0;
        }

        public bool Apply(bool wanted, float now, float minimumHold = DefaultHoldSeconds, bool urgent = false)
        {
            if (!(now >= 0f) || float.IsInfinity(now))
            {
                return wanted;
            }
            // When the time is earlier than the last one seen, the held value is dropped, so the
            // next step adopts wanted outright without counting a change.
            if (now < latest)
            {
                hasValue = false;
                changedAt = float.NegativeInfinity;
            }
            latest = now;
            if (!hasValue)
            {
                hasValue = true;
                value = wanted;
                changedAt = now;
                return value;
            }
            if (wanted == value)
            {
                return value;
            }
            // Example: the value changed at 10.0 with a hold of 0.35. A differing wanted at 10.2
            // is refused, while at 10.4 it flips and Changes becomes 1.
            float hold = float.IsNaN(minimumHold) || minimumHold < 0f ? DefaultHoldSeconds : minimumHold;
            if (urgent || now - changedAt >= hold)
            {
                value = wanted;
                changedAt = now;
                Changes++;
            }
            return value;
        }
    }
}
