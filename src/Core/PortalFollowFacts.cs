namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of everything PortalFollowRules.Evaluate decides on when the commander went
    /// through a portal. Distances are in metres, times in seconds.
    /// </summary>
    public struct PortalFollowFacts
    {
        public bool Executor;
        public bool FollowMode;
        public bool CommandChanged;
        public bool CommanderAlive;
        public bool Danger;
        public bool PortalKnown;
        public bool ExitKnown;
        public PortalKind Kind;
        public bool ExitMustBeLoaded;
        public bool WorldBlocksPortals;
        public bool BossBlocksPortals;
        public float NpcToCommanderAtEvent;
        public float EventAge;
        public bool WindowOpen;
        public float WindowRemaining;
        public bool NpcSurvivesJump;
        public float NpcToEntry;
        public float ApproachSpeed;
        public bool PathExists;
        public bool CargoTeleportable;
        public string BlockingItem;
        public bool ExitLoaded;
        public float ExitWaitSeconds;
        public float CommanderToExit;
        public float SecondsSinceLastTransit;
        public int Attempts;
        public bool TransitInProgress;
    }
}
