/*
 * Decides when a blocked walk should be pathed again, and remembers the largest damage each recent
 * attacker dealt. The retry checks are plain threshold tests. ObservedThreatDamage is a fixed
 * four-slot table kept packed in its first count entries: Record fills it, Known reads it, and
 * Forget or Clear empty it.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core;

public static class NavigationRetryRules
{
    public const float RetryAfterSeconds = 12f;
    public const float DestinationMovedMeters = 6f;
    public const int RestartedFailures = 1;
    public const float CombatRetryAfterSeconds = 3f;

    /// <summary>
    /// Task walks never retry here. Otherwise either condition is enough: blocked 5 s with the goal
    /// moved 7 m retries, and so does blocked 12 s with no move. A NaN input refuses.
    /// </summary>
    public static bool ShouldRetryAfterBlock(bool taskMovement, float blockedSeconds,
        float destinationMovedMeters)
    {
        if (taskMovement) return false;
        if (float.IsNaN(blockedSeconds) || float.IsNaN(destinationMovedMeters)) return false;
        return blockedSeconds >= RetryAfterSeconds ||
            destinationMovedMeters >= DestinationMovedMeters;
    }

    /// <summary>
    /// The same test as above, with a 3 s wait and no task exemption.
    /// </summary>
    public static bool ShouldRetryCombatWalk(float blockedSeconds,
        float destinationMovedMeters)
    {
        if (float.IsNaN(blockedSeconds) || float.IsNaN(destinationMovedMeters)) return false;
        return blockedSeconds >= CombatRetryAfterSeconds ||
            destinationMovedMeters >= DestinationMovedMeters;
    }
}

// The largest damage actually taken from each attacker within the
// last two minutes, for at most four attackers at a time.
public sealed class ObservedThreatDamage
{
    public const int Capacity = 4;
    public const float RetentionSeconds = 120f;

    private readonly int[] ids = new int[Capacity];
    private readonly float[] damage = new float[Capacity];
    private readonly float[] lastHit = new float[Capacity];
    private int count;

    public void Record(int attackerId, float actualDamage, float now)
    {
        if (!Finite(actualDamage) || actualDamage <= 0f || !Finite(now)) return;
        int slot = Find(attackerId);
        if (slot < 0)
        {
            // When the table is full, the slot with the smallest lastHit is evicted; on a tie the
            // lower slot goes.
            if (count < Capacity) slot = count++;
            else
            {
                // Evict the oldest entry.
                slot = 0;
                for (int k = 1; k < count; k++)
                    if (lastHit[k] < lastHit[slot]) slot = k;
            }
            ids[slot] = attackerId;
            // A new occupant starts from zero, so it never inherits the evicted attacker's damage.
            damage[slot] = 0f;
        }
        // A tracked attacker keeps the largest of its hits, and every hit refreshes the time.
        damage[slot] = Math.Max(damage[slot], actualDamage);
        lastHit[slot] = now;
    }

    public float Known(int attackerId, float now)
    {
        int slot = Find(attackerId);
        if (slot < 0 || !Finite(now)) return 0f;
        float age = now - lastHit[slot];
        // The negated test also rejects a negative age. With a hit at 10 s, a read at 129.9 gives
        // the damage and a read at 130 gives 0.
        if (!(age >= 0f) || age >= RetentionSeconds) return 0f;
        return damage[slot];
    }

    public void Forget(int attackerId)
    {
        int slot = Find(attackerId);
        if (slot < 0) return;
        // Swap-remove keeps the slots packed.
        count--;
        // Moves the last entry into the freed slot. When the removed entry was the last one, it
        // copies onto itself.
        ids[slot] = ids[count];
        damage[slot] = damage[count];
        lastHit[slot] = lastHit[count];
    }

    /// <summary>
    /// The arrays keep stale values. Find scans only the first count slots, and Record zeroes the
    /// damage of each new slot.
    /// </summary>
    public void Clear() => count = 0;

    private int Find(int attackerId)
    {
        for (int i = 0; i < count; i++)
            if (ids[i] == attackerId) return i;
        return -1;
    }

    private static bool Finite(float value) => !(float.IsNaN(value) || float.IsInfinity(value));
}
