/*
 * Declares the planning vocabulary for goals: coverage, goal and node kinds, numeric limits on
 * ids, amounts, bill lines, depth, nodes, runs, alternatives and steps, load status, quantity
 * modes, sources, statuses and step kinds. Every enum here is byte-backed.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A zeroed value reads Obtainable, the first member.
    /// </summary>
    public enum GoalCoverage : byte
    {
        Obtainable = 0,
        Incomplete = 1,
        NoRoute = 2,
        Unknown = 3,
    }

    public enum GoalKind : byte
    {
        Item = 0,
        Piece = 1,
        StationLevel = 2,
        Structure = 3,
    }

    public static class GoalLimits
    {
        public const int MaximumId = 96;
        public const int MaximumAmount = 10000;
        public const int MaximumBillLines = 32;
        public const int MaximumDepth = 16;
        public const int MaximumNodes = 4000;
        public const int MaximumRuns = 400;
        public const int MaximumAlternatives = 8;
        public const int MaximumSteps = 120;
    }

    /// <summary>
    /// A zeroed value reads Missing.
    /// </summary>
    public enum GoalLoadStatus : byte
    {
        Missing = 0,
        Ok = 1,
        Corrupt = 2,
        Foreign = 3,
        Unsupported = 4,
    }

    public enum GoalNodeKind : byte
    {
        Item = 0,
        Tool = 1,
        Station = 2,
        Piece = 3,
        Key = 4,
        Place = 5,
        Structure = 6,
        Raw = 7,
    }

    /// <summary>
    /// Members start at 1 with nothing at 0, so a zeroed field holds a value that names no mode.
    /// </summary>
    public enum GoalQuantityMode : byte
    {
        NewUnits = 1,
        Deliver = 2,
        TargetStock = 3,
    }

    /// <summary>
    /// Some names shared with GoalStepKind carry other numbers: Chop is 7 here and 3 there, while
    /// Fish and Sell are 17 and 18 in both.
    /// </summary>
    public enum GoalSource : byte
    {
        None = 0,
        Pack = 1,
        Chest = 2,
        Craft = 3,
        Convert = 4,
        Build = 5,
        Pickup = 6,
        Chop = 7,
        Mine = 8,
        Harvest = 9,
        Hunt = 10,
        Loot = 11,
        Trade = 12,
        Boss = 13,
        Standing = 14,
        Planned = 15,
        ClearSite = 16,
        Fish = 17,
        Sell = 18,
    }

    /// <summary>
    /// Already and Reached are extra names for Satisfied (0), so all three are one value and
    /// Enum.ToString may print any of them.
    /// </summary>
    public enum GoalStatus : byte
    {
        Satisfied = 0,
        Ready = 1,
        Blocked = 2,
        Invalid = 3,
        Already = Satisfied,
        Reached = Satisfied,
    }

    public enum GoalStepKind : byte
    {
        TakeFromChest = 0,
        FindPlace = 1,
        Pickup = 2,
        Chop = 3,
        Mine = 4,
        Harvest = 5,
        Hunt = 6,
        Loot = 7,
        Trade = 8,
        FightBoss = 9,
        DepositHome = 10,
        Craft = 11,
        Convert = 12,
        Build = 13,
        ClearSite = 14,
        BuildShelter = 15,
        BuildStructure = 16,
        Fish = 17,
        Sell = 18,
    }
}
