namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What is known of a container before it may take part in a sort; ChestSortRules.Evaluate reads it in order.</summary>
    public struct ChestSortContainerFacts
    {
        public bool HasContainer;
        public bool HasPiece;
        public bool PlacedByPlayer;
        public bool IsVehicle;
        public bool Loaded;
        public bool Owner;
        public bool InUse;
        public bool WardOk;
        public bool AccessOk;
        public bool KeepSign;
        public bool Readable;
        public bool InRange;
        public bool Visible;
    }
}
