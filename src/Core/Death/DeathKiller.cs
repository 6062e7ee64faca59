namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>The creature or player that struck last, and where it stood.</summary>
    public sealed class DeathKiller
    {
        public string Prefab = "";
        public string Name = "";
        public bool Boss;
        public bool HasPosition;
        public float X;
        public float Z;

        /// <summary>
        /// Texts are clean and within their limits and the position is finite.
        /// </summary>
        public bool Valid =>
            DeathIncident.Text(Prefab, 64) && DeathIncident.Text(Name, DeathIncident.MaximumItems)
            && DeathIncident.Finite(X) && DeathIncident.Finite(Z);
    }
}
