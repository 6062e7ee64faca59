namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of what PortalTravelRules.Evaluate decides on while the NPC walks to a portal
    /// on its own errand. Distances are in metres, times in seconds.
    /// </summary>
    public struct PortalTravelFacts
    {
        public bool Executor;
        public bool CommandChanged;
        public bool Retreating;
        public bool PortalKnown;
        public bool ExitKnown;
        public bool WorldBlocksPortals;
        public bool BossBlocksPortals;
        public bool CargoTeleportable;
        public bool Danger;
        public bool TransitInProgress;
        public float SecondsSinceLastTransit;
        public float DistanceToEntry;
        public float EnterRadius;
        public bool PathExists;
        public bool ExitLoaded;
        public float ExitWaitSeconds;
        public int Attempts;
        public bool ExitBiomeUnready;
    }
}
