/*
 * Stateless height and distance checks for choosing a stand near a dungeon door and for deciding
 * whether a short drop, a near-level step or a window step toward it may be taken. Each method
 * only compares its arguments with the constants here. DungeonRules.EvaluateCross reuses
 * StandArrive and StandBelowMeters, and DungeonStairRules reuses StandBelowMeters.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DungeonApproachRules
    {
        public const float StandBelowMeters = 2.5f;
        public const float StandAboveMeters = 0.8f;
        public const float DropMinMeters = 1;
        public const float StandArrive = 1.6f;
        public const float DropMaxMeters = 3;
        public const float DropFlatReach = 2.5f;
        public const float DropTargetReach = 1;

        /// <summary>
        /// Adds a twentieth of the route length to the flat gap, so a stand 2 m from the door
        /// reached by a 20 m route scores 2 + 1 = 3.
        /// </summary>
        public static float StandScore(float flatLastToDoor, float routeLength)
        {
            return flatLastToDoor + 0.05f * routeLength;
        }

        /// <summary>
        /// Accepts a floor from 2.5 m below the door to 0.8 m above it. With the door at 11, a
        /// floor at 9 passes and one at 12 fails, and NaN or infinite inputs fail.
        /// </summary>
        public static bool StandAccepted(float floorY, float doorY)
        {
            float acrossElevation = floorY - doorY;
            return !float.IsNaN(acrossElevation) && !float.IsInfinity(acrossElevation)
                && acrossElevation <= StandAboveMeters && acrossElevation >= -StandBelowMeters;
        }

        public static readonly float[] StandRadii = { 1, 1.4f, 2, 3, 4, 5.5f };

        public const float StandSearchSeconds = 2;
        public const float HostileMeters = 8;
        public const float WetMeters = 0.2f;
        public const float FloorBelowMeters = 0.5f;
        public const float FloorWalkReach = 6;

        public static bool HostileBlocks(float distanceToDoor, float distanceToBody)
        {
            return distanceToDoor <= HostileMeters || distanceToBody <= HostileMeters;
        }

        public static bool Wet(float liquidLevel, float groundY)
        {
            return !float.IsNaN(liquidLevel) && !float.IsNaN(groundY)
                && liquidLevel > groundY + WetMeters;
        }

        /// <summary>
        /// Applies only when the door can't be reached on foot. The fall must be over 1 m and at
        /// most 3 m, from within 2.5 m of the door, with the target within 1 m. A NaN fall fails
        /// every comparison.
        /// </summary>
        public static bool DropStep(bool reachableOnFoot, bool landingOk, float fall,
            float flatToDoor, float targetFlatToDoor)
        {
            return !reachableOnFoot && landingOk
                && fall > DropMinMeters && fall <= DropMaxMeters
                && flatToDoor <= DropFlatReach && targetFlatToDoor <= DropTargetReach;
        }

        /// <summary>
        /// Works like DropStep for near-level moves: the fall may range from -0.5 m to 1 m, and the
        /// start may be up to 6 m from the door.
        /// </summary>
        public static bool FloorStep(bool reachableOnFoot, bool landingOk, float fall,
            float flatToDoor, float targetFlatToDoor)
        {
            return !reachableOnFoot && landingOk
                && !float.IsNaN(fall) && fall >= -FloorBelowMeters && fall <= 1f
                && flatToDoor <= FloorWalkReach && targetFlatToDoor <= DropTargetReach;
        }

        /// <summary>
        /// Applies the StandAccepted height band to here versus the pivot, with the 6 m and 1 m
        /// reaches of FloorStep.
        /// </summary>
        public static bool WindowStep(bool reachableOnFoot, float hereY, float pivotY,
            float flatToDoor, float targetFlatToDoor)
        {
            float acrossElevation = hereY - pivotY;
            return !reachableOnFoot && !float.IsNaN(acrossElevation)
                && !float.IsInfinity(acrossElevation)
                && acrossElevation <= StandAboveMeters && acrossElevation >= -StandBelowMeters
                && flatToDoor <= FloorWalkReach && targetFlatToDoor <= DropTargetReach;
        }

        public static bool RouteEndsAtDoor(float lastCornerY, float doorY)
        {
            return StandAccepted(lastCornerY, doorY);
        }
    }
}
