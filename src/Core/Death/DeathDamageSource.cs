namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>One hit taken before the death: what dealt it, how hard, from how far and when.</summary>
    public sealed class DeathDamageSource
    {
        public DeathSourceKind Kind;
        public string Name = "";
        public float Damage;
        /// <summary>-1 when the distance is not known.</summary>
        public float DistanceMeters = -1f;
        public float SecondsBeforeDeath;
    }
}
