/*
 * Declares the work-source flags and the data for yielding: candidate targets, per-frame input,
 * the step result, and the enums for its actions, phases, ends, triggers and blocks.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Byte-backed flags with eight bits, from Autonomy at 1 to Stock at 128. All, at 255, sets
    /// every one of them, and Farm | Stock is 144.
    /// </summary>
    [Flags]
    public enum WorkSources : byte {
        None = 0, Autonomy = 1, Body = 2, Smelters = 4, Fires = 8, Farm = 16,
        Husbandry = 32, Activity = 64, Stock = 128, All = 255
    }

    public enum YieldAction { None, MoveToTarget, Hold, MoveHome }

    public enum YieldBlock
    {
        None,
        Invalid,
        Combat,
        Working,
        Busy,
        Cooldown,
        Budget,
        TooFar,
        NotApproaching,
        NotInWay,
        NoRoom
    }

    public enum YieldBypassReason : byte { None, Terminal, Stall }

    /// <summary>One target inside a failing area, as the yielding subsystem sees it.
    /// </summary>
    public struct YieldCandidate
    {
        /// <summary>
        /// Three floats declared on one line. Side is an int whose values the type does not limit.
        /// </summary>
        public float X, Z, Distance;
        public int Side;
        public bool Safe;
        public float Clearance;
    }

    public enum YieldEnd
    {
        None,
        Passed,
        Returned,
        Timeout,
        NoProgress,
        Aborted,
        Interrupted,
        Lingered
    }

    /// <summary>
    /// Now is a float here, not the double used by most other inputs.
    /// </summary>
    public struct YieldFrame
    {
        public float Now;
        public float NpcX;
        public float NpcZ;
        public float CommanderDistance;
        public float ClosingSpeed;
        public bool Abort;
    }

    public enum YieldPhase { Idle, Stepping, Holding, Returning }

    /// <summary>
    /// Default gives None, Idle and None, the zero member of each enum.
    /// </summary>
    public struct YieldStep
    {
        public YieldAction Action;
        public YieldPhase Phase;
        public YieldEnd End;
    }

    public enum YieldTrigger { None, Approach, Doorway }
}
