/*
 * Declares the vocabulary of a gather loop: action kinds, flight facts and verdicts, hold steps,
 * item kinds, a ladder of rungs beside a struct of per-item ladder facts, limit categories and
 * verdicts, and notes. Each enum here has a member at zero, so a zeroed field always names one of
 * None, Other, Running, Continue, Gather or Hand.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GatherActionKind
    {
        None = 0,
        Work = 1,
        Deposit = 2,
        WaitRespawn = 3,
        Idle = 4,
    }

    public struct GatherFlightFacts
    {
        public string FlightRef;
        public long SavedTask;
        public long RequestedTask;
        public bool ProgressKnown;
        public int Remaining;
        public bool ActivityFresh;
        public string ActivityCode;
        public double FlightAgeSeconds;
    }

    public enum GatherFlightVerdict
    {
        Running = 0,
        Completed = 1,
        Replaced = 2,
        Failed = 3,
    }

    public enum GatherHoldStep : byte
    {
        Continue = 0,
        HoldQuiet = 1,
        HoldAndSpeak = 2,
    }

    public enum GatherItemKind
    {
        Other = 0,
        Wood = 1,
        Stone = 2,
        Ore = 3,
        Flint = 4,
        Food = 5,
        Hide = 6,
        Trophy = 7,
        Fiber = 8,
        Fish = 9,
    }

    public struct GatherLadderFacts
    {
        public string Item;
        public bool HandExhausted;
        public bool ToolSourcesExhausted;
        public bool ToolInPack;
        public bool ToolCraftable;
        public bool ToolInputsHeld;
        public bool ToolCrafted;
    }

    /// <summary>
    /// Wood, Stone and Ore hold 1, 2 and 3 here, as they do in GatherItemKind, so a numeric cast
    /// keeps those three. Flint and the higher item kinds have no member here, so casting them
    /// gives an unnamed value.
    /// </summary>
    public enum GatherLimitCategory : byte
    {
        None = 0,
        Wood = 1,
        Stone = 2,
        Ore = 3,
    }

    public enum GatherLimitVerdict : byte
    {
        Gather = 0,
        Unlimited = 1,
        ExplicitOrder = 2,
        AtLimit = 3,
    }

    public enum GatherNote
    {
        None = 0,
        LoadLine = 1,
        LoadLineNoDeposit = 2,
        Waiting = 3,
        AllDangerous = 4,
        BatchCut = 5,
        Cluster = 6,
        Conditions = 7,
        RouteShorter = 8,
    }

    /// <summary>
    /// Values rise in the order Hand, ToolSources, CraftTool, Stop, so a numeric comparison between
    /// rungs follows that sequence.
    /// </summary>
    public enum GatherRung : byte
    {
        Hand = 0,
        ToolSources = 1,
        CraftTool = 2,
        Stop = 3,
    }
}
