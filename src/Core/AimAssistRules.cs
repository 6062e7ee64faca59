using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Pure decisions for the companion's shots: the aim assist solves a bow shot's launch
    // direction toward a moving target, the homing shot steers it the rest of the way.
    // All inputs are plain data; nothing here touches Unity or the game, so the whole file
    // is unit-testable.

    /// <summary>
    /// A plain three-component vector, so the rules below need no Unity types.
    /// </summary>
    public readonly struct AimVector
    {
        public static AimVector operator -(AimVector a, AimVector b) { return new AimVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

        public static AimVector operator *(AimVector a, float k) { return new AimVector(a.X * k, a.Y * k, a.Z * k); }

        public AimVector(float x, float y, float z) { X = x; Y = y; Z = z; }
        public readonly float X, Y, Z;
        public float Magnitude { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public bool Finite { get { return !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z) && !float.IsInfinity(X) && !float.IsInfinity(Y) && !float.IsInfinity(Z); } }
        /// <summary>
        /// Vectors shorter than 1e-5 normalize to Zero. Steer relies on this to ignore a zero
        /// desired direction.
        /// </summary>
        public AimVector Normalized { get { float m = Magnitude; return m > 1e-5f ? new AimVector(X / m, Y / m, Z / m) : Zero; } }
        public static readonly AimVector Zero = new AimVector(0f, 0f, 0f);
        /// <summary>
        /// Zero-length or NaN input gives 0 degrees. The cosine is clamped against rounding.
        /// </summary>
        public static float AngleDegrees(AimVector a, AimVector b) { float d = a.Magnitude * b.Magnitude; if (!(d > 1e-10f)) return 0f; return (float)(Math.Acos(Math.Max(-1d, Math.Min(1d, (double)Dot(a, b) / d))) * 180.0 / Math.PI); }
        public static AimVector Cross(AimVector a, AimVector b) { return new AimVector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static float Dot(AimVector a, AimVector b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        public static AimVector operator +(AimVector a, AimVector b) { return new AimVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    /// <summary>
    /// Decisions for the aim assist. Pure functions over plain data — nothing here knows a
    /// Unity type — so the whole file is unit-tested without the game.
    /// </summary>
    public static class AimAssistRules
    {
        /// <summary>The slowest launch speed the solver accepts.</summary>
        public const float MinimumSpeed = 1f;
        /// <summary>Share of a humanoid's height to aim at.</summary>
        public const float HumanoidAimFraction = 0.7f;
        /// <summary>The default simulation step, the game's 50 Hz fixed update.</summary>
        public const float DefaultStep = 0.02f;
        /// <summary>Share of a creature's height to aim at.</summary>
        public const float CreatureAimFraction = 0.5f;
        /// <summary>How fast a homing shot may turn.</summary>
        public const float MaxTurnDegreesPerSecond = 720f;
        /// <summary>
        /// The limits are in radians: a pitch of ±1.45 scanned in 0.05 steps, which makes 59
        /// pitches.
        /// </summary>
        private const float PitchLimit = 1.45f;
        private const float PitchScanStep = 0.05f;
        private const int BisectIterations = 32;
        private const int LeadIterations = 12;
        /// <summary>The lead has converged when two flight times agree this closely.</summary>
        public const float LeadTolerance = 0.002f;
        /// <summary>How close the claimed height at the range must be to the wanted rise.</summary>
        public const float HeightTolerance = 0.05f;
        /// <summary>A homing shot stops chasing a target further than this off its heading.</summary>
        public const float HomingConeDegrees = 90f;
        public const float MaximumFlightSeconds = 10f;

        /// <summary>Is this weapon one the aim assist acts on at all?</summary>
        public static bool WeaponQualifies(bool projectileAttack, bool bowOrCrossbow)
        {
            return projectileAttack && bowOrCrossbow;
        }

        /// <summary>Is this target one to aim at? A living enemy that is no player, no tame and no companion.</summary>
        public static bool TargetQualifies(bool exists, bool dead, bool isPlayer, bool tamed, bool isCompanion, bool enemy)
        {
            return exists && !dead && !isPlayer && !tamed && !isCompanion && enemy;
        }

        /// <summary>Is this shot one to redirect? Switch on, the companion behind it, and both halves qualifying.</summary>
        public static bool ShotQualifies(bool switchOn, bool shooterIsCompanion,
            bool weaponQualifies, bool targetQualifies)
        {
            return switchOn && shooterIsCompanion && weaponQualifies && targetQualifies;
        }

        /// <summary>
        /// Where an arrow should be aimed: a share of the target's height, but never above its
        /// shoulders and never below its middle. A degenerate hull is its own lower bound.
        /// </summary>
        public static float AimHeight(float minY, float maxY, float radius, bool humanoid)
        {
            float height = maxY - minY;
            // A NaN, infinite or non-positive height returns minY.
            if (!(height > 0f) || float.IsInfinity(height))
            {
                return minY;
            }
            float middle = minY + 0.5f * height;
            float aim = minY + (humanoid ? HumanoidAimFraction : CreatureAimFraction) * height;
            float shoulder = maxY - Math.Max(0f, float.IsNaN(radius) ? 0f : radius);
            if (aim > shoulder)
            {
                aim = shoulder;
            }
            // The middle wins over the shoulder. With minY 0 and maxY 2, a humanoid aims at 1.4;
            // radius 0.8 gives 1.2, and radius 1.5 gives 1.0.
            if (aim < middle)
            {
                aim = middle;
            }
            return aim;
        }

        /// <summary>
        /// One simulation step: gravity, then quadratic drag, then the move.
        /// </summary>
        public static void Step(ref AimVector position, ref AimVector velocity,
            float gravity, float drag, float dt)
        {
            // Gravity is applied first, so drag acts on the velocity after gravity.
            velocity = new AimVector(velocity.X, velocity.Y - gravity * dt, velocity.Z);
            float speed = velocity.Magnitude;
            if (speed > 1e-5f)
            {
                velocity = velocity - velocity * (1f / speed) * (speed * speed * drag * dt);
            }
            position = position + velocity * dt;
        }

        /// <summary>Height above the launch level where the flight first reaches a horizontal range, and when; NaN if it never does.</summary>
        public static float HeightAt(float range, float pitch, float speed,
            float gravity, float drag, float step, float maxSeconds, out float seconds)
        {
            // pitch is in radians, and range is horizontal distance from the launch point.
            float vx = speed * (float)Math.Cos(pitch), vy = speed * (float)Math.Sin(pitch);
            float x = 0f, y = 0f, t = 0f;
            seconds = 0f;
            while (t < maxSeconds)
            {
                vy -= gravity * step;
                float s = (float)Math.Sqrt(vx * vx + vy * vy);
                if (s > 1e-5f) { float d = s * s * drag * step; vx -= vx / s * d; vy -= vy / s * d; }
                float nx = x + vx * step, ny = y + vy * step;
                t += step;
                // Height and time are interpolated linearly inside the step that crosses the
                // range.
                if (nx >= range) { float f = nx > x ? (range - x) / (nx - x) : 0f; seconds = t - step + f * step; return y + (ny - y) * f; }
                // Once horizontal speed is gone the range can never be reached, so the result is
                // NaN.
                if (vx <= 1e-6f) break;
                x = nx; y = ny;
            }
            seconds = t;
            return float.NaN;
        }

        /// <summary>The lowest launch pitch whose flight reaches the rise at the range: a scan from low to high, then a bisection of the first straddle. False when no pitch reaches, or the bisected pitch misses the rise by more than the tolerance.</summary>
        public static bool TryLaunchPitch(float range, float rise, float speed,
            float gravity, float drag, float step, float maxSeconds, out float pitch, out float seconds)
        {
            pitch = 0f;
            seconds = 0f;
            if (!Valid(range) || !(range > 1e-3f) || !Valid(rise)
                || !Valid(speed) || !(speed >= MinimumSpeed)
                || !Valid(gravity) || gravity < 0f || !Valid(drag) || drag < 0f
                || !Valid(step) || !(step > 0f) || !Valid(maxSeconds) || !(maxSeconds > 0f))
            {
                return false;
            }
            const float scanStep = PitchScanStep;
            float scratch;
            float last = -PitchLimit, lastH;
            lastH = HeightAt(range, last, speed, gravity, drag, step, maxSeconds, out scratch);
            // The 1e-4 margin keeps the top pitch in the scan despite float accumulation.
            for (float p = -PitchLimit + scanStep; p <= PitchLimit + 1e-4f; p += scanStep)
            {
                float h = HeightAt(range, p, speed, gravity, drag, step, maxSeconds, out scratch);
                if (!float.IsNaN(h) && h >= rise)
                {
                    // Only a reaching pitch after one that fell short, or never reached the range,
                    // starts the bisection. That gives the lowest, flattest arc.
                    if (float.IsNaN(lastH) || lastH < rise)
                    {
                        // The answer is the reaching end of the straddle.
                        float low = last, high = p;
                        for (int i = 0; i < BisectIterations; i++)
                        {
                            float middle = 0.5f * (low + high);
                            float m = HeightAt(range, middle, speed, gravity, drag, step, maxSeconds, out scratch);
                            // high always reaches, and 32 halvings shrink the 0.05 rad gap below
                            // float resolution.
                            if (!float.IsNaN(m) && m >= rise) high = middle; else low = middle;
                        }
                        pitch = high;
                        float claimed = HeightAt(range, pitch, speed, gravity, drag, step, maxSeconds, out seconds);
                        // A straddle across a NaN edge can reach well above the rise. The 0.05 m
                        // check rejects such a pitch.
                        return !float.IsNaN(claimed) && Math.Abs(claimed - rise) <= HeightTolerance;
                    }
                }
                last = p;
                lastH = h;
            }
            return false;
        }

        /// <summary>
        /// The whole solve: lead the moving target by the flight time, find the launch pitch
        /// for that point, and repeat until the flight time settles. A target almost straight
        /// above or below is aimed at directly. False when no pitch reaches, the flight is
        /// longer than maxSeconds, or the lead does not converge.
        /// </summary>
        public static bool TrySolve(AimVector origin, AimVector target, AimVector targetVelocity,
            float speed, float gravity, float drag, float step, float maxSeconds,
            out AimVector direction, out float flightSeconds)
        {
            direction = AimVector.Zero;
            flightSeconds = 0f;
            if (!origin.Finite || !target.Finite || !targetVelocity.Finite
                || !Valid(speed) || !(speed >= MinimumSpeed) || !Valid(maxSeconds) || !(maxSeconds > 0f)
                || !Valid(step) || !(step > 0f))
            {
                return false;
            }
            float seconds = 0f;
            for (int i = 0; i < LeadIterations; i++)
            {
                // The first pass has seconds 0 and aims at the target's current position.
                AimVector offset = target + targetVelocity * seconds - origin;
                float horizontal = (float)Math.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
                AimVector axis;
                float flight;
                // Under 5 cm horizontally the shot is aimed straight along the line, and the
                // flight ignores gravity and drag.
                if (horizontal < 0.05f)
                {
                    float distance = offset.Magnitude;
                    if (!(distance > 1e-3f)) return false;
                    axis = offset * (1f / distance);
                    flight = distance / speed;
                }
                else
                {
                    float pitch;
                    if (!TryLaunchPitch(horizontal, offset.Y, speed, gravity, drag, step, maxSeconds,
                        out pitch, out flight))
                    {
                        return false;
                    }
                    float cos = (float)Math.Cos(pitch);
                    float sin = (float)Math.Sin(pitch);
                    // The result is a unit vector: cos(pitch) along the horizontal bearing,
                    // sin(pitch) up.
                    axis = new AimVector(offset.X / horizontal * cos, sin, offset.Z / horizontal * cos);
                }
                if (flight > maxSeconds) return false;
                direction = axis;
                flightSeconds = flight;
                // Convergence means two flight times within 2 ms. On false, direction and
                // flightSeconds keep the last pass.
                if (Math.Abs(flight - seconds) <= LeadTolerance) return true;
                seconds = flight;
            }
            return false;
        }

        /// <summary>How far a homing shot may turn in one step.</summary>
        public static float MaxTurnRadians(float dt)
        {
            if (!Valid(dt) || !(dt > 0f))
            {
                return 0f;
            }
            // At 720 °/s and the default 0.02 s step, a shot turns at most 14.4°, about 0.251 rad.
            return (float)(MaxTurnDegreesPerSecond * Math.PI / 180.0) * dt;
        }

        /// <summary>
        /// Where a homing shot steers: the target led by its velocity over the time left to it
        /// (at most three seconds), raised by the drop over that time.
        /// </summary>
        public static AimVector HomingAimPoint(AimVector position, AimVector target, AimVector targetVelocity,
            float speed, float gravity)
        {
            // Speed is floored at 1 and NaN counts as 1; the time is capped at 3 s. At 60 m and 30
            // m/s that is 2 s, and gravity 9.81 raises the point by 0.5 * 9.81 * 4 = 19.62 m.
            float seconds = (target - position).Magnitude / Math.Max(1f, Valid(speed) ? speed : 1f);
            seconds = Math.Min(seconds, 3f);
            AimVector led = target + targetVelocity * seconds;
            return new AimVector(led.X, led.Y + 0.5f * Math.Max(0f, Valid(gravity) ? gravity : 0f) * seconds * seconds, led.Z);
        }

        /// <summary>
        /// Keep steering a homing shot, pause while its line is blocked, or stop for good:
        /// out of reach in the time it has left, or outside the cone.
        /// </summary>
        public static HomingVerdict Decide(bool switchOn, bool targetQualifies, float speed, float distance,
            float lifeLeftSeconds, float angleDegrees, bool lineClear)
        {
            // Every Stop is tested before the line check, so a blocked line never pauses a shot
            // that has already been given up.
            if (!switchOn || !targetQualifies || !Valid(speed) || speed < MinimumSpeed
                || !Valid(distance) || !Valid(angleDegrees))
            {
                return HomingVerdict.Stop;
            }
            // A target 40 m away at 50 m/s with 0.5 s left is out of reach, since only 25 m can be
            // covered.
            if (!Valid(lifeLeftSeconds) || lifeLeftSeconds <= 0f || distance > speed * lifeLeftSeconds)
            {
                return HomingVerdict.Stop;
            }
            if (angleDegrees > HomingConeDegrees)
            {
                return HomingVerdict.Stop;
            }
            if (!lineClear)
            {
                return HomingVerdict.Pause;
            }
            return HomingVerdict.Steer;
        }

        /// <summary>
        /// Turns a velocity toward the desired direction by at most maxRadians, keeping its speed.
        /// </summary>
        public static AimVector Steer(AimVector velocity, AimVector desired, float maxRadians)
        {
            float speed = velocity.Magnitude;
            if (!(speed > 1e-5f) || !velocity.Finite || !desired.Finite)
            {
                return velocity;
            }
            AimVector current = velocity * (1f / speed);
            AimVector wanted = desired.Normalized;
            if (wanted.Magnitude < 0.5f || !(maxRadians > 0f) || !Valid(maxRadians))
            {
                return velocity;
            }
            double cos = Math.Max(-1d, Math.Min(1d, (double)AimVector.Dot(current, wanted)));
            if (Math.Acos(cos) <= maxRadians)
            {
                // Within the turn limit, the velocity snaps exactly to the wanted direction.
                return wanted * speed;
            }
            AimVector side = wanted - current * (float)cos;
            // side vanishes when wanted is exactly opposite the current heading. The turn then
            // goes around world up, or around X when flying vertically.
            if (side.Magnitude < 1e-5f)
            {
                side = AimVector.Cross(current, new AimVector(0f, 1f, 0f));
                if (side.Magnitude < 1e-5f)
                {
                    side = AimVector.Cross(current, new AimVector(1f, 0f, 0f));
                }
            }
            AimVector turn = side.Normalized;
            // The velocity is rotated by maxRadians in the plane of current and side, and its
            // speed is kept.
            return (current * (float)Math.Cos(maxRadians) + turn * (float)Math.Sin(maxRadians)).Normalized * speed;
        }

        private static bool Valid(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
