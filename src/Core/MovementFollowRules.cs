/*
 * Pure follow-distance rules for a companion trailing its commander. Hold decides with hysteresis
 * whether the companion stays put, Throttle scales its gait to close on a target gap, and Slot and
 * SingleFileSlot place the follow point behind the commander, pushed further back as the commander
 * speeds up. All methods are static and keep no state; the caller passes the previous hold result
 * back in each frame. Non-finite inputs fall back to conservative values: hold, full throttle, no
 * brake, or a +Z heading.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core {
    public static class MovementFollowRules {
        public const float HoldEnter = 3f;
        public const float HoldExit = 4.5f;
        public const float EnterMargin = 0.5f;
        public const float EarlyExit = 3.6f;
        public const float EarlyExitCommanderSpeed = 1f;
        public const float EarlyExitOpening = 0.5f;
        public const float MaxBrakeMeters = 1f;
        public const float SlotBack = 1.75f;
        public const float SlotSide = 1f;
        public const float SlotBackPerSpeed = 0.12f;
        public const float SlotBackMax = 2.75f;
        public const float SlotReach = 0.8f;
        public const float MovingSpeed = 0.6f;
        public const float MovingOpening = 0.3f;
        public const float MovingStop = 2.2f;
        public const float MovingResume = 2.7f;
        public const float DesiredGap = 3.1f;
        public const float ThrottleGain = 1f;
        public const float MinThrottle = 0.3f;
        private static bool Finite(float v) {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Stopping distance grows by 0.13 m per m/s of closing speed and is capped at 1 m, so 5
        /// m/s gives 0.65 m and 10 m/s gives the cap. A non-positive or non-finite speed means the
        /// companion is not approaching, so there is no brake.
        /// </summary>
        public static float BrakeDistance(float closingSpeed) {
            if (!Finite(closingSpeed) || closingSpeed <= 0f) {
                return 0f;
            }
            return Math.Min(MaxBrakeMeters, closingSpeed * 0.13f);
        }
        /// <summary>
        /// Commander speed plus a proportional term on the gap error, divided by gait speed and
        /// clamped to [0.3, 1]. Example: commander 2 m/s, distance 5 m, gait 4 m/s gives 2 + 1.9 =
        /// 3.9, so throttle 0.975; at 2 m the need is 0.9, and 0.225 rises to the 0.3 floor. A gait
        /// under 0.5 m/s or any non-finite input returns full throttle.
        /// </summary>
        public static float Throttle(float commanderSpeed, float distance, float gaitSpeed) {
            if (!Finite(commanderSpeed) || !Finite(distance) || !Finite(gaitSpeed) || gaitSpeed < 0.5f) {
                return 1f;
            }
            float needed = Math.Max(0f, commanderSpeed) + ThrottleGain * (distance - DesiredGap);
            return Math.Max(MinThrottle, Math.Min(1f, needed / gaitSpeed));
        }
        /// Walking with purpose - above walking pace and opening the gap.
        public static bool CommanderWalksAway(float commanderSpeed, float commanderOpening) {
            return Finite(commanderSpeed) && Finite(commanderOpening)
                && commanderSpeed >= MovingSpeed && commanderOpening >= MovingOpening;
        }
        /// <summary>
        /// Overload that treats the current hold flag as the previous frame's hold as well.
        /// </summary>
        public static bool Hold(bool holding, float commanderDistance, float closingSpeed, float commanderSpeed, float commanderOpening) {
            return Hold(holding, commanderDistance, closingSpeed, commanderSpeed, commanderOpening, holding);
        }

        /// <summary>
        /// Returns true to keep or start holding; a bad or negative distance holds. The
        /// walking-away case is tested before the plain 3 m enter band, so a commander moving off
        /// is judged by its own narrower stop and resume band.
        /// </summary>
        public static bool Hold(bool holding, float commanderDistance,
            float closingSpeed, float commanderSpeed, float commanderOpening, bool prevHold) {
            if (!Finite(commanderDistance) || commanderDistance < 0f) {
                return true;
            }
            // Commander on the move clears its head start but never runs away
            if (CommanderWalksAway(commanderSpeed, commanderOpening)) {
                // While the commander walks away, nothing holds beyond 4.5 m. A hold that is
                // already on continues under 2.7 m, but a new one needs 2.2 m or less, so at 2.5 m
                // an existing hold is kept and none is started.
                return commanderDistance < HoldExit ? (prevHold
                    ? commanderDistance < MovingResume
                    : commanderDistance <= MovingStop) : false;
            }
            if (commanderDistance <= HoldEnter) {
                return true;
            }
            // When not yet holding, the companion enters once distance minus brake distance
            // reaches 2.5 m. For example, at 3.1 m while closing at 5 m/s, 3.1 − 0.65 = 2.45, so
            // it holds.
            if (!holding) {
                return commanderDistance - BrakeDistance(closingSpeed) <= 2.5f;
            }
            // An existing hold lasts through the 3–4.5 m band and ends at 4.5 m. It ends early
            // from 3.6 m if the commander moves at 1 m/s or more and opens the gap at 0.5 or more.
            if (commanderDistance >= HoldExit) {
                return false;
            }
            if (commanderDistance >= EarlyExit && Finite(commanderSpeed)
                && commanderSpeed >= EarlyExitCommanderSpeed
                && Finite(commanderOpening) && commanderOpening >= EarlyExitOpening) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Back offset is 1.75 m plus 0.12 m per m/s of commander speed, capped at 2.75 m. At 5 m/s
        /// it is 2.35 m; from about 8.3 m/s up it is the cap.
        /// </summary>
        public static float BackFor(float commanderSpeed) {
            return Math.Min(SlotBackMax, SlotBack
                + (Finite(commanderSpeed) && commanderSpeed > 0f ? commanderSpeed * SlotBackPerSpeed : 0f));
        }
        /// <summary>
        /// Puts the slot straight behind the commander along the heading; a near-zero heading is
        /// replaced by +Z.
        /// </summary>
        public static void SingleFileSlot(float cmdX, float cmdZ,
            float headingX, float headingZ, float commanderSpeed, out float x, out float z) {
            float length = (float)Math.Sqrt(headingX * headingX + headingZ * headingZ);
            if (length < 0.0001f) {
                headingX = 0f;
                headingZ = 1f;
                length = 1f;
            }
            float back = BackFor(commanderSpeed);
            x = cmdX - headingX / length * back;
            z = cmdZ - headingZ / length * back;
        }

        public static void Slot(float cmdX, float cmdZ,
            float headingX, float headingZ, float commanderSpeed, bool left, out float x, out float z) {
            float length = (float)Math.Sqrt(headingX * headingX + headingZ * headingZ);
            if (length < 0.0001f) {
                headingX = 0f;
                headingZ = 1f;
                length = 1f;
            }
            headingX /= length;
            headingZ /= length;
            // (z, −x) is the right-hand perpendicular of the unit heading. The slot is 1 m to that
            // side, or to the opposite side when left, plus the back offset. Example: heading (0,
            // 1) at speed 0, right side, gives (cmdX + 1, cmdZ − 1.75).
            float xRight = headingZ;
            float zRight = -headingX;
            float side = left ? -1f : 1f;
            float back = BackFor(commanderSpeed);
            x = cmdX - headingX * back + xRight * side;
            z = cmdZ - headingZ * back + zRight * side;
        }
        /// True when the NPC stands in the path of a moving commander, within the look-ahead
        /// distance and the given width of its heading.
        public static bool BlocksLine(float npcX, float npcZ, float cmdX, float cmdZ,
            float velX, float velZ, float width = 0.9f, float lookAhead = 4f) {
            float speed = (float)Math.Sqrt(velX * velX + velZ * velZ);
            // Below 0.4 m/s the commander counts as standing, so nothing blocks its line.
            if (speed < 0.4f) {
                return false;
            }
            float heading = velX / speed;
            float headingZ = velZ / speed;
            // Forward is the projection of the offset onto the unit velocity, and across is the 2D
            // cross product, meaning the perpendicular distance. Example: commander at the origin
            // moving +Z, NPC at (0.5, 2) gives forward 2 and across 0.5, so it blocks.
            float forward = (npcX - cmdX) * heading + (npcZ - cmdZ) * headingZ;
            float across = Math.Abs((npcX - cmdX) * headingZ - (npcZ - cmdZ) * heading);
            return forward > 0f && forward < lookAhead && across < width;
        }
    }
}
