/*
 * Declares the hunt loop state: stages; chest, deposit, haul and loot states; death records;
 * ground facts; leg kinds; a loot forecast; pickup results; scout refusals; and a status snapshot
 * of counts, distances and flags. Every enum here is byte-backed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Roam (8) and Haul (9) come after Finished (6) and Halted (7), so a test such as Stage &gt;=
    /// Finished also matches Roam and Haul.
    /// </summary>
    public enum HuntStage : byte
    {
        Idle = 0,
        Search = 1,
        Walk = 2,
        Approach = 3,
        Engage = 4,
        Loot = 5,
        Finished = 6,
        Halted = 7,
        Roam = 8,
        Haul = 9,
    }

    /// <summary>
    /// None is 3, not 0, so a zeroed value reads Unknown.
    /// </summary>
    public enum HuntChestState : byte
    {
        Unknown = 0,
        Available = 1,
        Full = 2,
        None = 3,
    }

    /// <summary>
    /// A zeroed death has Id 0, a null prefab and Own false.
    /// </summary>
    public struct HuntDeath
    {
        public int Id;
        public string Prefab;
        public CampaignPoint Where;
        public bool Own;
    }

    /// <summary>
    /// A zeroed value reads Running.
    /// </summary>
    public enum HuntDepositState : byte
    {
        Running = 0,
        Done = 1,
        Failed = 2,
    }

    public struct HuntGroundFacts
    {
        public bool Known;
        public string Biome;
        public int Tier;
        public float Y;
        public float WaterDepth;
    }

    /// <summary>
    /// Idle is 4, not 0, so a zeroed value reads Unavailable.
    /// </summary>
    public enum HuntHaulState : byte
    {
        Unavailable = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
        Idle = 4,
    }

    public enum HuntLegKind : byte
    {
        None = 0,
        Spotted = 1,
        Frontier = 2,
        Revisit = 3,
        Patrol = 4,
    }

    public struct HuntLootForecast
    {
        public bool Known;
        public int Pending;
        public float DelaySeconds;
        public CampaignPoint Point;
    }

    public enum HuntLootState : byte
    {
        Idle = 0,
        Working = 1,
        Finished = 2,
        NoRoom = 3,
    }

    public struct HuntPickupResult
    {
        public bool Attempted;
        public bool Accepted;
        public bool NoRoom;
        public string Item;
        public int StackOnGround;
        public int Before;
        public int After;
        public string Reason;
    }

    public enum HuntScoutRefusal : byte
    {
        None = 0,
        AlreadyScouting = 1,
        BadRequest = 2,
        NoRight = 3,
        CommanderAway = 4,
        Busy = 5,
        NoMemory = 6,
        NoPlan = 7,
        CapReached = 8,
        Cooldown = 9,
        NotPermitted = 10,
        Unavailable = 11,
    }

    /// <summary>
    /// A zeroed status is at stage Idle with target risk Harmless, and every count and distance at
    /// 0.
    /// </summary>
    public struct HuntStatus
    {
        public HuntStage Stage;
        public string Subject;
        public string Item;
        public string TargetPrefab;
        public int Needed;
        public int Confirmed;
        public int Done;
        public int Kills;
        public int Chases;
        public int Shots;
        public int Misses;
        public float TargetDistance;
        public HuntRiskClass TargetRisk;
        public bool Roaming;
        public int KillGoal;
        public int OwnKills;
        public int Checked;
        public float LegDistance;
        public int OwedLoot;
        public int OutOfReach;
        public float SenseDistance;
        public bool SenseVisible;
        public float BeyondDistance;
        public int BeyondDirection;
        public bool Calming;
        public bool LootHeld;
        public float RestDistance;
    }
}
