namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Reading a flying boss's numbers.</summary>
    public static class BossAirRead
    {
        /// <summary>Neither NaN nor infinite.</summary>
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
