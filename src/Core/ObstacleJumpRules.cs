/*
 * Evaluate turns one ObstacleJumpInput into an ObstacleJumpPlan. It first derives the numbers: the
 * apex, the usable height, the reach over the obstacle, the length needed and the take-off
 * distance. It then runs its gates in a fixed order, and the first failing gate names the verdict.
 * StaminaCost and RiseTime are public helpers; TakeoffDistance builds on RiseTime. ReasonOf maps a
 * verdict to an ObstacleReason, which ObstacleJumpLinkRules uses for its reasons. WetBlocksOnly
 * there reruns Evaluate with Wet cleared, so the wet margin and the slippery check must stay the
 * only places wetness enters.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure jump rules: no scene lookups, config reads or randomness. A jump is refused in
    // combat, in water, when encumbered, without headroom or a known landing, when the
    // obstacle is too high or too thick, the run-up is blocked, the landing is unsafe or
    // slippery, or when less than 40 % of the stamina would be left after the jump.
    public static class ObstacleJumpRules
    {
        /// <summary>
        /// HeightMargin always comes off the usable height; WetMargin or LinkWetMargin also comes
        /// off when the input is wet or the slope underfoot exceeds SlipperySlopeDegrees.
        /// </summary>
        public const float HeightMargin = 0.1f;
        public const float WetMargin = 0.1f;
        public const float SlipperySlopeDegrees = 25f;
        public const float ReachSafety = 0.8f;
        public const float TimeApexSafety = 0.9f;
        public const float LengthMargin = 0.1f;
        public const float DefaultBodyRadius = 0.4f;
        /// <summary>Thickest blocker a jump may cross.</summary>
        public const float MaxJumpThickness = 2f;
        /// <summary>Cap on the run-up speed counted toward the reach.</summary>
        public const float MaxTakeoffSpeed = 5f;
        public const float MaxTakeoffStandOff = 1.6f;       // farthest take-off point before the blocker
        // Link jumps: a lower ledge cap and their own safety fractions and wet margin.
        public const float LinkLedgeCap = 1.3f;
        public const float LinkSafeFraction = 0.8f;          // headroom under the apex
        public const float LinkWetMargin = 0.05f;
        public const float LinkTimeApexSafety = 1.0f;
        public const float LinkReachSafety = 0.9f;
        public const float LinkMaxUsableHeight = 1.1999999f;

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Ordinary cap: a missing, non-finite or non-positive request falls back to 1 m; any other
        /// request is clamped to at most LinkLedgeCap, so 2 gives 1.3 and 0.7 stays 0.7.
        /// </summary>
        private static float CapOf(float requested)
        {
            if (!IsFinite(requested) || requested <= 0f) return 1f; // default 1 m
            return Math.Min(requested, Math.Max(1f, LinkLedgeCap));
        }

        /// <summary>
        /// Link cap: the same ceiling as CapOf, but a missing request defaults to LinkLedgeCap
        /// itself rather than 1 m.
        /// </summary>
        private static float LinkCapOf(float requested)
        {
            if (!IsFinite(requested) || requested <= 0f) return LinkLedgeCap;
            return Math.Min(requested, LinkLedgeCap);
        }

        // Jump stamina with the equipment's move modifier swapped for its jump modifier,
        // scaled by the move stamina rate.
        public static float StaminaCost(float jumpStaminaUsage, float equipmentMoveModifier,
            float equipmentJumpModifier, float moveStaminaRate)
        {
            if (!IsFinite(jumpStaminaUsage) || !IsFinite(equipmentMoveModifier)
                || !IsFinite(equipmentJumpModifier) || !IsFinite(moveStaminaRate)
                || jumpStaminaUsage < 0f) return float.NaN;
            // Example: usage 10, move modifier 0.2, jump modifier 0.1 gives 10 - 2 + 1 = 9, and
            // with rate 1.5 the cost is 13.5; a negative result or rate clamps to 0.
            var stripped = jumpStaminaUsage - jumpStaminaUsage * equipmentMoveModifier
                + jumpStaminaUsage * equipmentJumpModifier;
            return Math.Max(0f, stripped) * Math.Max(0f, moveStaminaRate);
        }

        // The smaller real root of -0.5 g t^2 + v t = h: the first time the vertical displacement
        // reaches the given height.
        public static float RiseTime(float v, float g, float h)
        {
            if (!IsFinite(v) || !IsFinite(g) || !IsFinite(h) || v <= 0f || g <= 0f || h < 0f) return float.NaN;
            var discriminant = v * v - 2f * g * h;
            if (discriminant < 0f) return float.NaN;
            // Example: v 8, g 20, h 1 gives discriminant 64 - 40 = 24 and (8 - 4.899) / 20 ≈ 0.155
            // s. A negative discriminant means the apex stays below h, so the result is NaN.
            return (v - (float)Math.Sqrt(discriminant)) / g;
        }

        public static ObstacleJumpPlan Evaluate(in ObstacleJumpInput i)
        {
            var p = default(ObstacleJumpPlan);
            // A NaN from StaminaCost passed in as StaminaCost lands here as NotFinite, with every
            // other plan number left at zero.
            if (!IsFinite(i.ObstacleHeight) || !IsFinite(i.Thickness) || !IsFinite(i.JumpForce)
                || !IsFinite(i.Gravity) || !IsFinite(i.JumpSkill01) || !IsFinite(i.HorizontalSpeed)
                || !IsFinite(i.Stamina) || !IsFinite(i.MaxStamina) || !IsFinite(i.StaminaCost)
                || i.ObstacleHeight < 0f || i.Thickness < 0f || i.MaxStamina <= 0f
                || i.StaminaCost < 0f || i.Stamina < 0f)
            { p.Verdict = ObstacleJumpVerdict.NotFinite; return p; }

            var body = (IsFinite(i.BodyRadius) && i.BodyRadius > 0f) ? i.BodyRadius : DefaultBodyRadius;
            p.Apex = MovementTerrainRules.JumpApex(i.JumpForce, i.Gravity, i.JumpSkill01);
            // Wetness (or a slippery slope underfoot) shrinks the usable height of this plan.
            var wet = i.Wet || (IsFinite(i.SlopeUnderFeetDegrees)
                && i.SlopeUnderFeetDegrees > SlipperySlopeDegrees);
            var link = i.Link;
            // Example: a non-link jump with apex 2 m and default cap gives min(1, 1.3) - 0.1 = 0.9
            // m, and 0.8 m when wet. A link jump gives min(1.3, 1.6) - 0.1 = 1.2 m, and 1.15 m
            // when wet.
            p.UsableHeight = Math.Min(link ? LinkCapOf(i.LedgeCap) : CapOf(i.LedgeCap),
                    p.Apex * (link ? LinkSafeFraction : 0.65f))
                - HeightMargin - (wet ? (link ? LinkWetMargin : WetMargin) : 0f);
            // Apex, usable height and remaining stamina are filled in before any gate, so even an
            // early refusal carries them.
            p.RemainingStamina = i.Stamina - i.StaminaCost;

            if (i.InCombat) { p.Verdict = ObstacleJumpVerdict.InCombat; return p; }
            if (i.InWater) { p.Verdict = ObstacleJumpVerdict.InWater; return p; }
            if (i.Encumbered) { p.Verdict = ObstacleJumpVerdict.Encumbered; return p; }
            if (!i.HeadroomClear) { p.Verdict = ObstacleJumpVerdict.NoHeadroom; return p; }
            if (!i.LandingKnown) { p.Verdict = ObstacleJumpVerdict.NoLanding; return p; }
            // A landing higher than the obstacle counts against the usable height too; a
            // non-finite landing delta counts as 0 here and is refused later as an unsafe landing.
            if (Math.Max(i.ObstacleHeight, IsFinite(i.LandingHeightDelta) ? i.LandingHeightDelta : 0f) > p.UsableHeight)
            { p.Verdict = ObstacleJumpVerdict.TooHigh; return p; }

            // Time spent above the obstacle's height around the (safety-scaled) apex.
            var apexEnds = link ? LinkTimeApexSafety : TimeApexSafety;
            // Example: apex 2, safety 0.9, obstacle 0.8 leaves a 1 m window. With g 20, 2 * sqrt(2
            // * 1 / 20) ≈ 0.632 s is spent above the obstacle, going up and coming down.
            var apexWindow = p.Apex * apexEnds - i.ObstacleHeight;
            float timeToApex;
            if (apexWindow > 0f && i.Gravity > 0f)
                timeToApex = 2f * (float)Math.Sqrt(2f * apexWindow / i.Gravity);
            else
                timeToApex = 0f;
            // Run-up speed is capped at MaxTakeoffSpeed. A finite forward jump force adds to it,
            // scaled by up to 1.4 at full skill.
            var forwardSpeed = Math.Min(MaxTakeoffSpeed, Math.Max(0f, i.HorizontalSpeed))
                + (IsFinite(i.JumpForceForward)
                    ? Math.Max(0f, i.JumpForceForward) * (1f + DefaultBodyRadius * Math.Max(0f, Math.Min(1f, i.JumpSkill01)))
                    : 0f);
            p.Reach = forwardSpeed * timeToApex * (link ? LinkReachSafety : ReachSafety);

            // Continuing the example: speed 4 gives reach 4 * 0.632 * 0.8 ≈ 2.02 m, while
            // thickness 0.5 with body 0.4 needs 0.5 + 0.8 + 0.1 = 1.4 m, so it passes.
            p.Needed = i.Thickness + 2f * body + LengthMargin;
            if (i.Thickness > MaxJumpThickness || p.Needed > p.Reach)
            { p.Verdict = ObstacleJumpVerdict.TooThick; return p; }

            p.TakeoffDistance = TakeoffDistance(
                i.JumpForce * (1f + DefaultBodyRadius
                    * Math.Max(0f, Math.Min(1f, i.JumpSkill01))),
                i.Gravity, i.ObstacleHeight, forwardSpeed);
            // Link jumps stand off one body radius farther, never beyond MaxTakeoffStandOff.
            if (link) p.TakeoffDistance = Math.Min(MaxTakeoffStandOff, p.TakeoffDistance + body);

            if (!i.RunUpClear) { p.Verdict = ObstacleJumpVerdict.NoRunUp; return p; }

            // A landing more than 1 m below the take-off is refused outright, before the terrain
            // safety check.
            if (!i.LandingSupported || !IsFinite(i.LandingHeightDelta) || i.LandingHeightDelta < -1f
                || !MovementTerrainRules.PointSafe(i.LandingSupported, i.LandingEdgeDrop,
                    i.LandingLiquidDepth, i.LandingSlopeDegrees, i.LandingHazard, false))
            { p.Verdict = ObstacleJumpVerdict.LandingUnsafe; return p; }

            if (wet && IsFinite(i.LandingSlopeDegrees)
                && i.LandingSlopeDegrees > SlipperySlopeDegrees)
            { p.Verdict = ObstacleJumpVerdict.TooSlippery; return p; }
            // Example: max 100, stamina 50, cost 15 leaves 35, which is under the 40 required, so
            // the verdict is TooTired.
            if (i.Stamina < i.StaminaCost || p.RemainingStamina < 0.4f * i.MaxStamina)
            { p.Verdict = ObstacleJumpVerdict.TooTired; return p; }

            p.Verdict = ObstacleJumpVerdict.Ok;
            return p;
        }

        public static float TakeoffDistance(float takeoffSpeed, float gravity, float height,
            float horizontalSpeed)
        {
            var rise = RiseTime(takeoffSpeed, gravity, height);
            // Without a finite rise time the stand-off defaults to 0.6 m; otherwise it is clamped
            // to 0.4–1.6 m.
            if (!IsFinite(rise)) return 0.6f;
            return Math.Max(0.4f,
                Math.Min(MaxTakeoffStandOff, Math.Max(0f, horizontalSpeed) * rise));
        }

        /// <summary>
        /// NotFinite and any unlisted verdict fall to JumpNotFinite, and InCombat maps to the
        /// general InCombat reason rather than a jump-specific one.
        /// </summary>
        public static ObstacleReason ReasonOf(ObstacleJumpVerdict verdict)
        {
            switch (verdict)
            {
                case ObstacleJumpVerdict.Ok: return ObstacleReason.JumpOk;
                case ObstacleJumpVerdict.TooHigh: return ObstacleReason.JumpTooHigh;
                case ObstacleJumpVerdict.TooThick: return ObstacleReason.JumpTooThick;
                case ObstacleJumpVerdict.NoLanding: return ObstacleReason.JumpNoLanding;
                case ObstacleJumpVerdict.LandingUnsafe: return ObstacleReason.JumpLandingUnsafe;
                case ObstacleJumpVerdict.TooTired: return ObstacleReason.JumpTired;
                case ObstacleJumpVerdict.Encumbered: return ObstacleReason.JumpEncumbered;
                case ObstacleJumpVerdict.InWater: return ObstacleReason.JumpInWater;
                case ObstacleJumpVerdict.InCombat: return ObstacleReason.InCombat;
                case ObstacleJumpVerdict.NoHeadroom: return ObstacleReason.JumpNoHeadroom;
                case ObstacleJumpVerdict.NoRunUp: return ObstacleReason.JumpNoRunUp;
                case ObstacleJumpVerdict.TooSlippery: return ObstacleReason.JumpSlippery;
                default: return ObstacleReason.JumpNotFinite;
            }
        }
    }
}
