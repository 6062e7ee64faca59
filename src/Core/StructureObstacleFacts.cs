namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the builder knows of one obstacle in the way of a planned part.</summary>
    public sealed class StructureObstacleFacts
    {
        /// <summary>The obstacle is the builder's own body.</summary>
        public bool IsBuilder;
        /// <summary>The obstacle is a built piece.</summary>
        public bool IsPiece;
        /// <summary>The "plan/index" marker the piece carries; empty when none.</summary>
        public string Marker = "";
        public string ObjectId = "";
        /// <summary>The piece's id is in the build journal.</summary>
        public bool InJournal;
        public string Prefab = "";
        /// <summary>The prefab the blocked part wants to place.</summary>
        public string PlannedPrefab = "";
        public float X, Y, Z;
        /// <summary>How far the piece stands from the planned point; NaN when unknown.</summary>
        public float DistanceToPoint = float.NaN;
    }
}
