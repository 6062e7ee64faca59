namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The portal or dungeon door found at a departure point, as the host resolved it. The default
    /// value means nothing was found: PortalKnown and ExitKnown are false.
    /// </summary>
    public struct PortalResolved
    {
        public bool PortalKnown;
        public bool ExitKnown;
        public PortalKind Kind;
        public PortalPoint Exit;
        /// <summary>Degrees around the vertical axis the exit faces.</summary>
        public float ExitYaw;
        /// <summary>How far out from the exit a portal places who comes through.</summary>
        public float ExitDistance;
        /// <summary>The portal lets every item through (no cargo check).</summary>
        public bool AllowAllItems;
    }
}
