/*
 * Geometry for leaving a pit beside a dungeon door by heading to a point off the straight line
 * from the door to the origin. Axis builds a unit horizontal direction from the door toward the
 * origin, and Lateral and Along project any point onto that frame. Wanted, Finished and Reached
 * then decide when to start, when to stop and when arrival counts. Every input is checked for
 * finiteness, so bad positions yield false or NaN instead of a bogus direction.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DungeonPitExit
    {
        public const float OffAxisMeters = 1.2f;
        public const float ReachMeters = 2;
        public const float ClimbedMeters = 2.65f;
        public const float MaxSeconds = 30;
        public const float StopMeters = 1;
        public const float ArriveMeters = 1.4f;
        public const float LevelBelowMeters = 0.35f;
        public const float MinAxisMeters = 1;
        public const float ProbeMeters = 6;
        public const float ProbeRiseMeters = 1;
        public const float TopMinOverFloor = 2.3f;
        public const float TopMaxOverFloor = 3.4f;

        /// <summary>
        /// The list starts at 10 m and alternates one metre nearer and one metre farther, out to 8
        /// and 12.
        /// </summary>
        public static readonly float[] TopDistances = { 10f, 9f, 11f, 8f, 12f };

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Fails when the door and the origin are under 1 m apart horizontally, so no near-zero
        /// divisor is used. Door (0,0) and origin (3,4) give h = 5 and axis (0.6, 0.8).
        /// </summary>
        public static bool Axis(float doorX, float doorZ, float originX, float originZ,
            out float axisX, out float axisZ)
        {
            axisX = axisZ = 0;
            if (!Finite(doorX) || !Finite(doorZ) || !Finite(originX) || !Finite(originZ))
                return false;
            float dx = originX - doorX;
            float dz = originZ - doorZ;
            float h = (float)Math.Sqrt(dx * dx + dz * dz);
            if (!Finite(h) || h < MinAxisMeters)
                return false;
            axisX = dx / h;
            axisZ = dz / h;
            return true;
        }

        /// <summary>
        /// Returns the signed sideways offset as a 2D cross product. With axis (0.6, 0.8), a point
        /// at (0.8, -0.6) relative to the door is 1 m to the side and 0 m along.
        /// </summary>
        public static float Lateral(float doorX, float doorZ,
            float axisX, float axisZ, float x, float z)
        {
            if (!Finite(doorX) || !Finite(doorZ)
                || !Finite(axisX) || !Finite(axisZ) || !Finite(x) || !Finite(z))
                return float.NaN;
            return (x - doorX) * axisZ - (z - doorZ) * axisX;
        }

        /// <summary>
        /// Returns the signed distance along the axis as a dot product; positive values point
        /// toward the origin.
        /// </summary>
        public static float Along(float doorX, float doorZ,
            float axisX, float axisZ, float x, float z)
        {
            if (!Finite(doorX) || !Finite(doorZ)
                || !Finite(axisX) || !Finite(axisZ) || !Finite(x) || !Finite(z))
                return float.NaN;
            return (x - doorX) * axisX + (z - doorZ) * axisZ;
        }

        public static bool AxisRises(float overFloorAtProbe)
        {
            return Finite(overFloorAtProbe) && overFloorAtProbe >= ProbeRiseMeters;
        }

        public static bool TopAccepted(float overFloor)
        {
            return Finite(overFloor) && overFloor >= TopMinOverFloor
                && overFloor <= TopMaxOverFloor;
        }

        /// <summary>
        /// Starts only while walking home inside the pit, under 2.65 m above the floor, at least
        /// 1.2 m off the axis, and after at least one walker failure or stall.
        /// </summary>
        public static bool Wanted(bool walkingHome, bool inPit, float overFloor,
            float lateral, int walkerFailures, int stalls)
        {
            return walkingHome && inPit && Finite(overFloor) && overFloor < ClimbedMeters
                && Finite(lateral) && Math.Abs(lateral) >= OffAxisMeters
                && (walkerFailures >= 1
                    || stalls >= 1);
        }

        /// <summary>
        /// Finishes after 30 s or on a non-finite clock, once the body is 2.65 m above the floor,
        /// or on arrival.
        /// </summary>
        public static bool Finished(float flatToPoint, float overFloor,
            float pointOverFloor, float secondsActive)
        {
            if (!Finite(secondsActive) || secondsActive > MaxSeconds)
                return true;
            if (Finite(overFloor) && overFloor >= ClimbedMeters)
                return true;
            return Reached(flatToPoint, overFloor, pointOverFloor);
        }

        public static bool Reached(float flatToPoint,
            float overFloor, float pointOverFloor)
        {
            if (!Finite(flatToPoint))
                return false;
            if (!Finite(overFloor) || !Finite(pointOverFloor))
                return flatToPoint <= ArriveMeters;
            // Arrival means within 1.4 m in 3D, or within 2 m flat with the point at most 0.35 m
            // above. A flat 1.8 with 0.2 above fails the sphere but passes the second test.
            float above = pointOverFloor - overFloor;
            bool flat = flatToPoint * flatToPoint
                + above * above <= ArriveMeters * ArriveMeters;
            return flat || flatToPoint <= ReachMeters && above <= LevelBelowMeters;
        }
    }
}
