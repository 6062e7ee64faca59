namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One part of the builder's own design: a planned part of the batch or a finished piece.</summary>
    public sealed class StructureObstacleOwnPart
    {
        public string Prefab = "";
        /// <summary>The placed piece's id; empty while not placed.</summary>
        public string ObjectId = "";
        public float X, Y, Z;
        /// <summary>The piece is finished and standing.</summary>
        public bool Standing;
    }
}
