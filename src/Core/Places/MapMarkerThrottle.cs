/*
 * Two small gates for the sync loop, both fed the caller's current time in seconds.
 * MapMarkerThrottle accepts a sync only when at least MinimumSyncSeconds have passed since the
 * last accepted one. MapMarkerAnnouncer turns newly found dangers into at most one message per 20
 * seconds. It remembers announced keys in insertion order, so the oldest are forgotten once more
 * than 256 are held, and a forgotten danger can be announced again.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// Gate that allows at most one map sync per <see cref="MapMarkerRules.MinimumSyncSeconds"/>.
    /// </summary>
    public sealed class MapMarkerThrottle
    {
        /// <summary>
        /// Negative infinity lets the first TryBegin succeed at any clock value, including 0 or
        /// negative times.
        /// </summary>
        private double nextAt = double.NegativeInfinity;

        public bool TryBegin(double nowSeconds)
        {
            // A call accepted at 10.0 sets the next allowed start to 11.0. A call at 10.6 returns
            // false and leaves that time unchanged.
            if (nowSeconds < nextAt)
            {
                return false;
            }

            nextAt = nowSeconds + MapMarkerRules.MinimumSyncSeconds;
            return true;
        }

        public void Reset()
        {
            // After this, the next TryBegin succeeds at once.
            nextAt = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// New dangers, announced at most once per cooldown; the remembered keys have a
    /// hard upper bound.
    /// </summary>
    public sealed class MapMarkerAnnouncer
    {
        public const double MinimumIntervalSeconds = 20;
        public const int MaximumAnnounced = 256;

        private readonly System.Collections.Generic.HashSet<string> announced =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The queue records the same keys as the set in insertion order, so trimming removes the
        /// oldest key first.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> order =
            new System.Collections.Generic.Queue<string>();
        /// <summary>
        /// Negative infinity means the first call with fresh dangers is never on cooldown.
        /// </summary>
        private double lastAt = double.NegativeInfinity;

        public int Count => announced.Count;

        private void Remember(string key)
        {
            // A duplicate returns early and is never enqueued twice, which keeps the queue and the
            // set the same size.
            if (!announced.Add(key))
            {
                return;
            }

            order.Enqueue(key);
            // Adding a 257th key removes the oldest one.
            while (announced.Count > MaximumAnnounced && order.Count > 0)
            {
                announced.Remove(order.Dequeue());
            }
        }

        /// <summary>Empty text means "say nothing".</summary>
        public string Next(
            System.Collections.Generic.IReadOnlyList<MapMarker> newDangers,
            float fromX,
            float fromZ,
            double nowSeconds,
            System.Func<string, string, string, string> translate)
        {
            if (newDangers == null || newDangers.Count == 0)
            {
                return "";
            }

            System.Collections.Generic.List<MapMarker> fresh = new System.Collections.Generic.List<MapMarker>();
            foreach (MapMarker marker in newDangers)
            {
                if (marker.IsDanger && !announced.Contains(marker.Key))
                {
                    fresh.Add(marker);
                }
            }

            if (fresh.Count == 0)
            {
                return "";
            }

            // The cooldown is checked only after filtering. While on cooldown, fresh dangers are
            // not remembered, so a later call offers them again.
            if (nowSeconds - lastAt < MinimumIntervalSeconds)
            {
                return "";
            }

            foreach (MapMarker marker in fresh)
            {
                Remember(marker.Key);
            }

            lastAt = nowSeconds;
            // Several fresh dangers give one counted message. A single danger is described
            // relative to fromX and fromZ.
            return fresh.Count > 1
                ? MapMarkerTexts.DangersFoundMany(fresh.Count, translate)
                : MapMarkerTexts.DangerFound(fresh[0], fromX, fromZ, translate);
        }

        /// <summary>Marks a danger known without announcing it.</summary>
        public void MarkKnown(MapMarker marker)
        {
            // Keys recorded this way count toward the 256-key bound just like announced ones.
            if (marker != null)
            {
                Remember(marker.Key);
            }
        }
    }
}
