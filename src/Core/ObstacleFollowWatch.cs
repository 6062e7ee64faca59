using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // "The first deed is to follow": a player can walk the companion to a side of the wall
    // the route never reaches. When the goal has stayed unreachable, far enough and without
    // progress for UnreachableSeconds, the watch lets the goal move to the player.
    public sealed class ObstacleFollowWatch
    {
        public const float MinDistance = 6f;                 // nearer than this only a sealed near goal is watched
        public const float UnreachableSeconds = 3f;
        public const float StallSeconds = 3f;                // no progress this long while watching
        public const float ProgressMeters = 0.75f;           // closer than the best mark = progress
        public const float RepeatSeconds = 4f;               // rate limit between returned goals
        public const float MaxLevelDifference = 6f;          // a tower or a roof is not "another side"

        // Level limit for a sealed near goal.
        public const float NearMaxLevelDifference = 1.5f;

        /// <summary>
        /// A negative mark means "not watching", so now must be non-negative or the watch re-arms
        /// every frame and never fires.
        /// </summary>
        private float unreachableSince = -1f;
        private float bestDistance;
        private float bestAt;
        private float nextAt = -1f;

        public bool Watching => unreachableSince >= 0f;

        public float UnreachableFor(float now)
        {
            return unreachableSince < 0f ? 0f : Math.Max(0f, now - unreachableSince);
        }

        public void Reset()
        {
            unreachableSince = -1f;
            bestDistance = 0f;
            bestAt = 0f;
            nextAt = -1f;
        }

        /// <summary>Feed one frame. Returns true when the caller may move the goal to the
        /// player point. The watch resets when not eligible, when a full path exists, when
        /// the goal is nearer than MinDistance (unless the near goal is sealed) or lies on
        /// another level.</summary>
        public bool Observe(float now, bool eligible, float horizontalDistance, float levelDifference,
            bool fullPath, bool nearSealed = false)
        {
            if (float.IsNaN(now) || float.IsNaN(horizontalDistance) || float.IsNaN(levelDifference))
            {
                Reset();
                return false;
            }
            // && binds tighter than ||: the near-distance reset applies only when the near goal is
            // not sealed.
            if (!eligible || fullPath || horizontalDistance < MinDistance && !nearSealed
                || Math.Abs(levelDifference) > MaxLevelDifference)
            {
                Reset();
                return false;
            }
            // A sealed near goal gets the tighter level limit.
            if (nearSealed && horizontalDistance < MinDistance
                && Math.Abs(levelDifference) > NearMaxLevelDifference)
            {
                Reset();
                return false;
            }
            if (unreachableSince < 0f)
            {
                // The first watched frame also seeds the best mark, so it counts as the latest
                // progress.
                unreachableSince = now;
                bestDistance = horizontalDistance;
                bestAt = now;
            }
            // Progress needs more than 0.75 m of gain on the best mark: from 10 m, 9.3 m is not
            // progress, 9.2 m is.
            if (horizontalDistance < bestDistance - ProgressMeters)
            {
                bestDistance = horizontalDistance;
                bestAt = now;
            }
            // All three must hold. Watch armed at 0 s at 10 m, 9 m reached at 2 s: the earliest
            // true is at 5 s, the next no sooner than 9 s.
            if (now - unreachableSince < UnreachableSeconds
                || now - bestAt < StallSeconds || now < nextAt)
                return false;
            // The rate limit lives only while watching; any Reset clears it.
            nextAt = now + RepeatSeconds;
            return true;
        }
    }
}
