using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Keeps a walk inside the area the game simulates around its reference point: the square of
    /// zones (64 m each) within the near simulation distance of the reference zone. A target too
    /// near the edge is pulled back along the walk to where the margin still holds, or the walk is
    /// held when the body itself already stands at the edge and the target leads further out.
    /// </summary>
    public static class ActiveAreaLeash
    {
        public const float ZoneSize = 64f;
        /// <summary>Metres kept from the area's edge on an ordinary walk.</summary>
        public const float EdgeMargin = 14f;
        /// <summary>Metres kept on a walk to a chosen place (a hunt's or a boss fight's stand).</summary>
        public const float PlaceMargin = 8f;
        /// <summary>A shortened walk of less than this is held instead.</summary>
        public const float MinimumStep = 1f;

        private static int Zone(float v) => (int)Math.Floor((v + ZoneSize / 2f) / ZoneSize);

        /// <summary>
        /// Metres from a point to the edge of the simulated square, positive inside, negative
        /// outside; NaN when any input is not a number.
        /// </summary>
        public static float Clearance(float refX, float refZ, int near, bool classic, float x, float z)
        {
            if (!Finite(refX) || !Finite(refZ) || !Finite(x) || !Finite(z)) return float.NaN;
            int n = Math.Max(0, near);
            float half = ZoneSize / 2f;
            float minX = (Zone(refX) - n) * ZoneSize - half, maxX = (Zone(refX) + n) * ZoneSize + half;
            float minZ = (Zone(refZ) - n) * ZoneSize - half, maxZ = (Zone(refZ) + n) * ZoneSize + half;
            return Math.Min(Math.Min(x - minX, maxX - x), Math.Min(z - minZ, maxZ - z));
        }

        public static AreaLeashAnswer Decide(float refX, float refZ, int near, bool classic,
            float selfX, float selfZ, float targetX, float targetZ, bool placeWalk)
        {
            float required = placeWalk ? PlaceMargin : EdgeMargin;
            float self = Clearance(refX, refZ, near, classic, selfX, selfZ);
            float target = Clearance(refX, refZ, near, classic, targetX, targetZ);
            var answer = new AreaLeashAnswer { Kind = AreaLeashKind.Free, X = targetX, Z = targetZ,
                SelfClearance = self, TargetClearance = target, Required = required };
            if (float.IsNaN(self) || float.IsNaN(target) || target >= required) return answer;
            // At the edge already: a walk further out is held, one inward goes on.
            if (self < required)
            {
                if (target <= self) answer.Kind = AreaLeashKind.Hold;
                return answer;
            }
            // The clearance falls off linearly along the walk, so the last point that keeps the
            // margin is found by halving.
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) / 2f;
                float c = Clearance(refX, refZ, near, classic, selfX + (targetX - selfX) * mid, selfZ + (targetZ - selfZ) * mid);
                if (c >= required) lo = mid; else hi = mid;
            }
            answer.X = selfX + (targetX - selfX) * lo;
            answer.Z = selfZ + (targetZ - selfZ) * lo;
            float step = (float)Math.Sqrt((answer.X - selfX) * (answer.X - selfX) + (answer.Z - selfZ) * (answer.Z - selfZ));
            answer.Kind = step < MinimumStep ? AreaLeashKind.Hold : AreaLeashKind.Clamped;
            return answer;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
