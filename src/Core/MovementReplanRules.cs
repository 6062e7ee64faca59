using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // When to consider a fresh route and whether to switch to it. Threshold-based only, per the
    // performance rule: no per-frame A* loop, and a replan never runs while a course is followed
    // happily.
    public static class MovementReplanRules
    {
        public const float MinInterval = 0.5f;
        public const float FailureInterval = 1.0f;
        // While a course is followed and the companion has made no way, the route is re-reasoned
        // after this long even though it has not gone stale: a junction decided too late leaves
        // the companion walking into the wall, standing still and walking again.
        public const float StalledInterval = 0.6f;
        // A course older than this is re-reasoned so a route through a changed valley does not
        // stay committed for the whole stay.
        public const float MaxAge = 6f;
        // How far off the committed road the companion may drift before the road is re-reasoned.
        public const float OffPathLimit = 1.6f;
        // Goal movement past this distance re-reasons the road rather than nudging the end-point.
        public const float GoalMoveFloor = 1.5f;
        public const float GoalMoveFraction = 0.15f;
        // A replacement road is taken only when it is meaningfully shorter, so a near-tie between
        // two equivalent routes does not turn into a steering change every cycle.
        public const float SwitchMargin = 1.0f;
        public const float SwitchFraction = 0.10f;
        // A road ending within this of the new goal is treated as fresh enough not to hard-switch.
        public const float EndToGoalStale = 2.5f;

        // Whether to reason a fresh road this frame, given the facts already collected, including
        // `Stalled` (no horizontal progress while the course is followed).
        public static bool ShouldReplan(in ReplanFacts f)
        {
            float age = f.Now - f.PlannedAt;
            // A NaN or infinite age (for example from an unset PlannedAt) forces a replan.
            if (float.IsNaN(age) || float.IsInfinity(age)) { return true; }
            if (!f.HaveCourse)
            {
                // No road at all: try again soon, bounded by the failure interval so a companion
                // with no route does not reason every cycle.
                return age >= FailureInterval || age < 0f;
            }
            // Negative age means PlannedAt lies after Now, so the plan is treated as invalid.
            if (age < 0f) { return true; }
            // While following a road, re-reasoning runs on its own cadence so the walk is not
            // interrupted, except when the companion is stalled.
            if (f.Stalled)
            {
                // Checked before MinInterval, so a stalled companion re-reasons after 0.6 s rather
                // than 0.5 s. Off-path and goal checks are not reached while stalled.
                return age >= StalledInterval;
            }
            if (age < MinInterval) { return false; }
            if (f.OffPath > OffPathLimit) { return true; }
            // The road ran out but the goal is still out there: the remainder needs routing.
            if (f.PathEnded && f.ToGoal > f.Arrival + 0.8f) { return true; }
            // Example: 20 m remaining tolerates 3 m of goal movement. 5 m remaining uses the 1.5 m
            // floor.
            float tolerance = Math.Max(GoalMoveFloor, f.Remaining * GoalMoveFraction);
            if (f.GoalMoved > tolerance) { return true; }
            // An old plan is re-reasoned only while the goal is still more than arrival + 1 m
            // away.
            return age >= MaxAge && f.ToGoal > f.Arrival + 1.0f;
        }

        // Whether a candidate route should replace the one being followed. Comparing completed
        // route lengths rather than raw node counts keeps a detour from being abandoned unless the
        // fresh route is shorter by a real margin.
        public static bool AcceptNew(float oldRemaining, float oldEndToGoal, bool oldValid,
            float newLength, bool newValid, float turnBackDegrees)
        {
            if (!newValid) { return false; }
            if (!oldValid) { return true; }
            // The old route ends far from the goal it now has: it was decided for a different
            // destination, so switching to the route to the new goal is correct.
            if (oldEndToGoal > EndToGoalStale) { return true; }
            // Otherwise switch only past the near-tie margin; unbounded swapping between two
            // roughly equal routes just changes the steering every cycle.
            float margin = Math.Max(SwitchMargin, oldRemaining * SwitchFraction);
            if (newLength + margin <= oldRemaining) { return true; }
            return false;
        }
    }
}
