/*
 * Picks which drops within a 10-unit sweep a gatherer collects, and whether strikes wait for them.
 * A drop is eligible only when takeable, with a positive stack no larger than the remaining quota
 * and a distance from 0 to the radius. NextDrop returns the index of the nearest eligible drop, or
 * -1, and PendingDrops counts the eligible drops.
 */
using System;using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;
public readonly struct SweepDrop
{public readonly int Id;public readonly int Stack;public readonly float Distance;public readonly bool Takeable;
public SweepDrop(int id,int stack,float distance,bool takeable){Id=id;Stack=stack;Distance=distance;Takeable=takeable;}}
public static class HarvestSweepRules
{public const float SweepRadius=10f;
public const float RescanAfterPickupSeconds=0f,RescanIdleSeconds=1f,PickupDelaySeconds=.5f;
public static bool Takes(in SweepDrop drop,int remaining)=>drop.Takeable&&drop.Stack>0&&drop.Stack<=remaining&&!float.IsNaN(drop.Distance)&&drop.Distance>=0&&drop.Distance<=SweepRadius;
/// <summary>Ближайшая из своих; при равенстве расстояний — меньший id, чтобы пересборы списка
/// не меняли выбор.</summary>
public static int NextDrop(IReadOnlyList<SweepDrop> drops,int remaining){int best=-1;for(int i=0;i<drops.Count;i++){var d=drops[i];if(!Takes(in d,remaining))continue;if(best<0||d.Distance<drops[best].Distance||d.Distance==drops[best].Distance&&d.Id<drops[best].Id)best=i;}return best;}
public static int PendingDrops(IReadOnlyList<SweepDrop> drops,int remaining){int n=0;for(int i=0;i<drops.Count;i++){var d=drops[i];if(Takes(in d,remaining))n++;}return n;}

/// <summary>
/// Strikes are held while any drop is pending, until the held time passes the maximum; a NaN time
/// ends the hold.
/// </summary>
public static bool HoldStrikes(int pendingDrops,double heldSeconds,double maximumSeconds)=>pendingDrops>0&&!double.IsNaN(heldSeconds)&&heldSeconds<=maximumSeconds;
/// <summary>
/// Rescans at once while drops remain, otherwise after one second.
/// </summary>
public static float RescanDelay(int pendingDrops)=>pendingDrops>0?RescanAfterPickupSeconds:RescanIdleSeconds;
}
