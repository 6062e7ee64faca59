/*
 * Strikes only while collected plus ready pickable units still fall short of the limit. Otherwise
 * it holds for pickup, or reports the quota reached when the inputs are invalid.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
public static class HarvestQuotaRules
{
    public static HarvestStrikeDecision Decide(int limit,int collected,long readyPickableUnits)
    {
        if(limit<=0||collected<0||collected>=limit)return HarvestStrikeDecision.QuotaReached;
        if(readyPickableUnits<0)readyPickableUnits=0;
        return collected+readyPickableUnits<limit?HarvestStrikeDecision.Strike:HarvestStrikeDecision.HoldPickupPending;
    }
}
