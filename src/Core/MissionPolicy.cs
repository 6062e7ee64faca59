/*
 * Names mission kinds and outcomes, and carries one mission's progress: kind, token, goal text, an
 * optional anchor position, and a quota with a done count. Running is 0, so a default outcome
 * reads as still running.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One goal in words the player recognises.
    /// </summary>
    public enum MissionKind : int
    {
        None = 0,
        Collect = 1,
        Forage = 2,
        Harvest = 3,
        Survey = 4,
        Scout = 5,
        Economy = 6,
        CraftChain = 7,
        Build = 8,
        DeathRecovery = 9,
    }

    public enum MissionOutcome : int
    {
        Running = 0,
        Completed = 1,
        NothingFound = 2,
        Refused = 3,
        Blocked = 4,
        Cancelled = 5,
        Died = 6,
        OwnerLost = 7,
    }

    public struct MissionProgress
    {
        public MissionKind Kind;
        public long Token;
        public string Goal;
        /// <summary>
        /// When HasAnchor is false, AnchorX, AnchorY and AnchorZ hold no position; a default struct
        /// has it false.
        /// </summary>
        public bool HasAnchor;
        public float AnchorX;
        public float AnchorY;
        public float AnchorZ;
        public int Quota;
        public int Done;
    }
}
