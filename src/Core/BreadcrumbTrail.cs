using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where the commander has actually walked: a short ring of points at least four metres
    /// apart, kept for as long as the follow lasts. A lost companion can walk back along it
    /// instead of running at a wall.
    /// </summary>
    public sealed class BreadcrumbTrail
    {
        /// <summary>
        /// When the ring is full the oldest crumb is dropped to make room.
        /// </summary>
        public const int Capacity = 48;
        /// <summary>Only genuinely new ground is remembered: below this, add is a no-op.</summary>
        public const float Spacing = 4f;
        /// <summary>Where an older crumb is within this range, the new point closes a loop
        /// onto ground the trail already remembers.</summary>
        public const float LoopRadius = 2.5f;
        /// <summary>Beyond this the trail has nothing near enough to lead back along.</summary>
        public const float ReachRadius = 14f;

        public int Count { get; private set; }

        /// <summary>
        /// Only Count is reset; later adds overwrite the old slots.
        /// </summary>
        public void Clear() => Count = 0;

        /// <summary>
        /// Valid indices are 0 (oldest) through Count - 1 (newest).
        /// </summary>
        public float X(int i) => xs[i];
        public float Z(int i) => zs[i];

        /// <summary>Remembers one ground point. Returns false for a repeat or a bad number.
        /// A point that would close the trail into a loop discards the crumbs after the older
        /// crumb that marks that ground instead of inserting.</summary>
        public bool Add(float x, float z)
        {
            if (Single.IsNaN(x) || Single.IsNaN(z) || Single.IsInfinity(x) || Single.IsInfinity(z))
                return false;

            // Spacing is tested against the newest crumb only.
            if (Count > 0 && MovementPathRules.Distance2(xs[Count - 1], zs[Count - 1], x, z) < Spacing)
                return false;

            // Scan from the oldest: keep the older crumb that already marks this ground and
            // retire everything after it.
            for (int oldestLoop = 0; oldestLoop < Count - 1; oldestLoop++)
            {
                // The scan stops before the newest crumb, which the spacing check already covered.
                // The oldest match wins, so a loop trims as much as it can: with ten crumbs and
                // the point near crumb 3, Count becomes 4 and the point itself is not stored.
                if (MovementPathRules.Distance2(xs[oldestLoop], zs[oldestLoop], x, z) < LoopRadius)
                {
                    Count = oldestLoop + 1;
                    return true;
                }
            }

            if (Count == Capacity)
            {
                // Every crumb shifts down one index, so an index a caller held now names the next
                // newer crumb.
                Array.Copy(xs, 1, xs, 0, Capacity - 1);
                Array.Copy(zs, 1, zs, 0, Capacity - 1);
                Count--;
            }
            xs[Count] = x;
            zs[Count] = z;
            Count++;
            return true;
        }

        /// <summary>The point to walk towards on the way back along the crumb trail. It is the
        /// crumb nearest to <paramref name="x"/>,<paramref name="z"/>, or the one just behind it
        /// once the nearest has been reached. There is none when no crumb is in reach or the
        /// nearest is the oldest.</summary>
        public bool NextBack(float x, float z, out float wx, out float wz)
        {
            // The outputs are 0 whenever this returns false and mean nothing then.
            wx = wz = 0f;
            int nearest = -1;
            float best = Single.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                float d = MovementPathRules.Distance2(xs[i], zs[i], x, z);
                // The strict comparison means the older crumb wins a tie.
                if (d < best) { best = d; nearest = i; }
            }
            // The oldest crumb has nothing behind it, so reaching it ends the way back.
            if (nearest < 0 || best > ReachRadius || nearest == 0) return false;
            // Once the nearest crumb is actually reached, step straight to the one behind it
            // rather than standing on it.
            int pick = best < 1.5f ? nearest - 1 : nearest;
            if (pick < 0) return false;
            wx = xs[pick];
            wz = zs[pick];
            return true;
        }

        private readonly float[] xs = new float[Capacity];
        private readonly float[] zs = new float[Capacity];
    }


    /// <summary>
    /// Notices a companion sweeping along a wall. It moves for a whole window, yet gains
    /// almost nothing on its goal.
    /// </summary>
    public sealed class WallSweepDetector
    {
        public const float WindowSeconds = 2.2f;
        public const float MinTravel = 1.2f;
        public const float MinExtent = 0.8f;
        public const float MinGain = 0.5f;
        public const float NewTargetMeters = 1.5f;

        public int Detections { get; private set; }
        public int NewTargets { get; private set; }

        /// <summary>
        /// Below zero means no window is open; the next moving tick opens one.
        /// </summary>
        float windowStart = -1f;
        float startDistance;
        float travel;
        float lastX, lastZ;
        float startX, startZ;
        float extent;
        bool goalKnown;
        float goalX, goalZ;

        public void Reset()
        {
            // Detections and NewTargets keep counting across resets.
            windowStart = -1f;
            travel = 0f;
            goalKnown = false;
        }

        /// <summary>
        /// Sees a new goal for what it is: the target moved. Repeated asks only refresh it.
        /// Returns true and restarts the window when the goal moved more than
        /// <see cref="NewTargetMeters"/>.
        /// </summary>
        public bool Retarget(float x, float z)
        {
            if (Single.IsNaN(x) || Single.IsNaN(z) || Single.IsInfinity(x) || Single.IsInfinity(z))
                return false;

            // The first goal is only recorded, so it never counts as a move.
            bool moved = goalKnown && MovementPathRules.Distance2(goalX, goalZ, x, z) > NewTargetMeters;
            goalX = x;
            goalZ = z;
            goalKnown = true;
            if (!moved)
                return false;
            windowStart = -1f;
            travel = 0f;
            NewTargets++;
            return true;
        }

        /// <summary>
        /// Observes one tick. Returns true on the tick a window completes as a detection. That
        /// happens when the companion travelled and spread enough in the window but gained less
        /// than <see cref="MinGain"/> on its goal.
        /// </summary>
        public bool Observe(float now, float x, float z, float distanceToGoal, bool moving)
        {
            if (Single.IsNaN(now) || Single.IsNaN(x) || Single.IsNaN(z) ||
                Single.IsNaN(distanceToGoal) || Single.IsInfinity(distanceToGoal))
                return false;

            // Stopping closes the window, so a pause never counts towards a sweep.
            if (!moving)
            {
                windowStart = -1f;
                return false;
            }

            if (windowStart < 0f)
            {
                windowStart = now;
                startDistance = distanceToGoal;
                travel = 0f;
                extent = 0f;
                startX = lastX = x;
                startZ = lastZ = z;
                return false;
            }

            // Travel sums the path tick by tick, and extent is the farthest reach from the
            // window's start. Both must be large for a detection, so jitter in place never counts.
            travel += MovementPathRules.Distance2(lastX, lastZ, x, z);
            lastX = x;
            lastZ = z;
            extent = Math.Max(extent, MovementPathRules.Distance2(startX, startZ, x, z));

            if (now - windowStart < WindowSeconds)
                return false;

            // Example: travel 2.0, extent 1.0, and the goal going from 10 to 9.7 (a gain of 0.3)
            // is a detection.
            bool issue = travel >= MinTravel && extent >= MinExtent
                && startDistance - distanceToGoal < MinGain;
            // The window reopens on this tick whether or not it fired, so detections come at most
            // once per 2.2 s of unbroken movement.
            windowStart = now;
            startDistance = distanceToGoal;
            travel = 0f;
            extent = 0f;
            startX = x;
            startZ = z;
            if (issue)
                Detections++;
            return issue;
        }
    }

    /// <summary>
    /// Bounded doorway routing. It answers three questions: whether the direct ground route
    /// crosses a door's plane, whether a door's rise is walkable, and when an unanswered goal
    /// check is owed a fresh probe.
    /// </summary>
    public static class DoorRouteRules
    {
        public const float ProbeIntervalSeconds = 0.75f;
        public const float ReachIntervalSeconds = 1.5f;

        public const float MaxFloorRiseMeters = 3f;

        public const float MinGoalDistance = 2.5f;

        public const float MaxGoalFromRoute = 15f;

        /// <summary>Half the width of a doorway line: a crossing farther along the plane than
        /// this misses the door.</summary>
        public const float LineHalfWidth = 1.4f;

        public const float LineSearchMeters = 8f;

        static bool Finite(float v)
            => !Single.IsNaN(v) && !Single.IsInfinity(v);

        /// <summary>Whether the door is within reach in height, by its center or its floor.</summary>
        public static bool RiseOk(float doorCenterY, float doorFloorY, float npcY)
            => !Finite(doorCenterY) || !Finite(doorFloorY) || !Finite(npcY)
                ? false
                : System.Math.Abs(doorCenterY - npcY) <= MinGoalDistance || System.Math.Abs(doorFloorY - npcY) <= MaxFloorRiseMeters;

        /// <summary>Whether a direct route walks through a doorway plane. It must approach from
        /// the companion's side and continue past to the commander's side. The method also says
        /// where across the plane the route crosses. <paramref name="npcPlane"/> and
        /// <paramref name="goalPlane"/> are each end's signed metres off the plane;
        /// <paramref name="npcLateral"/> and <paramref name="goalLateral"/> are each end's signed
        /// metres along it. The plane's center is the origin of both.</summary>
        public static bool LineCrossesDoor(float npcPlane, float npcLateral,
            float goalPlane, float goalLateral, out float crossLateral)
        {
            crossLateral = 0f;
            if (!Finite(npcPlane) || !Finite(npcLateral)
                || !Finite(goalPlane) || !Finite(goalLateral))
                return false;
            // Approaching from the same side as the companion, arriving clearly the other side.
            if (!(npcPlane > 0.02f) || !(goalPlane < -0.02f))
                return false;
            // Where the walk meets the plane, expressed along it.
            float fraction = npcPlane / (npcPlane - goalPlane);
            crossLateral = npcLateral + fraction * (goalLateral - npcLateral);
            return Math.Abs(crossLateral) <= LineHalfWidth;
        }

        /// <summary>Whether an unanswered goal check is owed a fresh probe this tick.</summary>
        public static bool ShouldProbe(bool crossingActive, float distanceToGoal,
            bool goalReachable, bool sweeping, float sinceProbe)
            => !crossingActive
                && Finite(distanceToGoal) && Finite(sinceProbe)
                && distanceToGoal >= MinGoalDistance
                && sinceProbe >= ProbeIntervalSeconds
                && (!goalReachable || sweeping);
    }
}
