namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Every bool is false in a zeroed input, Enabled included.
    /// </summary>
    public struct JumpLinkInput
    {
        /// <summary>The switch</summary>
        public bool Enabled;
        /// <summary>The path to the goal is complete</summary>
        public bool FullPath;
        /// <summary>… and does not simply end at the blockage</summary>
        public bool PartialPathEnd;
        /// <summary>Under attack right now</summary>
        public bool InCombat;
        /// <summary>Ship, interior, station area, boss area</summary>
        public bool OnShipOrInterior;
        /// <summary>Is there actually something solid between? The ray</summary>
        public bool BlockerSolid;
        /// <summary>What's in the way</summary>
        public ObstacleKind Kind;
        /// <summary>The NPC has to be in motion</summary>
        public bool Moving;
        /// <summary>Fire or damaging ground (boss strip)</summary>
        public bool FireOrHazard;
        /// <summary>Belay budget</summary>
        public int JumpTries;
        /// <summary>
        /// The upper bound for JumpTries, counted in the same attempts.
        /// </summary>
        public int JumpTriesMax;
        /// <summary>Jump in: STEP | JUMP | DETOUR | BLOCKED</summary>
        public ObstacleJumpPlan JumpIn;
        /// <summary>From the landing onward only Pathfinding has a finished line home?</summary>
        public bool TargetPathFromLanding;
        public bool WayOutPathFull;
        /// <summary>Can the landing reach the player's way?</summary>
        public bool LandingReachesHome;
        /// <summary>Jump out: STEP | JUMP | DETOUR | BLOCKED</summary>
        public ObstacleJumpPlan JumpOut;
        /// <summary>Can, after the jump, at least rest the remainder (DETOUR/STEP from now)?</summary>
        public bool JumpOutLandsBack;
        /// <summary>Carry weight of the commander right now</summary>
        public float CarryWeight;
        /// <summary>
        /// Read together with CarryWeight, in the same unit.
        /// </summary>
        public float CarryLimit;
    }

    /// <summary>
    /// Link is 0, so a zeroed verdict reads as Link. Every refusal carries an explicit nonzero
    /// value.
    /// </summary>
    public enum JumpLinkVerdict : byte
    {
        /// <summary>Go, jump link</summary>
        Link = 0,

        /// <summary>
        /// The refusals are numbered 1 to 13 explicitly, so reordering the members does not change
        /// their numbers.
        /// </summary>
        Disabled = 1,
        NotNeeded = 2,
        NoPartialPath = 3,
        InCombat = 4,
        Protected = 5,
        NothingSolid = 6,
        NotJumpable = 7,
        FireOrHazard = 8,
        BudgetExhausted = 9,
        JumpInRefused = 10,
        TargetUnreachable = 11,
        NoWayOut = 12,
        Overloaded = 13,
    }
}
