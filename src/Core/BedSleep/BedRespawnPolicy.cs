namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

/// <summary>
/// Kind is the decision. Reason is a readable English explanation of it.
/// </summary>
public struct BedRespawnSite
{
    public BedRespawnKind Kind;
    public string Reason;
    public override string ToString() { return Kind + ": " + Reason; }
}

/// <summary>
/// Where a revived companion should stand, decided at the single
/// revival-and-placement seam.  The companion never owns the bed: the policy
/// only refuses when the claimed bed is demonstrably unusable.
/// </summary>
public static class BedRespawnRules
{
    /// <summary>
    /// Past this the bed cannot be known loaded, so placing there could drop
    /// the body into unloaded terrain.
    /// </summary>
    public const float MaximumBedToPlayerMetres = 48f;

    /// <summary>
    /// Checks run in order, and the first that fails falls back to NextToPlayer with its reason.
    /// AtBed comes only when every check passes. A non-finite distance counts as too far.
    /// </summary>
    public static BedRespawnSite Choose(in BedRespawnInput i)
    {
        if (!i.Enabled)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "respawn at the bed is switched off" };
        if (!i.HasRecord)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "no claimed bed is remembered" };
        if (!i.BedLoaded)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "the remembered bed is not loaded" };
        if (!i.BedIntact)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "the bed is destroyed" };
        if (!i.BedOwnerAllows)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "the bed belongs to somebody else now" };
        if (!BedSleepRules.Finite(i.BedToPlayer) || i.BedToPlayer > MaximumBedToPlayerMetres)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "the bed is too far from the player to be certainly loaded" };
        if (!i.BedSiteSafe)
            return new BedRespawnSite { Kind = BedRespawnKind.NextToPlayer, Reason = "an enemy is near the bed" };
        return new BedRespawnSite { Kind = BedRespawnKind.AtBed, Reason = "the claimed bed is intact, loaded and near" };
    }
}
