/*
 * Jump planning on plain numbers. FlightTime, TakeoffSpeedUp and Reach model a ballistic native
 * jump. Plan checks a stream crossing against that reach, and EntryJumpAllowed decides whether to
 * jump down into swimmable water. Both run their checks in order and stop at the first failure,
 * which Plan names in its verdict.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core {
    public static class MovementJumpRules {
        public const float MinJumpDepth = 1.0f;
        public const float MaxStreamWidth = 4.0f;
        public const float ReachSafety = 0.7f;
        public const float LandingMargin = 0.5f;
        public const float MinRunUp = 2f;
        public const float MinRunSpeed = 2.5f;
        public const float StaminaReserveFraction = 0.20f;
        public const float EntryMaxDrop = 1.0f;
        public const float TopDepthForJump = 2.2f;
        public const float LandTolerance = 0.35f;
        public const float FarDropLimit = 1.0f;
        public static bool Finite(float v) {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    // Time to fall dy metres with an initial upward speed, by the parabola y = vUp*t - g*t^2/2.
    public static float FlightTime(float vUp, float gravity, float dy) {
        // Takes the later root of the parabola, t = (v + √(v² − 2g·dy)) / g, where a positive dy
        // is a landing above the takeoff. Example: v = 8, g = 20, dy = 1 gives disc 24 and t ≈
        // 0.645 s. A landing above the apex, a non-positive launch speed or zero gravity gives 0.
        // The sign of gravity is ignored.
        if (!Finite(vUp) || !Finite(gravity) || !Finite(dy) || vUp <= 0f || gravity == 0f) {
            return 0f;
        }

        float g = Math.Abs(gravity);
        float disc = vUp * vUp - 2f * g * dy;
        return disc < 0f ? 0f : (vUp + (float)Math.Sqrt(disc)) / g;
    }

    // Native takeoff speed: jump force, scaled up to 40% by a trained jump skill.
    public static float TakeoffSpeedUp(float jumpForce, float jumpSkill01) {
        // Skill is clamped to [0, 1], so force 8 at skill 0.5 takes off at 9.6.
        float skill = Finite(jumpSkill01) ? Math.Max(0f, Math.Min(1f, jumpSkill01)) : 0f;
        return Finite(jumpForce) ? jumpForce * (1f + 0.4f * skill) : 0f;
    }

    // How far ahead the native jump lands at the given end height: own forward
    // speed plus the launch push, both through the flight.
    public static float Reach(float jumpForce, float jumpSkill01,
        float gravity, float runSpeed, float jumpForward, float dy) {
        if (!Finite(runSpeed) || !Finite(jumpForward)) {
            return 0f;
        }

        float skill = Finite(jumpSkill01) ? Math.Max(0f, Math.Min(1f, jumpSkill01)) : 0f;
        // Horizontal speed is the run speed plus the skill-scaled forward push, multiplied by the
        // flight time to the landing height. Negative speeds count as 0.
        return (Math.Max(0f, runSpeed) + Math.Max(0f, jumpForward) * (1f + 0.4f * skill))
            * FlightTime(TakeoffSpeedUp(jumpForce, skill), gravity, dy);
    }

        public static StreamVerdict Plan(in StreamFacts f) {
            if (!Finite(f.GapMeters) || !Finite(f.MaxDepth) || !Finite(f.LandingDy) || !Finite(f.JumpForce) || !Finite(f.JumpSkill01) || !Finite(f.Gravity) || !Finite(f.RunSpeed) || !Finite(f.JumpForward) || !Finite(f.RunUpMeters) || !Finite(f.Stamina) || !Finite(f.MaxStamina) || !Finite(f.JumpCost) || f.GapMeters < 0f || f.MaxStamina <= 0f || f.JumpCost < 0f) {
                return StreamVerdict.NotFinite;
            }
            if (f.MaxDepth < MinJumpDepth) {
                // Water shallower than 1 m is waded rather than jumped.
                return StreamVerdict.Wade;
            }

            if (!f.TakeoffSolid || !f.LandingSolid || f.LandingSwim) {
                return StreamVerdict.Unsafe;
            }
            if (f.Encumbered) {
                return StreamVerdict.Encumbered;
            }
            if (f.GapMeters > MaxStreamWidth) {
                return StreamVerdict.TooWide;
            }
            if (f.RunUpMeters < MinRunUp || f.RunSpeed < MinRunSpeed) {
                return StreamVerdict.NoRunUp;
            }
            // The jump must leave 20% of max stamina; with max 100 and cost 10, that needs at
            // least 30.
            if (f.Stamina < f.JumpCost + StaminaReserveFraction * f.MaxStamina) {
                return StreamVerdict.Tired;
            }

            // The native jump arrives at its own end height: a running start lengthens it, a standing one does not.
            float reach = Reach(f.JumpForce, f.JumpSkill01, f.Gravity, f.RunSpeed,
                f.JumpForward, f.LandingDy) * ReachSafety;
            // Raw reach is cut to 70%, and the gap plus a 0.5 m margin must fit inside it. A raw
            // reach of 5 m becomes 3.5 m, so gaps up to 3 m pass.
            if (!(f.GapMeters + LandingMargin <= reach)) {
                return StreamVerdict.TooWide;
            }

            return StreamVerdict.Jump;
        }

        public static bool EntryJumpAllowed(bool swimApproved, float dropToWater, float depthAt2m, float depthAt35m,
            float swimThreshold, float runUp, float stamina, float maxStamina, float requiredSwimStamina,
            float jumpCost, bool encumbered) {
            if (!swimApproved || encumbered) {
                return false;
            }
            if (!Finite(dropToWater) || !Finite(depthAt2m) || !Finite(depthAt35m) || !Finite(swimThreshold)
                || !Finite(runUp) || !Finite(stamina) || !Finite(maxStamina) || !Finite(requiredSwimStamina) || !Finite(jumpCost) || maxStamina <= 0f) {
                return false;
            }

            // The drop from bank to water must lie between 0 and 1 m.
            if (dropToWater < 0f || dropToWater > EntryMaxDrop) {
                return false;
            }

            // Both depth samples must be at least 0.4 m deeper than the swim threshold.
            if (depthAt2m < swimThreshold + 0.4f || depthAt35m < swimThreshold + 0.4f) {
                return false;
            }
            if (runUp < MinRunUp) {
                return false;
            }
            // Stamina must cover the required swim amount plus the jump cost together.
            return stamina >= requiredSwimStamina + jumpCost;
        }
        public static float TakeoffMargin {
            get { return 0.3f; }
        }
    }
}
