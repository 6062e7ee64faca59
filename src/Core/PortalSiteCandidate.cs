namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One place a portal might stand, facing Yaw, with what the world said of it.</summary>
    public struct PortalSiteCandidate
    {
        public float X, Y, Z, Yaw;
        /// <summary>Nothing solid in the portal's volume.</summary>
        public bool Clear;
        /// <summary>No liquid above the ground.</summary>
        public bool Dry;
        /// <summary>Ground found, and flat enough under all four probes.</summary>
        public bool Level;
        public bool WardOk;
        public bool Buildable;
        public bool WorkbenchInRange;
        public bool Roofed;
        /// <summary>Flat distance to the nearest standing portal.</summary>
        public float NearestPortal;

        /// <summary>Every check passed.</summary>
        public bool Usable => Clear && Dry && Level && WardOk && Buildable && WorkbenchInRange;
    }
}
