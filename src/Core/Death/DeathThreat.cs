namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>A hostile seen near the companion when she died.</summary>
    public sealed class DeathThreat
    {
        public string Name = "";
        public float DistanceMeters;
        public float X;
        public float Z;
    }
}
