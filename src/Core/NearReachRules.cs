using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure classification of one near sample: a clear line is reachable, no full path is
    // sealed, and a full path much longer than the straight distance is a detour.
    public static class NearReachRules
    {
        public const float DetourFactor = 2f;
        public const float DetourSlackMeters = 3f;

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        public static NearReach Classify(bool lineClear, bool fullPathFound, float pathLength,
            float straightDistance)
        {
            // A clear line wins even with no path; a non-finite or negative straight distance is
            // also treated as reachable.
            if (lineClear || !IsFinite(straightDistance) || straightDistance < 0f) return NearReach.Reachable;
            if (!fullPathFound) return NearReach.Sealed;
            // A path was found but its length is unusable, so it is neither confirmed short nor
            // sealed.
            if (!IsFinite(pathLength) || pathLength < 0f) return NearReach.Detour;
            // The slack dominates below 3 m: straight 2 m allows max(4, 5) = 5 m; straight 10 m
            // allows max(20, 13) = 20 m.
            var limit = Math.Max(DetourFactor * straightDistance, straightDistance + DetourSlackMeters);
            return pathLength <= limit ? NearReach.Reachable : NearReach.Detour;
        }
    }
}
