using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Cornering policy and path steering, kept free of the game so every threshold can be exercised
    // from a plain list of road points. The Pathfinding package decides whether a computed path is
    // sound; this decides how a companion moves along one.
    public static class MovementPathRules
    {
        public const float SharpCornerDegrees = 38f;
        public const float JogCornerRadius = 0.6f;
        public const float RunCornerRadius = 1.1f;
        public const float WalkCornerRadius = 0.4f;
        public const float JogLookAhead = 1.6f;
        public const float RunLookAhead = 2.8f;
        public const float WalkLookAhead = 1.0f;
        // Seconds of braking at the current speed added to the stop distance for the arrival
        // radius, so the native damped approach still lands on it.
        public const float BrakeSeconds = 0.13f;
        public const float MinArrival = 0.35f;
        // A probe row counts as "straight on" when the probed points ahead of the companion all
        // stand over walkable ground with no drop between them.
        public const int StraightOnSamples = 2;
        public const float StraightOnStep = 0.75f;
        public const float StraightOnDropSafe = 1.0f;
        public const float StraightOnWade = 0.45f;

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public static float CornerRadius(MovementGait gait)
        {
            switch (gait)
            {
                case MovementGait.Run: return RunCornerRadius;
                case MovementGait.Jog: return JogCornerRadius;
                default: return WalkCornerRadius;
            }
        }

        public static float LookAhead(MovementGait gait)
        {
            switch (gait)
            {
                case MovementGait.Run: return RunLookAhead;
                case MovementGait.Jog: return JogLookAhead;
                default: return WalkLookAhead;
            }
        }

        // Hand the movement over early enough that the rigidbody still has the stop distance to
        // cover before the hold band. The extra allowance grows with speed and is capped at 1.2 m.
        public static float ArrivalRadius(float stopDistance, float speed)
        {
            // Example: stop 0.5 m at 4 m/s gives 0.5 + 0.52 = 1.02 m. At 12 m/s the braking part
            // caps at 1.2 m, giving 1.7 m. Zero or invalid inputs give the 0.35 m floor.
            float stop = Finite(stopDistance) && stopDistance > 0f ? stopDistance : 0f;
            float brake = Finite(speed) && speed > 0f
                ? Math.Min(1.2f, speed * BrakeSeconds)
                : 0f;
            return Math.Max(MinArrival, stop + brake);
        }

        public static float Distance2(float ax, float az, float bx, float bz)
        {
            float dx = bx - ax;
            float dz = bz - az;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // |angle| between the incoming and outgoing segment, in degrees. 0 is straight through,
        // 180 is a U-turn.
        public static float TurnAngle(float ax, float az, float bx, float bz, float cx, float cz)
        {
            float ix = bx - ax;
            float iz = bz - az;
            float ox = cx - bx;
            float oz = cz - bz;
            float incoming = (float)Math.Sqrt(ix * ix + iz * iz);
            float outgoing = (float)Math.Sqrt(ox * ox + oz * oz);
            // A zero-length segment on either side reads as straight through (0 degrees).
            if (incoming < 0.0001f || outgoing < 0.0001f) { return 0f; }
            float dot = (ix * ox + iz * oz) / (incoming * outgoing);
            // Rounding can push the cosine slightly past ±1, where Acos would return NaN.
            dot = Math.Max(-1f, Math.Min(1f, dot));
            return (float)(Math.Acos(dot) * 180.0 / Math.PI);
        }

        public static float RemainingLength(PathCourse course, float px, float pz)
        {
            if (course == null || !course.Valid) { return 0f; }
            // Measured from the companion to Next, then along every later segment. For example, 2
            // m to Next plus segments of 3 m and 4 m gives 9 m.
            float length = Distance2(px, pz, course.X(course.Next), course.Z(course.Next));
            for (int i = course.Next; i + 1 < course.Count; i++)
            {
                length += Distance2(course.X(i), course.Z(i), course.X(i + 1), course.Z(i + 1));
            }
            return length;
        }

        // Advance past every waypoint the companion has effectively reached and return the
        // direction toward a look-ahead point on the remaining course.
        public static SteerResult Steer(PathCourse course, float px, float pz, MovementGait gait,
            float stopDistance, float speed)
        {
            SteerResult result;
            result = default(SteerResult);
            if (course == null || course.Count == 0 || !Finite(px) || !Finite(pz))
            {
                result.Done = true;
                result.PathEnded = true;
                return result;
            }

            float cornerRadius = CornerRadius(gait);

            // Advance waypoints the companion has effectively reached. A waypoint counts as reached
            // when the companion is within a corner radius of it, or when it has projected onto the
            // segment beyond it; the projection test is what keeps a sparse drawn corner from being
            // walked back across.
            while (course.Next < course.Count)
            {
                int n = course.Next;
                float distWp = Distance2(px, pz, course.X(n), course.Z(n));
                // The last waypoint is never advanced past here; only the arrival radius below can
                // finish the course.
                if (n == course.Count - 1) { break; }

                bool inRadius = distWp < cornerRadius;
                bool roomAhead = false;
                if (n + 1 < course.Count)
                {
                    float fx = course.X(n + 1) - course.X(n);
                    float fz = course.Z(n + 1) - course.Z(n);
                    float flen = (float)Math.Sqrt(fx * fx + fz * fz);
                    if (flen > 0.001f)
                    {
                        float proj = ((px - course.X(n)) * fx + (pz - course.Z(n)) * fz) / flen;
                        // A corner whose turn exceeds SharpCornerDegrees stays planned until the
                        // companion is close to it, even with room to project onto the segment
                        // beyond: an early projection leaves the stance inside the turn.
                        bool hasTurn = n > 0 && TurnAngle(
                            course.X(n - 1), course.Z(n - 1), course.X(n), course.Z(n),
                            course.X(n + 1), course.Z(n + 1)) > SharpCornerDegrees;
                        // Projection must pass 0.05 m beyond the waypoint. The first waypoint is
                        // skipped on projection alone. Other gentle corners need distance under
                        // max(2.2 × radius, 1.6 m): 1.6 m at jog, 2.42 m at run.
                        roomAhead = proj > 0.05f
                            && (n == 0 || (hasTurn
                                ? distWp < cornerRadius * 2.2f
                                : distWp < Math.Max(cornerRadius * 2.2f, JogLookAhead)));
                    }
                }
                if (!(inRadius || roomAhead)) { break; }
                course.Next++;
            }

            // The loop never moves Next beyond the last index, so this is reached only when Next
            // was already out of range on entry.
            if (course.Next >= course.Count)
            {
                result.Done = true;
                result.PathEnded = true;
                return result;
            }

            int target = course.Next;
            float endX = course.EndX;
            float endZ = course.EndZ;
            float toEnd = Distance2(px, pz, endX, endZ);
            float arrival = ArrivalRadius(stopDistance, speed);
            result.Remaining = RemainingLength(course, px, pz);
            result.DistanceToCorner = Distance2(px, pz, course.X(target), course.Z(target));

            // Done is reported only on the final waypoint. Being inside the arrival radius of an
            // earlier one does not finish the course.
            if (target == course.Count - 1 && toEnd <= arrival)
            {
                result.Done = true;
                result.Remaining = toEnd;
                return result;
            }

            // Distance from the committed segment, for the too-far-off-path signal the orchestrator
            // uses. The segment is the last two committed waypoints.
            result.OffPath = target > 0
                ? DistanceToSegment(px, pz, course.X(target - 1), course.Z(target - 1),
                    course.X(target), course.Z(target))
                : 0f;

            // Commit to a waypoint that opens up beyond the one being approached when it is close
            // and the path really bends there. A bend counts once its turn angle clears
            // SharpCornerDegrees: waypoints at a 5 m stride zigzag around the detour line and their
            // individual junctions stay under that. Following a zigzag node that has not opened up
            // keeps the stance inside the turn, and the native 0.35 m stop then overshoots the
            // node and parks the companion past the corner.
            float look = LookAhead(gait);
            float sx = px;
            float sz = pz;
            float aheadTurn = 0f;
            // Walks the look-ahead distance along the course. Example: look 1.6 m with the target
            // 1.0 m away gives an aim point 0.6 m along the next segment.
            for (int i = target; i < course.Count; i++)
            {
                float wx = course.X(i);
                float wz = course.Z(i);
                float d = Distance2(sx, sz, wx, wz);
                // A corner is the junction this waypoint stands in only when its inbound and
                // outbound segments diverge above the threshold; the committed waypoint is measured
                // from the companion, the rest from the junction they were reached through.
                float turn = i > 0 && i + 1 < course.Count
                    ? TurnAngle(i == target ? px : course.X(i - 1), i == target ? pz : course.Z(i - 1),
                        wx, wz, course.X(i + 1), course.Z(i + 1))
                    : 0f;
                bool sharpHere = turn > SharpCornerDegrees;
                // Only bends beyond the committed waypoint feed TurnAhead. A sharp target still
                // stops the walk but is not reported.
                if (sharpHere && i > target) { aheadTurn = Math.Max(aheadTurn, turn); }
                if (d >= look || sharpHere)
                {
                    // At a bend whose turn angle is past the sharp threshold, or on top of the
                    // waypoint: aim at the waypoint itself.
                    if (sharpHere || d < 0.0001f)
                    {
                        sx = wx;
                        sz = wz;
                        break;
                    }
                    // f places the aim point exactly the remaining look-ahead distance along this
                    // segment.
                    float f = look / d;
                    sx = sx + (wx - sx) * f;
                    sz = sz + (wz - sz) * f;
                    break;
                }
                look -= d;
                sx = wx;
                sz = wz;
                // If the course ends before the look-ahead is used up, the aim point is the last
                // waypoint.
                if (i + 1 >= course.Count) { break; }
            }

            float dx = sx - px;
            float dz = sz - pz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.0001f)
            {
                // The companion is essentially on the aim point: hand it to the next committed
                // waypoint rather than reporting a dead end.
                dx = course.X(target) - px;
                dz = course.Z(target) - pz;
                len = (float)Math.Sqrt(dx * dx + dz * dz);
                sx = course.X(target);
                sz = course.Z(target);
            }
            if (len < 0.0001f)
            {
                // With a zero direction and the target not last, Done stays false and DirX/DirZ
                // stay 0. The caller sees no heading this frame.
                result.Done = target == course.Count - 1;
                return result;
            }

            result.DirX = dx / len;
            result.DirZ = dz / len;
            result.TargetX = sx;
            result.TargetZ = sz;
            result.TurnAhead = aheadTurn;
            return result;
        }

        public static float DistanceToSegment(float px, float pz, float ax, float az, float bx, float bz)
        {
            float sx = bx - ax;
            float sz = bz - az;
            float len2 = sx * sx + sz * sz;
            // A zero-length segment measures the distance to its single point.
            if (len2 < 0.000001f) { return Distance2(px, pz, ax, az); }
            float t = ((px - ax) * sx + (pz - az) * sz) / len2;
            t = Math.Max(0f, Math.Min(1f, t));
            return Distance2(px, pz, ax + sx * t, az + sz * t);
        }

        // All probed grounds finite, each no more than StraightOnDropSafe below the one before it
        // (starting from the companion's feet), and wadeable, so a row that clears walkability and
        // depth still cannot straddle a ledge.
        public static bool StraightOnSafe(float feetY, float[] groundY, float[] liquidDepth, int count)
        {
            if (!Finite(feetY) || groundY == null || liquidDepth == null
                || count < 1 || count > groundY.Length || count > liquidDepth.Length) { return false; }
            float prev = feetY;
            for (int i = 0; i < count; i++)
            {
                float g = groundY[i];
                float d = liquidDepth[i];
                if (!Finite(g) || !Finite(d)) { return false; }
                // Only drops are limited; rises pass. Example: feet at 10, ground at 9.2 then 8.0
                // fails on the second step (a 1.2 m drop).
                if (prev - g > StraightOnDropSafe) { return false; }
                if (d > StraightOnWade) { return false; }
                prev = g;
            }
            return true;
        }

        // A run into a turn of 70 degrees or more that is closer than 3 m drops to a jog; any
        // other gait, a gentler turn, or a corner with room to brake keeps its gait.
        public static MovementGait GaitForTurn(MovementGait gait, float distanceToCorner,
            float turnDegrees)
        {
            // Exactly 70 degrees already counts as sharp here, and exactly 3 m counts as having
            // room.
            if (gait != MovementGait.Run || turnDegrees < 70f) { return gait; }
            if (distanceToCorner >= 3f) { return gait; }
            return MovementGait.Jog;
        }
    }
}
