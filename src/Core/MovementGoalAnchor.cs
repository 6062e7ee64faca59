using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Testable anchor bookkeeping for the supervision window: a goal of the same
/// task may refine its geometry within 1.5 m without counting as a change; a
/// return to a position seen for the same task in the last 10 s counts as a
/// flip-back, anything else as a new target. Counts only.
/// </summary>
public sealed class MovementGoalAnchor
{
    public const float NewTargetMeters = 1.5f;
    public const float FlipBackSeconds = 10f;
    /// <summary>
    /// Ring of the last four anchors that were left. The oldest entry is overwritten first.
    /// </summary>
    private const int Memory = 4;

    private readonly float[] memX = new float[Memory];
    private readonly float[] memZ = new float[Memory];
    private readonly float[] memAt = new float[Memory];
    private readonly long[] memId = new long[Memory];

    private bool known;
    private float lastX;
    private float lastZ;
    private long lastId;
    private int memCount;
    private int memHead;

    public int Changes { get; private set; }
    public int FlipBacks { get; private set; }

    /// <summary>
    /// Counters survive Clear, and only the anchor and the memory are dropped.
    /// </summary>
    public void Clear()
    {
        known = false;
        memCount = memHead = 0;
    }

    private static bool Finite(float v) => !(float.IsNaN(v) || float.IsInfinity(v));

    public bool Update(float now, float x, float z, long taskId)
    {
        if (!Finite(now) || !Finite(x) || !Finite(z))
            return false;
        // The first goal only sets the anchor and counts nothing.
        if (!known)
        {
            known = true;
            lastX = x;
            lastZ = z;
            lastId = taskId;
            return false;
        }
        // A refinement moves the anchor along with it, so small steps of drift never count as a
        // change.
        if (taskId == lastId && MovementPathRules.Distance2(lastX, lastZ, x, z) <= NewTargetMeters)
        {
            lastX = x;
            lastZ = z;
            return false;
        }
        bool flipBack = false;
        for (int i = 0; i < memCount && !flipBack; i++)
        {
            flipBack = memId[i] == taskId
                && now - memAt[i] <= FlipBackSeconds
                && MovementPathRules.Distance2(memX[i], memZ[i], x, z) <= NewTargetMeters;
        }
        // Stores the anchor being left, stamped with the current time, so a flip-back means
        // returning to a goal abandoned within 10 s.
        Remember(now);
        lastX = x;
        lastZ = z;
        lastId = taskId;
        if (flipBack)
        {
            FlipBacks++;
            return false;
        }
        Changes++;
        return true;
    }

    private void Remember(float now)
    {
        memX[memHead] = lastX;
        memZ[memHead] = lastZ;
        memId[memHead] = lastId;
        memAt[memHead] = now;
        memHead = (memHead + 1) % Memory;
        if (memCount < Memory)
            memCount++;
    }
}
