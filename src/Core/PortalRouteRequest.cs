namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What PortalRoutePlanner.Plan needs to choose between walking and a portal: where the NPC
    /// stands, where it goes, and what blocks a portal right now.
    /// </summary>
    public struct PortalRouteRequest
    {
        public PortalPoint Npc;
        public PortalPoint Destination;
        /// <summary>Take a portal even when walking would be as short.</summary>
        public bool ForcePortal;
        /// <summary>The carried cargo may go through the chosen portal.</summary>
        public bool CargoOk;
        /// <summary>Names of the carried items that keep a portal shut, for the refusal text.</summary>
        public string BlockingItems;
        public bool WorldBlocks;
        public bool BossBlocks;
        public float SecondsSinceLastTransit;
    }
}
