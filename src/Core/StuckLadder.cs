/*
 * Escalates a walker that makes no progress through recovery rungs: side step, optional
 * turn-and-jump attempts, repath, alternate approach, then a timed Blocked rest. Observe measures
 * displacement over 0.9 s windows, climbs one rung when it is under 0.15 m, and waits out each
 * rung's step time before judging again. It drops back to None once the body is 0.8 m from where
 * the episode began or a window shows progress. ForceRung sets a rung directly, Acts and ActsJump
 * turn rung changes into one-shot actions, and the static helpers place side-step and ring points.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class StuckLadder
{
    public const float WindowSeconds = 0.9f;
    public const float MinProgress = 0.15f;
    public const float SideStepSeconds = 0.9f;
    public const float RepathSeconds = 1.2f;
    public const float AlternateSeconds = 1.6f;
    public const float BlockedRestSeconds = 5.0f;
    public const float RecoveredMeters = 0.8f;
    public const float GoalClearance = 0.5f;

    private float windowStart = -1f;
    private float windowX;
    private float windowZ;
    /// <summary>
    /// End of the current rung's action time; judging waits until then.
    /// </summary>
    private float stepUntil;
    private float restUntil = -1f;
    /// <summary>
    /// Where the episode began, the reference point for the 0.8 m recovery test.
    /// </summary>
    private float stuckX;
    private float stuckZ;

    public StuckStep Level { get; private set; }
    public int SideSign { get; private set; } = 1;
    public int Episodes { get; private set; }
    public int Recoveries { get; private set; }
    public int Blocks { get; private set; }
    public int AlternateIndex { get; private set; }
    /// <summary>
    /// When set, up to three TurnJump attempts sit between SideStep and Repath.
    /// </summary>
    public bool JumpRungs { get; set; }
    public int JumpIndex { get; private set; }
    public int JumpsRun { get; private set; }

    public void Reset()
    {
        windowStart = -1f;
        stepUntil = 0f;
        restUntil = -1f;
        Level = StuckStep.None;
        SideSign = 1;
        Episodes = Recoveries = Blocks = AlternateIndex = 0;
        JumpsRun = JumpIndex = 0;
    }

    public void ForceRung(StuckStep step, float now, float x, float z)
    {
        if (step == StuckStep.None || float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z))
            return;
        // A forced rung counts as a new episode only from None or after a Blocked rest has
        // expired.
        if (Level == StuckStep.None || (Level == StuckStep.Blocked && now >= restUntil))
            Episodes++;
        stuckX = x;
        stuckZ = z;
        windowStart = now;
        windowX = x;
        windowZ = z;
        Level = step;
        switch (step)
        {
            case StuckStep.SideStep:
                stepUntil = now + SideStepSeconds;
                break;
            case StuckStep.TurnJump:
                JumpIndex = 0;
                JumpsRun++;
                stepUntil = now + 1.4f;
                break;
            case StuckStep.Repath:
                stepUntil = now + RepathSeconds;
                SideSign = -SideSign;
                break;
            case StuckStep.AlternateApproach:
                stepUntil = now + AlternateSeconds;
                AlternateIndex++;
                break;
            case StuckStep.Blocked:
                restUntil = now + BlockedRestSeconds;
                Blocks++;
                break;
        }
    }

    /// <summary>
    /// True once per jump attempt: the caller's lastIndex holds the last acted JumpIndex and is set
    /// to -1 outside TurnJump, so attempt 0 of the next run fires again.
    /// </summary>
    public bool ActsJump(ref int lastIndex)
    {
        if (Level != StuckStep.TurnJump)
        {
            lastIndex = -1;
            return false;
        }
        if (JumpIndex == lastIndex)
            return false;
        lastIndex = JumpIndex;
        return true;
    }

    public StuckStep Observe(float now, float x, float z, bool wantsToMove, float distanceLeft)
    {
        if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z))
            return Level;

        // Stopping, or coming within 0.5 m of the goal, ends any active rung as a recovery, but a
        // Blocked rest lasts until it expires.
        if (!wantsToMove || distanceLeft <= GoalClearance)
        {
            windowStart = -1f;
            if (Level != StuckStep.None && Level != StuckStep.Blocked)
            {
                Recoveries++;
                Level = StuckStep.None;
            }
            if (Level == StuckStep.Blocked && now >= restUntil)
                Level = StuckStep.None;
            return Level;
        }

        if (Level == StuckStep.Blocked)
        {
            if (now < restUntil)
                return Level;
            Level = StuckStep.None;
            windowStart = -1f;
        }

        // The first moving sample only opens the window.
        if (windowStart < 0f)
        {
            windowStart = now;
            windowX = x;
            windowZ = z;
            return Level;
        }

        // Being 0.8 m from the episode's start counts as recovered at once, even inside a rung's
        // step time.
        if (Level != StuckStep.None && MovementPathRules.Distance2(x, z, stuckX, stuckZ) >= RecoveredMeters)
        {
            Recoveries++;
            Level = StuckStep.None;
            windowStart = now;
            windowX = x;
            windowZ = z;
            return Level;
        }

        if (Level != StuckStep.None && now < stepUntil)
            return Level;

        if (now - windowStart < WindowSeconds)
            return Level;

        // Example: 0.1 m moved over a 0.9 s window is under MinProgress, so None becomes SideStep;
        // the window restarts here either way.
        float moved = MovementPathRules.Distance2(x, z, windowX, windowZ);
        windowStart = now;
        windowX = x;
        windowZ = z;

        if (moved >= MinProgress)
        {
            if (Level != StuckStep.None)
            {
                Recoveries++;
                Level = StuckStep.None;
            }
            return Level;
        }

        // Only the first rung of an episode records its start point.
        if (Level == StuckStep.None)
        {
            Episodes++;
            stuckX = x;
            stuckZ = z;
        }
        switch (Level)
        {
            case StuckStep.None:
                Level = StuckStep.SideStep;
                stepUntil = now + SideStepSeconds;
                break;
            case StuckStep.SideStep:
                if (JumpRungs)
                {
                    Level = StuckStep.TurnJump;
                    JumpIndex = 0;
                    JumpsRun++;
                    stepUntil = now + 1.4f;
                }
                else
                {
                    Level = StuckStep.Repath;
                    stepUntil = now + RepathSeconds;
                    // Repath flips SideSign, so later side steps go the other way.
                    SideSign = -SideSign;
                }
                break;
            case StuckStep.TurnJump:
                // Three attempts (JumpIndex 0, 1, 2) of 1.4 s each; the next failure moves on to
                // Repath.
                if (JumpIndex + 1 < 3)
                {
                    JumpIndex++;
                    JumpsRun++;
                    stepUntil = now + 1.4f;
                }
                else
                {
                    Level = StuckStep.Repath;
                    stepUntil = now + RepathSeconds;
                    SideSign = -SideSign;
                }
                break;
            case StuckStep.Repath:
                Level = StuckStep.AlternateApproach;
                stepUntil = now + AlternateSeconds;
                AlternateIndex++;
                break;
            // A failed AlternateApproach is final: Blocked rests 5 s before the ladder starts
            // again from None.
            case StuckStep.AlternateApproach:
                Level = StuckStep.Blocked;
                restUntil = now + BlockedRestSeconds;
                Blocks++;
                break;
        }
        return Level;
    }

    /// <summary>
    /// True only when level differs from lastActed and is not None; a change to None updates
    /// lastActed silently, so the same rung can fire again later.
    /// </summary>
    public bool Acts(StuckStep level, ref StuckStep lastActed)
    {
        if (level == lastActed)
            return false;
        lastActed = level;
        return level != StuckStep.None;
    }

    public static float AlternateAngle(int index)
    {
        // The double modulo keeps negative indices in 0..4, e.g. -1 maps to 4 (-120°).
        switch (((index % 5) + 5) % 5)
        {
            case 0: return 0f;
            case 1: return 60f;
            case 2: return -60f;
            case 3: return 120f;
            default: return -120f;
        }
    }

    public static void AlternatePoint(float goalX, float goalZ, float fromX, float fromZ,
        float ringRadius, int index, out float x, out float z)
    {
        // Turns the goal-to-body direction by the indexed angle and puts the point on a ring
        // around the goal, using +Z when the body is on the goal; e.g. goal (0,0), body (0,5),
        // radius 3 and index 1 give (-2.6,1.5).
        float dx = fromX - goalX;
        float dz = fromZ - goalZ;
        float mag = (float)Math.Sqrt((double)(dx * dx + dz * dz));
        if (mag < 0.0001f)
        {
            dx = 0f;
            dz = 1f;
            mag = 1f;
        }
        double radians = AlternateAngle(index) * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        float ux = dx / mag;
        float uz = dz / mag;
        float rx = (float)(ux * cos - uz * sin);
        float rz = (float)(ux * sin + uz * cos);
        x = goalX + rx * ringRadius;
        z = goalZ + rz * ringRadius;
    }

    public static void SideStepPoint(float x, float z, float dirX, float dirZ,
        int sign, float meters, out float px, out float pz)
    {
        float mag = (float)Math.Sqrt((double)(dirX * dirX + dirZ * dirZ));
        if (mag < 0.0001f)
        {
            dirX = 0f;
            dirZ = 1f;
            mag = 1f;
        }
        dirX /= mag;
        dirZ /= mag;
        // The side vector is the perpendicular (dirZ, -dirX); e.g. heading (0,1), sign 1 and 0.5 m
        // move the point to (x+0.5, z).
        float sideX = dirZ;
        float sideZ = -dirX;
        px = x + sideX * sign * meters;
        pz = z + sideZ * sign * meters;
    }
}
