using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the Unity side read for one portal order; PortalBuildRules.Decide owns the
    /// decision.</summary>
    public struct PortalBuildFacts
    {
        public PortalBuildMode Mode;
        public bool Temporary;
        /// <summary>The name the player gave, or "".</summary>
        public string SpokenName;
        /// <summary>A word for where the companion stands (its biome), used for a tag when no name is given.</summary>
        public string PlaceWord;
        public bool Ready;
        public bool Busy;
        public bool BuildRight;
        public bool RecipeKnown;
        public bool HammerReady;
        public bool HomeKnown;
        /// <summary>Flat distance to the home point; infinity without one.</summary>
        public float HomeMeters;
        /// <summary>The bill's items the companion holds, by prefab id.</summary>
        public IReadOnlyDictionary<string, int> Held;
        /// <summary>Tags of every portal of the world.</summary>
        public IReadOnlyList<string> WorldTags;
        public bool WorkbenchInRange;
        public bool Interior;
        public bool OnShip;
        public bool InWater;
        public bool NoBuildZone;
        public bool WardBlocked;
        public bool SiteFound;
        public bool SiteRoofed;
    }
}
