namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Pure bounded earth-work planning.</summary>
public static class ObstacleTerrainRules
{
    public const float MaximumDepth = 1.5f;
    public const float MaximumLength = 6f;
    /// <summary>Extra metres kept clear beyond the protection radius and the operation radius.</summary>
    public const float ProtectMargin = 2f;
    public const float StaminaReserveFraction = 0.4f;
    public const float DurabilityReserve = 5f;
    public const float DurabilityPerOp = 1f;
    public const int MaximumOps = 12;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    public static TerrainPlan Plan(in TerrainJob j, float protectRadius)
    {
        TerrainPlan p = default;
        if (j.Action == TerrainAction.None || !Finite(j.DepthMetres) || j.DepthMetres <= 0.05f) { p.Outcome = TerrainOutcome.NotNeeded; return p; }
        if (!Finite(j.LengthMetres) || !Finite(j.WidthMetres) || j.LengthMetres < 0f || j.WidthMetres < 0f ||
            !Finite(j.ChangePerOpMetres) || j.ChangePerOpMetres <= 0f || !Finite(j.OpRadiusMetres) || j.OpRadiusMetres <= 0f) { p.Outcome = TerrainOutcome.Unsupported; return p; }
        if (!j.TerrainWorkAvailable) { p.Outcome = TerrainOutcome.NotAvailable; return p; }
        if (j.Warded) { p.Outcome = TerrainOutcome.Warded; return p; }
        if (j.InDungeon) { p.Outcome = TerrainOutcome.Dungeon; return p; }
        if (j.InLocation) { p.Outcome = TerrainOutcome.Location; return p; }
        if (TreeBaseProtectRules.Enabled(protectRadius) && (float.IsNaN(j.NearBuiltMeters) || j.NearBuiltMeters <= protectRadius + j.OpRadiusMetres + ProtectMargin)) { p.Outcome = TerrainOutcome.NearBuilding; return p; }
        if (j.WaterBelow) { p.Outcome = TerrainOutcome.Wet; return p; }
        if (j.DepthMetres > MaximumDepth) { p.Outcome = TerrainOutcome.TooDeep; return p; }
        if (j.LengthMetres > MaximumLength) { p.Outcome = TerrainOutcome.TooLong; return p; }
        if (!j.RightToReshape) { p.Outcome = TerrainOutcome.NoRight; return p; }
        if (j.Combat) { p.Outcome = TerrainOutcome.Combat; return p; }
        if (!j.ToolHeld) { p.Outcome = TerrainOutcome.NoTool; return p; }
        // Adjacent rectangular work must be represented only by the exact bounded number of raise operations.
        int verticalOperations = (int)System.Math.Ceiling((double)(j.DepthMetres / j.ChangePerOpMetres - 0.0001f));
        int lengthOperations = System.Math.Max(1, (int)System.Math.Ceiling((double)(System.Math.Max(j.LengthMetres, 0.01f) / (2f * j.OpRadiusMetres) - 0.0001f)));
        int widthOperations = System.Math.Max(1, (int)System.Math.Ceiling((double)(System.Math.Max(j.WidthMetres, 0.01f) / (2f * j.OpRadiusMetres) - 0.0001f)));
        long rawOperations = (long)verticalOperations * lengthOperations * widthOperations;
        if (rawOperations > MaximumOps) { p.Outcome = TerrainOutcome.Budget; p.Ops = (int)System.Math.Min(int.MaxValue, rawOperations); return p; }
        p.Ops = (int)rawOperations;
        p.StoneNeeded = p.Ops * System.Math.Max(0, j.StoneCostPerOp);
        p.StaminaNeeded = p.Ops * System.Math.Max(0f, j.StaminaPerOp);
        p.DurabilityNeeded = p.Ops * DurabilityPerOp;
        if (j.NeedsWorkbench && !j.WorkbenchNear) { p.Outcome = TerrainOutcome.NoStation; return p; }
        if (j.Stone < p.StoneNeeded) { p.Outcome = TerrainOutcome.NoStone; return p; }
        if (!Finite(j.ToolDurability) || j.ToolDurability < p.DurabilityNeeded + DurabilityReserve) { p.Outcome = TerrainOutcome.ToolWorn; return p; }
        if (!Finite(j.Stamina) || !Finite(j.MaxStamina) || j.MaxStamina <= 0f || j.Stamina - p.StaminaNeeded < j.MaxStamina * StaminaReserveFraction) { p.Outcome = TerrainOutcome.Tired; return p; }
        p.Outcome = TerrainOutcome.Ready;
        return p;
    }
}
