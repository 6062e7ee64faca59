using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Баллистика выстрела: упреждение движущейся цели и подъём дуги. Полёт просчитывается шагами
/// с гравитацией и сопротивлением, пропорциональным квадрату скорости.
/// </summary>
public static class HuntBallistics
{
    /// <summary>Шаг интегрирования, с.</summary>
    public const float Step = 0.02f;
    /// <summary>Наибольшее просчитываемое время полёта, с.</summary>
    public const float MaximumFlightSeconds = 3f;
    /// <summary>Наибольшее упреждение по времени, с.</summary>
    public const float MaximumLeadSeconds = 1f;
    /// <summary>Наибольшее упреждение по пути, м.</summary>
    public const float MaximumLeadMeters = 6f;
    /// <summary>
    /// Bisection halves the 1.8 rad bracket 28 times, down to about 1.8/2^28 ≈ 7e-9 rad, which is
    /// below float resolution near 1 rad.
    /// </summary>
    private const int Iterations = 28;

    /// <summary>Высота снаряда на заданной дальности; NaN, если он туда не долетает.</summary>
    public static float HeightAt(float range, float pitch, float speed, float gravity, float drag, out float seconds)
    {
        var vx = speed * (float)Math.Cos(pitch);
        var vy = speed * (float)Math.Sin(pitch);
        float x = 0f, y = 0f, flight = 0f;
        seconds = 0f;
        while (flight < MaximumFlightSeconds)
        {
            // Velocity is updated before position, so each step moves with the new velocity.
            vy -= gravity * Step;
            var magnitude = (float)Math.Sqrt(vx * vx + vy * vy);
            if (magnitude > 0.0001f)
            {
                // Потеря скорости не больше самой скорости — разворота не бывает.
                var drop = Math.Min(magnitude, magnitude * magnitude * drag * Step);
                vx -= vx / magnitude * drop;
                vy -= vy / magnitude * drop;
            }
            var nextX = x + vx * Step;
            var nextY = y + vy * Step;
            flight += Step;
            // The range crossing is interpolated linearly inside the step, so both height and time
            // include the fraction.
            if (nextX >= range)
            {
                var blend = nextX > x ? (range - x) / (nextX - x) : 0f;
                seconds = flight - Step + blend * Step;
                return y + (nextY - y) * blend;
            }
            // With no forward speed left the range can never be reached.
            if (vx <= 0f) break;
            x = nextX;
            y = nextY;
        }
        seconds = flight;
        return float.NaN;
    }

    /// <summary>Самый низкий угол вылета, при котором снаряд приходит на высоту rise на дальности range.</summary>
    public static bool TryLaunchPitch(float range, float rise, float speed, float gravity, float drag, out float pitch, out float seconds)
    {
        pitch = 0f;
        seconds = 0f;
        // Negated comparisons also reject NaN. Range must exceed 0.1 m and speed 5 m/s.
        if (!(range > 0.1f) || !(speed > 5f) || float.IsNaN(rise) || float.IsInfinity(rise)
            || !(gravity >= 0f) || float.IsInfinity(gravity) || !(drag >= 0f) || float.IsInfinity(drag) || float.IsInfinity(range))
            return false;
        // Bracket from -0.6 to 1.2 rad, about -34° to 69°.
        var low = -0.6f;
        var high = 1.2f;
        // Крутой угол не долетает — пробуем пониже.
        var peak = HeightAt(range, high, speed, gravity, drag, out _);
        if (float.IsNaN(peak))
        {
            high = 0.9f;
            peak = HeightAt(range, high, speed, gravity, drag, out _);
        }
        // Bisection needs the upper angle to reach at least rise. Otherwise the scan finds the
        // angle with the highest arc at this range.
        if (float.IsNaN(peak) || peak < rise)
        {
            // Верхняя граница не достаёт до цели: ищем угол с наибольшей высотой на этой дальности.
            var top = float.NegativeInfinity;
            var topPitch = 0f;
            for (var probe = -0.30f; probe <= 1.2f; probe += 0.05f)
            {
                var probeHeight = HeightAt(range, probe, speed, gravity, drag, out _);
                if (!float.IsNaN(probeHeight) && probeHeight > top) { top = probeHeight; topPitch = probe; }
            }
            // The target is above every reachable arc, or no probe reaches the range.
            if (float.IsNegativeInfinity(top) || top < rise) return false;
            high = topPitch;
        }
        for (var i = 0; i < Iterations; i++)
        {
            var middle = 0.5f * (low + high);
            var found = HeightAt(range, middle, speed, gravity, drag, out _);
            // A miss (NaN) counts as too high. This moves the bracket down, toward the lowest
            // crossing angle.
            if (float.IsNaN(found) || found >= rise) high = middle;
            else low = middle;
        }
        pitch = 0.5f * (low + high);
        var height = HeightAt(range, pitch, speed, gravity, drag, out seconds);
        // The result is accepted only within 0.25 m of the requested height.
        return !float.IsNaN(height) && Math.Abs(height - rise) < 0.25f;
    }

    /// <summary>Прицел в центр цели с упреждением: позиция цели + её горизонтальная скорость × время полёта.</summary>
    public static bool TryAim(float eyeX, float eyeY, float eyeZ, float centerX, float centerY, float centerZ,
        float velocityX, float velocityZ, float speed, float gravity, float drag,
        out float dirX, out float dirY, out float dirZ, out float lead, out float flightSeconds)
    {
        dirX = dirY = dirZ = 0f;
        lead = 0f;
        flightSeconds = 0f;
        // The first pass uses no lead and aims at the current position.
        var predictedTime = 0f;
        // Три прохода: время полёта зависит от дальности, дальность — от упреждения.
        for (var i = 0; i < 3; i++)
        {
            // Only horizontal motion is extrapolated. The target's height is taken as unchanged.
            var goalX = centerX + velocityX * predictedTime;
            var goalZ = centerZ + velocityZ * predictedTime;
            var deltaX = goalX - eyeX;
            var deltaZ = goalZ - eyeZ;
            var horizontal = (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            // A near-zero horizontal distance fails here (range ≤ 0.1), so the divisions below
            // never see zero.
            if (!TryLaunchPitch(horizontal, centerY - eyeY, speed, gravity, drag, out var pitch, out var flight))
                return false;
            var cos = (float)Math.Cos(pitch);
            var sin = (float)Math.Sin(pitch);
            dirX = deltaX / horizontal * cos;
            dirZ = deltaZ / horizontal * cos;
            dirY = sin;
            flightSeconds = flight;
            // Lead is capped at 1 s, then at 6 m. Example: at 10 m/s, 1 s gives 10 m, so time
            // drops to 0.6 s and lead is 6 m.
            var time = Math.Min(flight, MaximumLeadSeconds);
            var targetSpeed = (float)Math.Sqrt(velocityX * velocityX + velocityZ * velocityZ);
            if (targetSpeed * time > MaximumLeadMeters && targetSpeed > 0f)
                time = MaximumLeadMeters / targetSpeed;
            lead = targetSpeed * time;
            // There are always exactly three passes, with no convergence test.
            predictedTime = time;
        }
        return true;
    }
}
