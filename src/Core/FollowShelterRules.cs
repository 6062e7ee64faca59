/*
 * Pure predicates for a commanded follower: whether it should get out of water first, and whether
 * a shelter need is only advisory, that is, not urgent enough to break off following.
 */
namespace Altarex.Valheim.LivingCompanion.Core;


public static class FollowShelterRules
{
    public static bool LeaveWaterFirst(bool nativeSwimming,bool inWater,bool onGround)
    {
        // && binds tighter than ||, so this reads as (nativeSwimming && !onGround) || inWater.
        // inWater alone is enough.
        return nativeSwimming&&!onGround||inWater;
    }
    public static bool Advisory(bool commandedFollow,SurvivalNeeds needs,SurvivalEnvironmentState currentEnvironment,
        bool recoveryInProgress,bool nativeWater,bool currentlyEncumbered,float health,float maxHealth,float stamina,float maxStamina)
    {
        if(!commandedFollow || (!needs.RequiresShelter && !recoveryInProgress) || needs.UnsafeEnvironment ||
            needs.RequiresRecovery || needs.RequiresUnloading || currentEnvironment.Freezing || currentEnvironment.Hazard ||
            nativeWater || currentlyEncumbered) return false;
        // Both bars must be valid and finite. For example, health 35 of 100 passes the 0.35 ratio,
        // while stamina 19 of 100 fails the 0.2 ratio.
        return SurvivalRules.Finite(health) && SurvivalRules.Finite(maxHealth) && maxHealth>0f && health>=0f && health<=maxHealth &&
            SurvivalRules.Finite(stamina) && SurvivalRules.Finite(maxStamina) && maxStamina>0f && stamina>=0f && stamina<=maxStamina &&
            health/maxHealth>=0.35f && stamina/maxStamina>=0.2f;
    }
}
