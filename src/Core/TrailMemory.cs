using System;

namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// The trail memory: a fixed set of cells the player has walked through, which later routes
/// prefer.
/// </summary>
/// <remarks>
/// Recently walked cells are remembered and memory is bounded: a fixed-capacity direct-mapped
/// table of 8 m cells with no dynamic allocation beyond the table itself. A cell that lands on a
/// taken slot replaces what was there.
/// </remarks>
public sealed class TrailMemory
{
    /// <summary>Bounded capacity.</summary>
    public const int Capacity = 4096;
    /// <summary>Cell size in metres.</summary>
    public const float CellMeters = 8f;

    /// <summary>Live cells (for the session status only).</summary>
    public int Count => count;

    // long.MinValue marks an empty slot.
    private readonly long[] keys = new long[Capacity];
    private int count;

    public TrailMemory()
    {
        // A zero key is the real cell at the origin, so every slot must start at the empty marker
        // instead.
        for (int i = 0; i < Capacity; i++) keys[i] = long.MinValue;
    }

    private static long Key(float x, float z)
    {
        long ix = (long)Math.Floor(x / CellMeters);
        long iz = (long)Math.Floor(z / CellMeters);
        // The mask keeps a negative z index from sign-extending over the x index in the high 32
        // bits.
        return (ix << 32) ^ (iz & 0xffffffffL);
    }

    /// <summary>
    /// The signed 52-bit shift can yield a negative value, and the mask folds it into 0..4095.
    /// </summary>
    private static int Slot(long key)
    {
        // Fibonacci hash: the top bits of the product pick the slot.
        return (int)((uint)((key * unchecked((long)0x9E3779B97F4A7C15)) >> 52)) & (Capacity - 1);
    }

    public void Mark(float x, float z)
    {
        if (!FarRouteRules.Finite(x) || !FarRouteRules.Finite(z)) return;
        long key = Key(x, z);
        int slot = Slot(key);
        // Count rises only when an empty slot is filled; evicting another cell keeps it unchanged,
        // so it counts occupied slots.
        if (keys[slot] == long.MinValue) count++;
        keys[slot] = key;
    }

    public bool Has(float x, float z)
    {
        if (!FarRouteRules.Finite(x) || !FarRouteRules.Finite(z)) return false;
        long key = Key(x, z);
        // The full key is compared, so a cell evicted by a colliding one reads as not walked.
        return keys[Slot(key)] == key;
    }

    public void Clear()
    {
        for (int i = 0; i < Capacity; i++) keys[i] = long.MinValue;
        count = 0;
    }
}
