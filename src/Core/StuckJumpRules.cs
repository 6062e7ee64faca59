/*
 * Helpers for escaping a stuck spot by jumping. AngleDegrees cycles retry directions through 0°,
 * +30° and −30°. Rotate turns a unit direction by such an angle. TurnHeading picks the base
 * direction from the path course ahead. MovementReport is a plain tally of a movement run, with
 * ratios derived from its totals.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core {
    public static class StuckJumpRules {
        public const int MaxTries = 3;
        public const float Seconds = 1.4f;
        public const float TurnSearchMeters = 6f;
        public const float FallbackMeters = 2.5f;
        public static float AngleDegrees(int index) {
            // The double modulo keeps negative indices in 0..2, so −1 maps to 2 and gives −30°.
            switch (((index % 3) + 3) % 3) {
                case 1: return 30f;
                case 2: return -30f;
                default: return 0f;
            }
        }

        /// A heading onto the first real turn ahead (up to 6 m), so a corner is taken by jumping
        /// toward the turn instead of forward into the wall. False when there is none to use.
        public static bool TurnHeading(PathCourse course, float px, float pz,
            out float dx, out float dz) {
            dx = dz = 0f;
            if (course == null || !course.Valid) {
                return false;
            }
            float walked = 0f;
            float prevX = px;
            float prevZ = pz;
            float fallbackX = 0f;
            float fallbackZ = 0f;
            bool sawFallback = false;
            // Walks the remaining course points, adding up distance starting from the NPC's
            // position.
            for (int i = course.Next; i < course.Count; i++) {
                float x = course.X(i);
                float z = course.Z(i);
                float step = MovementPathRules.Distance2(prevX, prevZ, x, z);
                walked += step;
                // The first point past the fallback distance is kept in case no turn is found
                if (!sawFallback && walked >= StuckJumpRules.FallbackMeters) {
                    fallbackX = x;
                    fallbackZ = z;
                    sawFallback = true;
                }
                // A point is a turn when the incoming and outgoing segments differ by 38° or more.
                // It is tested only after more than 0.4 m walked and within 6 m, and the heading
                // points from the NPC straight at that corner.
                if (i + 1 < course.Count && walked > 0.4f) {
                    float nx = course.X(i + 1);
                    float nz = course.Z(i + 1);
                    float inHeading = MovementHeadingRules.Angle(x - prevX, z - prevZ);
                    float outHeading = MovementHeadingRules.Angle(nx - x, nz - z);
                    if (Math.Abs(MovementHeadingRules.Delta(inHeading, outHeading)) >= 38f
                        && walked <= StuckJumpRules.TurnSearchMeters) {
                        return Unit(x - px, z - pz, out dx, out dz);
                    }
                }
                // Stops searching once past 6 m; the fallback point or the course end is then
                // used.
                if (walked > StuckJumpRules.TurnSearchMeters) {
                    break;
                }
                prevX = x;
                prevZ = z;
            }
            // The fallback is the first point at 2.5 m or more of walked distance.
            if (sawFallback) {
                return Unit(fallbackX - px, fallbackZ - pz, out dx, out dz);
            }
            // No turn near: aim at the course end
            return Unit(course.EndX - px, course.EndZ - pz, out dx, out dz);
        }
        private static bool Unit(float x, float z, out float ux, out float uz) {
            float length = (float)Math.Sqrt(x * x + z * z);
            // Vectors of 0.05 m or shorter, or with a NaN or infinite length, yield no heading and
            // return false.
            if (!(length > 0.05f) || float.IsInfinity(length)) {
                ux = uz = 0f;
                return false;
            }
            ux = x / length;
            uz = z / length;
            return true;
        }
        public static void Rotate(float ux, float uz, float degrees, out float rx, out float rz) {
            // Standard 2D rotation in the x–z plane; (1, 0) rotated by 30° gives about (0.866,
            // 0.5).
            double a = degrees * Math.PI / 180.0;
            double cos = Math.Cos(a);
            double sin = Math.Sin(a);
            rx = (float)(ux * cos - uz * sin);
            rz = (float)(ux * sin + uz * cos);
        }
    }
    /// Plain-data evidence that a live run actually reached and held the commander's side.
    public struct MovementReport {
        public int Samples;
        public float Seconds;
        public float Travelled;
        public float Straight;
        public float MaxStep;
        public float MaxSpeed;
        public float MaxStepSeconds;
        public float MinStamina;
        public float MaxStaminaSeen;
        public float StartStamina;
        public float RunSeconds;
        public float FarSeconds;
        public float FarRunSeconds;
        public float NearStillSeconds;
        public float NearStillRunSeconds;
        public int RunSegments;
        public int RunStarts;
        public int Reversals;
        public int StopStarts;
        public int HeadingFlips;
        public float StuckSeconds;
        public float LongestStuck;
        public float MinCommanderDistance;
        public float FinalCommanderDistance;
        public float FirstHoldSeconds;
        public float HoldBandMin;
        public float HoldBandMax;
        public float HoldBandSeconds;
        public float HoldBandPath;
        public float SwimSeconds;
        public bool Teleported;
        public float PathEfficiency {
            get {
                // Travelled distance over straight-line distance, or 1 when the straight distance
                // is 0.5 m or less; 12 m travelled over 10 m straight gives 1.2.
                return !(Straight > 0.5f) ? 1f : Travelled / Straight;
            }
        }
        public float FarRunFraction {
            get {
                // Each fraction is 0 when its time base is 0.01 s or less, avoiding division by
                // zero or NaN.
                return !(FarSeconds > 0.01f) ? 0f : FarRunSeconds / FarSeconds;
            }
        }
        public float NearRunFraction {
            get {
                return !(NearStillSeconds > 0.01f) ? 0f : NearStillRunSeconds / NearStillSeconds;
            }
        }
        public float HeadingFlipsPerSecondInBand {
            get {
                // Needs at least 0.5 s in the hold band before reporting a flip rate.
                return !(HoldBandSeconds > 0.5f) ? 0f : HeadingFlips / HoldBandSeconds;
            }
        }
    }
}
