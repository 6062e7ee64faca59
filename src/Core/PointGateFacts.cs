namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of what PointCommandGate checks before a pointed order or a recall: the
    /// switch, the UI, the aim, and the companion as the commander sees it. Distances in metres;
    /// DistanceToNpc is NaN while no companion was found.
    /// </summary>
    public struct PointGateFacts
    {
        public bool Enabled;
        public bool DialogueOpen;
        public bool OtherUiOpen;
        public bool HasAim;
        public float AimDistance;
        public float MaxDistance;
        public bool NetworkSolo;
        public bool NpcFound;
        public float DistanceToNpc;
        /// <summary>The companion's commander player id; 0 is none.</summary>
        public long Commander;
        /// <summary>The id of the player giving the order.</summary>
        public long ObservedPlayer;
        public bool Owner;
        public bool MemoryReady;
        public bool ClearSight;
        public bool Alive;
        public bool ValidState;
    }
}
