namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether a project is standing where its pieces were asked for.
    /// </summary>
    public enum NearReach : byte
    {
        /// <summary>Close, and nothing between. Walk to it.</summary>
        Reachable,
        /// <summary>Close, but the straight line is blocked. Ask for a detour.</summary>
        Detour,
        /// <summary>Too far for this to be the building anything was aimed at.</summary>
        Sealed,
    }
}
