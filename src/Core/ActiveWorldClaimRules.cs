namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Whether the keep-alive may take ownership of an object in a far zone it keeps loaded, so the
/// objects around the companion go on simulating after the engine released them.
/// </summary>
public static class ActiveWorldClaimRules
{
    /// <summary>
    /// Only for a real session, a lease that keeps zones loaded and no kill switch. The companion's
    /// own object is taken when no one owns it, or alone in the world (no peers). Any other object
    /// must be persistent and ownerless: an owned one belongs to a peer and is never taken.
    /// </summary>
    public static bool MayClaim(bool persistent, bool hasOwner, long session, int peers,
        bool keepLoaded, bool killed, bool ownObject)
    {
        if (session == 0L || !keepLoaded || killed) return false;
        if (ownObject) return !hasOwner || peers <= 0;
        return persistent && !hasOwner;
    }
}
