namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The one place the running mod remembers the player's choice.</summary>
public static class FastCraftPolicy
{
    /// <summary>
    /// A mutable static that is read on every call, so a change takes effect on the next craft or
    /// repair.
    /// </summary>
    public static bool Enabled = true;

    public static float CraftSeconds(float stockSeconds) =>
        FastCraftRules.CraftSeconds(stockSeconds, Enabled);

    public static float RepairHoldSeconds(float stockSeconds) =>
        FastCraftRules.RepairHoldSeconds(stockSeconds, Enabled);
}
