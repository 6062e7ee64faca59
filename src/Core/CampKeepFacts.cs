namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What CampKeeping.MaintenanceDue needs to know before looking over a standing camp.</summary>
    public struct CampKeepFacts
    {
        public bool AutoRepair;
        public bool Idle;
        public bool Threat;
        public bool CommanderInLeash;
        public bool JobActive;
        public bool HaveCamp;
        public bool Closed;
        public bool Gone;
        public float DistanceToCamp;
        public long NowTicks;
        public long NextKeepTicks;
        public int RepairAttempts;
    }
}
