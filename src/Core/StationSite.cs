namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a kept standing site was refused a cheaper rebuild block.</summary>
    public enum StationSiteRefusal : byte
    {
        /// <summary>
        /// None is value 0, so an unset refusal reads as no refusal.
        /// </summary>
        None,
        NotLoaded,
        Uneven,
        Water,
        Interior,
        NoBuildZone,
        WardDenied,
        WrongBiome,
        /// <summary>A piece we did not place is there.</summary>
        Occupied,
        /// <summary>Terrain, crops, or another person's land blocks the platform.</summary>
        Obstacle,
        /// <summary>The anchor is farther than a station's work range.</summary>
        OutOfStationRange,
        /// <summary>An extension is farther from its anchor than the link allows.</summary>
        ExtensionRange,
        TooCrowded,
        FireHazard,
        TooFarFromBase,
        /// <summary>No safe leg of the route to the site.</summary>
        Unreachable,
        /// <summary>A covered, walled station's smoke hole would be capped.</summary>
        SmokeBlocked,
        /// <summary>
        /// BlocksPassage follows Other. Adding refusals only at the end keeps every existing byte
        /// value unchanged.
        /// </summary>
        Other,
        /// <summary>A site entrance or doorway would be blocked.</summary>
        BlocksPassage,
    }

    /// <summary>What a kept site was placed as.</summary>
    public enum StationSiteRole : byte
    {
        /// <summary>An anchor: a fresh, grouped, or extension-less site.</summary>
        Anchored,
        /// <summary>Attached to a remembered anchor station.</summary>
        Extension,
    }
}
