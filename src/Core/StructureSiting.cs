using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// This holds the planned change (depth, length, width, per-op change and radius) together with
    /// the companion's current stone, stamina, tool and rights, so one decision sees both.
    /// </summary>
    public struct TerrainJob
    {
        public TerrainAction Action;
        public float DepthMetres;
        public float LengthMetres;
        public float WidthMetres;
        public bool WaterBelow;
        public float ChangePerOpMetres;
        public float OpRadiusMetres;
        public int StoneCostPerOp;
        public bool NeedsWorkbench;
        public float NearBuiltMeters;
        public bool Warded;
        public bool InLocation;
        public bool InDungeon;
        public bool RightToReshape;
        public bool ToolHeld;
        public bool WorkbenchNear;
        public bool Combat;
        public float ToolDurability;
        public int Stone;
        public float Stamina;
        public float MaxStamina;
        public float StaminaPerOp;
        public bool TerrainWorkAvailable;
    }

    /// <summary>
    /// Ready is value 0, so an unset outcome reads as Ready.
    /// </summary>
    public enum TerrainOutcome : byte
    {
        /// <summary>The companion may do the earth work.</summary>
        Ready,
        /// <summary>The ground is already level: nothing to do.</summary>
        NotNeeded,
        /// <summary>Build rights are missing or contested here.</summary>
        NoRight,
        NoTool,
        ToolWorn,
        NoStone,
        /// <summary>Restoring the ground needs the workbench; none in reach.</summary>
        NoStation,
        NearBuilding,
        Warded,
        Location,
        Dungeon,
        TooDeep,
        TooLong,
        Wet,
        Tired,
        Combat,
        Budget,
        /// <summary>The game's ground evidence is not available.</summary>
        Unsupported,
        NotAvailable,
        Disabled,
        WrongMode,
        AlreadyTried,
    }

    /// <summary>
    /// StoneNeeded is an int like TerrainJob.Stone, and StaminaNeeded and DurabilityNeeded are
    /// floats like Stamina and ToolDurability, so each can be compared with its counterpart.
    /// </summary>
    public struct TerrainPlan
    {
        public TerrainOutcome Outcome;
        public int Ops;
        public int StoneNeeded;
        public float StaminaNeeded;
        public float DurabilityNeeded;
    }

}
