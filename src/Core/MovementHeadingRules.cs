using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure mathematics for the smooth-turn extension that keeps a companion's root heading moving
    // continuously between its held-position and transform writes. Pulled out of the plugin so a
    // headless test can exercise the degenerate cases (wrap crossings, zero elapsed time) without
    // a game frame.
    public static class MovementHeadingRules
    {
        // Turn rates in degrees per second.
        public const float MovingRate = 260f;
        public const float IdleRate = 150f;
        public const float ConversationRate = 200f;

        // When the heading is within this many degrees of the wanted direction the idle turn
        // stops, so small dither does not read as pivoting in place.
        public const float IdleDeadZone = 30f;

        // Beyond this many degrees of difference between two samples of the committed walk
        // direction, the steering counts as a reversal.
        public const float ReverseDegrees = 150f;

        // Native face-steering gate in degrees. One smoothing step rotates at most GateFraction
        // of it, so the gate is never crossed inside a single tick.
        public const float StockMoveMinAngle = 10f;
        public const float GateFraction = 0.9f;

        // Pivot in place before a walk step: past PivotStartDegrees off the target the movement
        // holds still and only the root turns; PivotEndDegrees ends it. A pivot only starts at or
        // below PivotMaxSpeed.
        public const float PivotStartDegrees = 80f;
        public const float PivotEndDegrees = 40f;
        public const float PivotMaxSpeed = 1.2f;

        /// <summary>
        /// Returns a value in -180..180. Both ends stay as given.
        /// </summary>
        static float Wrap(float a)
        {
            while (a > 180f) { a -= 360f; }
            while (a < -180f) { a += 360f; }
            return a;
        }

        // Game heading convention: deg = atan2(dir.x, dir.z), in -180..180.
        public static float Angle(float dirX, float dirZ)
        {
            // 0 degrees faces +z and 90 degrees faces +x.
            return (float)(Math.Atan2(dirX, dirZ) * 180.0 / Math.PI);
        }

        // Shortest signed difference in degrees, wrapping 350 to -10 instead of 350.
        public static float Delta(float fromDegrees, float toDegrees)
        {
            return Wrap(toDegrees - fromDegrees);
        }

        // One smoothing step: move `current` toward `wanted` by at most `ratePerSecond * dt`,
        // wrap-aware like Quaternion.RotateTowards but without Unity objects so tests build. The
        // elapsed time is clamped so a long frame cannot jump the full remaining angle.
        public static float Step(float current, float wanted, float dt, float ratePerSecond)
        {
            if (float.IsNaN(current) || float.IsNaN(wanted) || float.IsNaN(dt) || dt <= 0f)
            {
                // Zero, negative or NaN elapsed time snaps straight to wanted. A NaN wanted keeps
                // the current heading instead.
                return float.IsNaN(wanted) ? current : wanted;
            }
            float delta = Delta(current, wanted);
            // Example: 260 deg/s over a 1 s frame is capped to 0.25 s, a 65-degree step.
            float maxStep = Math.Max(0f, ratePerSecond) * Math.Min(dt, 0.25f);
            if (Math.Abs(delta) <= maxStep) { return Wrap(wanted); }
            return Wrap(current + Math.Sign(delta) * maxStep);
        }

        // Largest heading advance one update may apply without tripping the native face-steering
        // gate: the rate step, capped at GateFraction of the gate.
        public static float GateSafeMaxStep(float dt, float ratePerSecond, float gateDegrees = StockMoveMinAngle)
        {
            // A NaN gate, or one at or below 1 degree, falls back to the 10-degree stock gate.
            float gate = float.IsNaN(gateDegrees) || gateDegrees <= 1f ? StockMoveMinAngle : gateDegrees;
            float rotation = float.IsNaN(dt) || dt <= 0f ? 0f
                : Math.Max(0f, ratePerSecond) * Math.Min(dt, 0.25f);
            // Example: dt 0.02 s at 260 deg/s gives 5.2 degrees, under the 9-degree cap. dt 0.05 s
            // would give 13 degrees and is capped to 9.
            return Math.Min(rotation, gate * GateFraction);
        }

        public static float GateStep(float current, float wanted, float dt, float ratePerSecond,
            float gateDegrees = StockMoveMinAngle)
        {
            if (float.IsNaN(current) || float.IsNaN(wanted) || float.IsNaN(dt) || dt <= 0f)
            {
                return float.IsNaN(wanted) ? current : wanted;
            }
            float delta = Delta(current, wanted);
            float maxStep = GateSafeMaxStep(dt, ratePerSecond, gateDegrees);
            if (Math.Abs(delta) <= maxStep) { return Wrap(wanted); }
            return Wrap(current + Math.Sign(delta) * maxStep);
        }

        // Gates the turn-then-go enforcement: a pivot starts only at or below PivotMaxSpeed and
        // past PivotStartDegrees, and once started it holds while the error exceeds
        // PivotEndDegrees and the speed stays at or below 1.8.
        public static bool PivotWanted(bool pivoting, float errorDegrees, float speed)
        {
            if (float.IsNaN(errorDegrees) || float.IsNaN(speed)) { return false; }
            float error = Math.Abs(errorDegrees);
            // Hysteresis: a pivot starts only at or below 1.2 m/s and past 80 degrees. Once
            // running, it continues up to 1.8 m/s and while the error exceeds 40 degrees.
            if (speed > PivotMaxSpeed && !pivoting) { return false; }
            if (!pivoting) { return error >= PivotStartDegrees; }
            // The tiny excess over 1.8 lets a speed that rounds to 1.8 still hold the pivot.
            return error > PivotEndDegrees && speed <= 1.8000001f;
        }

        // True when the committed direction moves past ReverseDegrees between two samples, the
        // definition of "the head flipped".
        public static bool IsReversal(float previous, float now)
        {
            // A change of exactly 150 degrees counts as a reversal.
            return Math.Abs(Delta(previous, now)) >= ReverseDegrees;
        }

        // Whether the idle turn should be orchestrating this frame: only after the companion has
        // been still for `settleSeconds` and only outside the dead zone around the commander.
        public static bool IdleTurnWanted(float currentHeading, float towardCommander,
            float idleSeconds, float settleSeconds = 1f)
        {
            // Idle time equal to the settle time already qualifies.
            if (idleSeconds < settleSeconds) { return false; }
            return Math.Abs(Delta(currentHeading, towardCommander)) > IdleDeadZone;
        }
    }
}
