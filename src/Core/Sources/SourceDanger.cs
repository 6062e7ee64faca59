namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>A danger the companion saw near sources, weighed for the trip's risk.</summary>
    public sealed class SourceDanger
    {
        public float X;
        public float Z;
        public long ObservedTicks;
        /// <summary>How much the danger counts; permanent dangers weigh 60.</summary>
        public int Weight;
        public bool Permanent;
    }
}
