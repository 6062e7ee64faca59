/*
 * Decides how a walker deals with terrain: whether a ledge is stepped, jumped, detoured or blocks,
 * whether drops and points are fit to stand on, and how to line up with and pass a gap. JumpApex
 * supplies the apex that Ledge compares heights against, and the gap helpers share one tolerance
 * derived from gap width and body radius. Ledge, the drop checks and PointSafe turn non-finite
 * input into the cautious answer.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class MovementTerrainRules
{
    public const float StepUpMax = 0.35f;
    public const float JumpSafetyFactor = 0.65f;
    public const float JumpMaxLedge = 1.0f;
    public const float MinDetourForJump = 5.0f;
    public const float JumpStaminaFloor = 0.4f;
    public const float MinTopDepth = 0.8f;
    public const float MinRunUp = 1.0f;
    public const float DropSafe = 1.0f;
    public const float DropHard = 2.5f;
    public const float WaterWade = 0.45f;
    public const float MaxWalkSlopeDegrees = 42f;

    private static bool Finite(float v) => !(float.IsNaN(v) || float.IsInfinity(v));

    public static float JumpApex(float jumpForce, float gravity, float jumpSkill01)
    {
        if (!Finite(jumpForce) || !Finite(gravity) || jumpForce <= 0f || gravity == 0f)
            return 0f;
        float skill = Finite(jumpSkill01) ? Math.Max(0f, Math.Min(1f, jumpSkill01)) : 0f;
        // Launch speed rises with skill by up to 40% through the JumpStaminaFloor factor, and the
        // apex is v²/2|g|; e.g. force 6, skill 0.5 and gravity 20 give v = 7.2 and an apex of
        // 1.296 m.
        float speed = jumpForce * (1f + JumpStaminaFloor * skill);
        float a = Math.Abs(gravity);
        return (speed * speed) / (2f * a);
    }

    public static LedgeVerdict Ledge(float height, float apex, float detourExtra, bool detourExists,
        float stamina, float maxStamina, bool topDeepEnough, bool runUpClear, bool headroomClear,
        bool encumbered, bool inWater)
    {
        // A missing or negative height is never stepped or jumped.
        if (!Finite(height) || height < 0f)
            return detourExists ? LedgeVerdict.Detour : LedgeVerdict.Blocked;
        if (height <= StepUpMax)
            return LedgeVerdict.Step;

        // A jump needs every body and space condition, a ledge of at most 1 m and at most 65% of
        // the apex, and stamina of at least 40% of max; e.g. an apex of 1.3 m allows up to 0.845
        // m.
        bool practicable = !encumbered && !inWater
            && topDeepEnough && runUpClear && headroomClear
            && Finite(apex) && apex > 0f && height <= JumpMaxLedge
            && height <= apex * JumpSafetyFactor
            && Finite(stamina) && Finite(maxStamina) && maxStamina > 0f
            && stamina >= maxStamina * JumpStaminaFloor;

        // A practicable jump still yields to an existing detour unless that detour adds 5 m or
        // more.
        if (practicable && (!detourExists || (Finite(detourExtra) && detourExtra >= MinDetourForJump)))
            return LedgeVerdict.Jump;
        return detourExists ? LedgeVerdict.Detour : LedgeVerdict.Blocked;
    }

    public static bool DropWalkable(float dropMeters) => Finite(dropMeters) && dropMeters <= DropSafe;
    public static bool DropForbidden(float dropMeters) => !Finite(dropMeters) || dropMeters >= DropHard;

    public static bool PointSafe(bool supported, float dropAround, float liquidDepth, float slopeDegrees,
        bool hazard, bool swimAgent)
    {
        if (!supported || hazard)
            return false;
        if (!Finite(dropAround) || dropAround > DropSafe)
            return false;
        if (!Finite(slopeDegrees) || slopeDegrees > MaxWalkSlopeDegrees)
            return false;
        if (!Finite(liquidDepth))
            return false;
        // Depth only limits non-swimmers, who may wade up to 0.45 m.
        return swimAgent || liquidDepth <= WaterWade;
    }

    /// <summary>
    /// Puts the standoff point on the gap's axis, on the side chosen by side's sign, with +Z used
    /// for a zero axis; e.g. gap (0,0), axis (3,4), side -1 and standoff 2 give (-1.2,-1.6).
    /// </summary>
    public static void GapApproach(float gapX, float gapZ, float axisX, float axisZ, float side,
        float standoff, out float x, out float z)
    {
        float mag = (float)Math.Sqrt((double)(axisX * axisX + axisZ * axisZ));
        if (mag < 0.0001f)
        {
            axisX = 0f;
            axisZ = 1f;
            mag = 1f;
        }
        axisX /= mag;
        axisZ /= mag;
        float sign = side >= 0f ? 1f : -1f;
        x = gapX + axisX * sign * standoff;
        z = gapZ + axisZ * sign * standoff;
    }

    /// <summary>
    /// Half the width minus the body radius and 0.1 m, never below 0.05 m; e.g. width 1.6 and
    /// radius 0.4 give 0.3.
    /// </summary>
    public static float GapTolerance(float gapWidth, float bodyRadius)
        => Math.Max(0.05f, gapWidth * 0.5f - bodyRadius - 0.1f);

    public static bool GapAligned(float lateral, float headingErrorDegrees, float gapWidth, float bodyRadius)
        => Finite(lateral) && Finite(headingErrorDegrees)
            && Math.Abs(lateral) <= GapTolerance(gapWidth, bodyRadius)
            && Math.Abs(headingErrorDegrees) <= 25f;

    public static float GapSteer(float lateral, float gapWidth, float bodyRadius)
    {
        float tolerance = GapTolerance(gapWidth, bodyRadius);
        // Within half the tolerance no correction is given; beyond it the steering opposes the
        // lateral error, e.g. lateral 0.5 gives -0.5.
        if (!Finite(lateral) || Math.Abs(lateral) <= tolerance * 0.5f)
            return 0f;
        return Math.Max(-1f, Math.Min(1f, -lateral / Math.Max(0.5f, Math.Abs(lateral) + 0.5f)));
    }

    /// <summary>
    /// A gap fits when it leaves the body's diameter plus 0.2 m.
    /// </summary>
    public static bool GapFits(float gapWidth, float bodyRadius)
        => Finite(gapWidth) && Finite(bodyRadius) && gapWidth >= bodyRadius * 2f + 0.2f;

    public static bool WadeAcceptable(float liquidDepth, bool swimAgent)
        => Finite(liquidDepth) && (swimAgent || liquidDepth <= WaterWade);
}
