/*
 * One piece's game-side reading. StructureComparer checks it against a model result, and Judge
 * uses it alone. Present starts true.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One piece as the game reports it.</summary>
    public sealed class StructureObservation
    {
        public string Id = "";

        public float Support;
        public float MinSupport;
        public float MaxSupport;
        public bool HaveSupport;

        public float HealthRatio = 1f;
        public bool Destroyed;
        public bool Present = true;
    }
}
