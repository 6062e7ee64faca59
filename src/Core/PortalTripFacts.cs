namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What PortalTripPlanner.BackLeg needs to choose a portal pair for the way home: where the
    /// NPC and the base are and what blocks a portal right now.
    /// </summary>
    public struct PortalTripFacts
    {
        public PortalPoint Npc;
        public PortalPoint Base;
        public bool CargoTeleportable;
        /// <summary>Names of the carried items that keep a portal shut, for the refusal text.</summary>
        public string BlockingItems;
        public bool WorldBlocks;
        public bool BossBlocks;
        public float SecondsSinceLastTransit;
    }
}
