/*
 * Enumerates the seventeen permission identifiers, from RestAtHome at zero to Language at sixteen,
 * numbered in declaration order.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PermissionId
    {
        RestAtHome,
        WorkNearHome,
        CampaignAutonomy,
        CampaignBoss,
        CampaignDungeon,
        CampaignBuild,
        CampaignFarTravel,
        CampaignContainers,
        AutoEat,
        RepairGear,
        HaulToChest,
        NoLeave,
        AutonomousTrips,
        Reports,
        Farm,
        Trusted,
        Language
    }
}
