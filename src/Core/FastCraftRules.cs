namespace Altarex.Valheim.LivingCompanion.Core;

using System;

/// <summary>Turns the player's craft-time preference into the value the game uses.
/// Off keeps the stock time, and a broken reading stays broken.</summary>
public static class FastCraftRules
{
    /// <summary>
    /// Fast mode keeps a quarter of the stock time.
    /// </summary>
    public const float Factor = 1f / 4f;
    public const float CraftFloorSeconds = 0.4f;
    public const float RepairHoldFloorSeconds = 0.25f;

    public static float CraftSeconds(float stockSeconds, bool fast) =>
        Scale(stockSeconds, fast, CraftFloorSeconds);

    public static float RepairHoldSeconds(float stockSeconds, bool fast) =>
        Scale(stockSeconds, fast, RepairHoldFloorSeconds);

    static float Scale(float stockSeconds, bool fast, float floor)
    {
        if (!fast || float.IsNaN(stockSeconds) || float.IsInfinity(stockSeconds)
            || stockSeconds <= 0f) return stockSeconds;
        // Stock 10 s gives 2.5 s. Stock 1 s gives 0.25, raised to the 0.4 craft floor. Stock 0.3 s
        // stays 0.3, because Min never makes it longer than stock. NaN, infinite or non-positive
        // input is returned unchanged.
        return Math.Min(stockSeconds, Math.Max(floor, stockSeconds * Factor));
    }
}
