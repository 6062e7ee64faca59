namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Who is in or near a doorway the companion is about to pass.</summary>
    public struct DoorwayFacts
    {
        /// <summary>The companion's place in the queue; 0 goes first.</summary>
        public int Rank;
        public bool CommanderInDoorway;
        public int OthersInDoorway;
        public int LowerRankApproaching;
        public float DistanceToDoor;
        public float SecondsHeld;
    }
}
