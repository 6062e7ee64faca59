namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>A place where the companion died before, and what killed her there.</summary>
    public sealed class DeathHotspot
    {
        public float X;
        public float Z;
        public float Radius;
        /// <summary>Deaths recorded within the hotspot.</summary>
        public int Deaths;
        /// <summary>A creature or player did the killing.</summary>
        public bool Creature;
        /// <summary>The place itself did: water, a fall, fire, frost and the like.</summary>
        public bool Environment;
    }
}
