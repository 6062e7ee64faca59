namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the errand tells the world before it is observed.</summary>
    public struct DungeonObserveRequest
    {
        public float Dt;
        public double Now;
        public DungeonSpec Spec;
        public DungeonStage Stage;
        public long CrossingToken;
        public DungeonPoint Entry;
    }
}
