/*
 * Declares the data model for automatic work with no methods. It has a large facts struct of
 * times, rights, vitals, stock counts and station flags, a progress struct, enums for the job
 * kind, the end state and a long list of reasons, and a Flags enum of rights. The System import
 * supplies the Flags attribute.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// None is zero, so a default end reads as not ended. Done, Failed, Interrupted and TimedOut
    /// take values 1 to 4.
    /// </summary>
    public enum AutoWorkEnd : byte
    {
        None,
        Done,
        Failed,
        Interrupted,
        TimedOut
    }
    /// <summary>
    /// A default value has Enabled false, Rights None, every count zero and KeepStock null, so code
    /// reading KeepStock must allow for null. Copying the struct shares that array rather than
    /// duplicating it.
    /// </summary>
    public struct AutoWorkFacts
    {
        public double Now;
        public bool Enabled;
        /// <summary>
        /// Rights is a bit set, so several rights can be held at once; for example, Economy |
        /// Cooking equals 17.
        /// </summary>
        public AutoWorkRights Rights;
        public bool Ready;
        public bool RoleIdle;
        public bool OrderOpen;
        public bool Danger;
        public bool Sleeping;
        public bool Conversation;
        public bool InventoryLocked;
        public float SecondsSinceCommand;
        public float IdleSeconds;
        public float RequiredIdleSeconds;
        public float DayFraction;
        public bool TimeSkipping;
        public float HealthFraction;
        public float StaminaFraction;
        public bool Hungry;
        public bool HasFood;
        public bool HasHome;
        public float DistanceToHome;
        public float CommanderDistanceToHome;
        public int WoodStock;
        public int WoodTarget;
        public int StoneStock;
        public int StoneTarget;
        /// <summary>
        /// Stock counts come paired with Known flags. A zero WoodStock on its own looks the same
        /// for an empty store and for a default value that was never filled.
        /// </summary>
        public bool WoodStockKnown;
        public bool StoneStockKnown;
        public bool WoodChest;
        public bool StoneChest;
        public bool WoodTool;
        public bool StoneTool;
        public int PackWood;
        public int PackStone;
        public int DepositLine;
        public bool DepositChest;
        public bool ToolWorn;
        public int JobsToday;
        public int MaxJobsPerDay;
        public int PortionUnits;
        public bool FoodKnown;
        public bool FoodStations;
        public int FoodWant;
        public int FoodMake;
        public bool FishingEnabled;
        public bool RodReady;
        public bool WaterNear;
        public bool Overweight;
        public bool FishStockKnown;
        public bool FishChest;
        public bool FishCommanderNear;
        public int Bait;
        public int FishStock;
        public int FishTarget;
        public int PackFish;
        public int MaxCatch;
        public int CookedFishStock;
        public int FishCookMake;
        public bool UpkeepKnown;
        public int FireEmpty;
        public int FireLow;
        public int FireUnits;
        public int FireShort;
        public UpkeepNeed TendNeed;
        public int TendUnits;
        public bool TendShort;
        public bool TendFuelOnly;
        public bool TendCoalReady;
        public TendMode TendMode;
        public UpkeepNeed CoalNeed;
        public int CoalUnits;
        public int CoalStock;
        public int CoalTarget;
        public bool CoalNoKiln;
        public bool CoalNoWood;
        public int PackProducts;
        public bool CollectKnown;
        public bool CollectChest;
        public bool CollectNoRoom;
        public int CollectUnits;
        public int CollectTargets;
        public int CollectFull;
        public bool RepairKnown;
        public bool RepairHammer;
        public bool RepairHammerChest;
        public int RepairPieces;
        public int RepairNoStation;
        public bool KeepStockKnown;
        public KeepStockLine[] KeepStock;
    }
    /// <summary>
    /// None is zero, so an unset kind names no job, and the fourteen job kinds take values 1 to 14.
    /// </summary>
    public enum AutoWorkKind : byte
    {
        None,
        Eat,
        Rest,
        ReturnHome,
        Deposit,
        Repair,
        GatherWood,
        GatherStone,
        CookStock,
        Fish,
        Refuel,
        TendSmelter,
        Collect,
        RepairBase,
        KeepStock
    }
    /// <summary>
    /// Progress carries its own Now, separate from the one in AutoWorkFacts, so the two can differ
    /// when they are filled at different moments.
    /// </summary>
    public struct AutoWorkProgress
    {
        public double Now;
        public bool CommandReplaced;
        public bool Danger;
        public bool Revoked;
        public bool Executing;
        public int Units;
        public bool AtHome;
        public bool Recovered;
        public bool Blocked;
        public bool CommanderLeft;
    }
    /// <summary>
    /// Reasons are numbered from zero in declaration order up to KeepStockNoCookRight at 65, which
    /// still fits the byte backing. Adding a member in the middle renumbers every later reason.
    /// </summary>
    public enum AutoWorkReason : byte
    {
        None,
        Disabled,
        NoRights,
        InvalidInput,
        NotReady,
        Busy,
        Danger,
        Unwell,
        Sleeping,
        Conversation,
        InventoryLocked,
        RoleBusy,
        FreshCommand,
        NotIdleYet,
        TimeUnknown,
        NotDaylight,
        NoHome,
        HomeTooFar,
        CommanderAway,
        NotFed,
        StockUnknown,
        StockEnough,
        NoChest,
        NoTool,
        DailyLimit,
        Cooldown,
        NothingToDo,
        Hungry,
        LowVigor,
        PackLoaded,
        ToolWorn,
        WoodLow,
        StoneLow,
        GoingHome,
        FoodShort,
        NoStation,
        NoRod,
        NoBait,
        NoWater,
        LowStamina,
        Overweight,
        FoodLow,
        FishCatch,
        FishLoaded,
        FishLow,
        FireEmpty,
        FireLow,
        StationDry,
        StationIdle,
        CoalNeeded,
        CoalLow,
        ProductsLoaded,
        NoFuelStock,
        NoSupply,
        NoWoodForCoal,
        NoKiln,
        CollectReady,
        StationDryFuel,
        BaseDamaged,
        NoHammer,
        NoBuildStation,
        KeepStockLow,
        KeepStockNoInput,
        KeepStockNoStation,
        KeepStockNoRecipe,
        KeepStockNoCookRight
    }
    /// <summary>
    /// These are int-backed flags with six bits, so all rights together equal 63, and a value with
    /// no bit set is None.
    /// </summary>
    [Flags]
    public enum AutoWorkRights
    {
        None = 0,
        Economy = 1 << 0,
        RestAtHome = 1 << 1,
        EatWhenHungry = 1 << 2,
        Repair = 1 << 3,
        Cooking = 1 << 4,
        BaseUpkeep = 1 << 5
    }
}
