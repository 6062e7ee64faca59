/*
 * Works out which by-product items picked up during a task should be hauled away. Baseline totals
 * eligible held units per prefab, and Cargo takes that snapshot away from a fresh total to give up
 * to six kinds, at most 1000 units each, in ordinal prefab order. Line formats what was moved. An
 * item qualifies only if it is a listed by-product other than the goal resource, has positive
 * units, is not equipped or a quest item, and has the default category.
 */
using System;using System.Collections.Generic;using System.Globalization;
namespace Altarex.Valheim.LivingCompanion.Core;
public static class HaulByProducts
{
    private static readonly HashSet<string> Items=new HashSet<string>(StringComparer.Ordinal){"Resin","FineWood","RoundLog","ElderBark","Blackwood","Frostwood","YggdrasilWood","Acorn","BeechSeeds","BirchSeeds","FirCone","PineCone","AncientSeed"};
    /// <summary>Known prefabs (trace).</summary>
    public static IReadOnlyCollection<string> Known=>Items;

    public static bool IsByProduct(string prefab,string goalResource)=>!string.IsNullOrEmpty(prefab)&&Items.Contains(prefab)&&!string.Equals(prefab,goalResource,StringComparison.Ordinal);
    private static bool Eligible(HaulItem item,string goalResource)=>item!=null&&item.Units>0&&!item.Equipped&&!item.Quest&&item.Category==default&&IsByProduct(item.Prefab,goalResource);
    public static Dictionary<string,int> Baseline(IReadOnlyList<HaulItem> held,string goalResource)
    {
        var baseline=new Dictionary<string,int>(StringComparer.Ordinal);
        if(held==null)return baseline;
        foreach(var item in held)if(Eligible(item,goalResource))
        {
            baseline.TryGetValue(item.Prefab,out int current);
            // Saturate rather than wrap.
            baseline[item.Prefab]=(int)Math.Min(int.MaxValue,(long)current+item.Units);
        }
        return baseline;
    }

    public static List<HaulCargo> Cargo(IReadOnlyList<HaulItem> held,IReadOnlyDictionary<string,int> baseline,string goalResource)
    {
        var cargo=new List<HaulCargo>();
        if(held==null)return cargo;
        var current=Baseline(held,goalResource);
        var prefabs=new List<string>(current.Keys);
        // Sorting makes the six-kind cutoff keep the same kinds each time.
        prefabs.Sort(StringComparer.Ordinal);
        foreach(string prefab in prefabs)
        {
            int reference=0;
            // A missing or non-positive baseline entry counts as zero, so 15 held against a
            // baseline of 10 hauls 5, and a new kind is hauled in full.
            if(baseline!=null&&baseline.TryGetValue(prefab,out int value)&&value>0)reference=value;
            long units=(long)current[prefab]-reference;
            if(units>=1)
            {
                // Saturate rather than wrap.
                cargo.Add(new HaulCargo{Prefab=prefab,Units=(int)Math.Min(units,MaximumUnitsPerKind)});
                if(cargo.Count>=HaulByProducts.MaximumKinds)break;
            }
        }
        return cargo;
    }

    public static string Line(IEnumerable<KeyValuePair<string,int>> moved,Func<string,string> name)
    {
        var parts=new List<string>();
        // Non-positive counts are skipped. Each part is the name, a multiplication sign and the
        // count in invariant digits, and the parts are joined by commas.
        if(moved!=null)foreach(var item in moved)if(item.Value>0)parts.Add(name(item.Key)+" ×"+item.Value.ToString(CultureInfo.InvariantCulture));
        return string.Join(", ",parts);
    }
    public const int MaximumKinds=6,MaximumUnitsPerKind=1000;
    public const double TripSeconds=60,StartWaitSeconds=30;
}

public static class HaulHomeOrderRules
{
    /// <summary>Классификация записи склада.</summary>
public static HomeOrderState Classify(bool homeRecord,bool recordIsThisGoal,bool recordEnded,bool goalDone,int remainingUnits)
    {
        if(!homeRecord||!recordIsThisGoal)return HomeOrderState.NotHome;
        if(!recordEnded)return HomeOrderState.Running;
        // An ended record is complete only when the goal is done and no units remain.
        return goalDone&&remainingUnits<=0?HomeOrderState.Complete:HomeOrderState.Incomplete;
    }
}
