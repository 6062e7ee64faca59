/*
 * Limits and validators for foraging tasks: which prefabs may be gathered, the per-task quota of
 * 20, the allowed search radius, resume conditions and whether a pickup fits the quota, the area
 * and the carry weight. The shorter CanReceive overloads fill in the default radius and then the
 * stock carry weight.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

public static class ForagingRules
{
    public const int Quota=20;
    public const float Radius=12f;
    public const float DefaultSearchRadius=32f;
    public const float MaximumSearchRadius=64f;
    public const int TaskSchema=1;
    public const float StockCarryWeight=300f;
    static readonly HashSet<string> Allowed=new HashSet<string>(StringComparer.Ordinal)
    {"Wood","Stone","Flint","Raspberry","Blueberries","Mushroom","MushroomYellow","Dandelion","CopperOre","IronScrap"};
    /// <summary>
    /// Quest items and null names are never allowed, whatever their prefab.
    /// </summary>
    public static bool IsAllowed(string prefabName,bool questItem){return !questItem&&prefabName!=null&&Allowed.Contains(prefabName);}
    public static bool IsTargetable(string prefabName){return IsAllowed(prefabName,false)||TargetGatherResources.Admissible(prefabName);}
    /// <summary>
    /// A resume needs the current schema, a positive task id, 0 to 19 collected and a finite
    /// anchor.
    /// </summary>
    public static bool CanResume(int schema,long task,int collected,bool hasAnchor,float x,float y,float z){return schema==TaskSchema&&task>0&&(collected>=0)&&(collected<Quota)&&hasAnchor&&Finite(x)&&Finite(y)&&Finite(z);}
    /// <summary>
    /// Passes Radius, 12 m, as the search radius.
    /// </summary>
    public static bool CanReceive(int collected,int quantity,float currentWeight,float unitWeight,float anchorDistance,float interactionDistance){return CanReceive(collected,quantity,currentWeight,unitWeight,anchorDistance,interactionDistance,Radius);}
    /// <summary>
    /// The stack is bounded by Quota minus collected, not by limit minus collected. With limit 10,
    /// collected 8 and stack 5 this passes; Confirmed and Surplus then split the result into 10 and
    /// 3.
    /// </summary>
    public static bool StackFitsTask(int collected,int limit,int stack){return limit>=1&&limit<=Quota&&collected>=0&&collected<limit&&stack>=1&&stack<=Quota-collected;}
    /// <summary>
    /// Sums in long so large counts cannot overflow, then clamps to 0 through limit: 8 + 5 with
    /// limit 10 gives 10.
    /// </summary>
    public static int Confirmed(int collected,int received,int limit){return checked((int)Math.Max(0L,Math.Min((long)limit,(long)collected+received)));}
    /// <summary>
    /// Overshoot past the limit, with a negative limit treated as 0: 8 + 5 with limit 10 gives 3.
    /// </summary>
    public static int Surplus(int collected,int received,int limit){return (int)Math.Max(0L,(long)collected+received-Math.Max(0,limit));}
    public static bool ValidSearchRadius(float radius){
        // Accepts 12 to 64 m inclusive; NaN and infinity fail.
        return Finite(radius)&&radius>=Radius&&radius<=MaximumSearchRadius;
    }
    public static bool WithinSearchArea(float anchorDistance,float radius)
    {
        return ValidSearchRadius(radius)&&Finite(anchorDistance)&&anchorDistance>=0&&anchorDistance<=radius;
    }
    public static bool CanReceive(int collected,int quantity,float currentWeight,float unitWeight,float anchorDistance,
        float interactionDistance,float radius)
    {
        return CanReceive(collected,quantity,currentWeight,unitWeight,anchorDistance,
            interactionDistance,radius,StockCarryWeight);
    }
    public static bool CanReceive(int collected,int quantity,float currentWeight,float unitWeight,float anchorDistance,
        float interactionDistance,float radius,float maxWeight)
    {
        // Also requires the anchor within the search radius and interaction distance 0 to 2 m.
        if(collected<0 || collected>Quota || quantity<=0 || quantity>Quota-collected ||
            !Finite(currentWeight) || !Finite(unitWeight) || !Finite(anchorDistance) || !Finite(interactionDistance) ||
            currentWeight<0 || unitWeight<0 || anchorDistance<0 || anchorDistance>radius ||
            !ValidSearchRadius(radius) || interactionDistance<0 || interactionDistance>2f) return false;
        // The weight sum is computed in double. Weight 290 plus 2 items of 5 is exactly 300 and
        // passes against 300.
        return Finite(maxWeight) && maxWeight>0 && currentWeight+(double)unitWeight*quantity<=maxWeight;
    }
    static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
}

