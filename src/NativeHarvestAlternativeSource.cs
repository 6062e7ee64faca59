/*
 * Finds native harvestable world objects (trees, logs, rocks, destructibles) around a companion by
 * physics overlap scans. Each hit collider is resolved to its source component, and only the
 * nearest collider per source is kept. WithinReach fills a caller-owned list with every source
 * inside tool reach, sorted by distance, and attaches a validated NativeHarvestTarget to at most
 * eight of them. TryFind returns one replacement target inside a radius around an anchor; the
 * caller may rerank candidates and veto them. Both methods share static collider buffers that are
 * cleared after each scan, and TryFind publishes its counters in static fields that can be read
 * after it returns.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion {
internal static class NativeHarvestAlternativeSources {
 /// <summary>
 /// Size of TryFind's collider buffer. A scan that fills it completely may have dropped further
 /// colliders, so it is flagged ScanIncomplete.
 /// </summary>
 internal const int ColliderBudget=2048;
 // Validation and vetoing observed by the most recent TryFind scan.
 internal static int LastValidated;
 /// <summary>
 /// Counts sources that passed validation but were then refused by the veto callback.
 /// </summary>
 internal static int LastVetoed;
 /// <summary>
 /// Holds the latest non-empty deferred text from NativeHarvestTargets.Valid, or stays empty when
 /// no candidate produced one.
 /// </summary>
 internal static string LastRefusal="";
 /// <summary>
 /// Reused by every TryFind call, while nearColliders serves WithinReach. WithinReach does not
 /// track whether its 256 slots were filled.
 /// </summary>
 private static readonly Collider[] colliders=new Collider[ColliderBudget];
 private static readonly Collider[] nearColliders=new Collider[256];
 // How many nearer candidates may be fully validated per pass.
 private const int ValidationBudget=8;
 private const int MaximumVetoes=16;
 /// <summary>
 /// A null target yields the default key. Otherwise the key is built from the ZDOID's user and id
 /// halves, the same shape TryFind and WithinReach pass to the excluded callback.
 /// </summary>
 internal static HarvestSourceKey KeyOf(NativeHarvestTarget target){ return target==null?default(HarvestSourceKey):new HarvestSourceKey(target.SourceId.UserID,target.SourceId.ID); }
 // The surface point used as the source's measured position.
 internal static Vector3 ClosestPoint(Collider collider,Vector3 from){ return NativeHarvestTargets.SurfacePoint(collider,from,true); }
 // The total health of the object as it currently stands. Only objects
 // whose maximum health is known here are included.
 internal static bool TryHealth(NativeHarvestTarget target,out float health){
  // Health stays NaN whenever the method returns false.
  health=float.NaN;
  if(target==null||!target.Source)return false;
  var View=target.Source.GetComponent<ZNetView>();
  if(!View||!View.IsValid())return false;
  float Maximum;
  // The component's own m_health is the default when the ZDO stores no health value. MineRock and
  // MineRock5 sources fall through to false.
  if(target.Source as TreeBase is TreeBase Base)Maximum=Base.m_health;
  else if(target.Source as TreeLog is TreeLog Log)Maximum=Log.m_health;
  else if(target.Source as Destructible is Destructible D)Maximum=D.m_health;
  else return false;
  // Example: an untouched TreeBase with m_health 200 and no stored value reads back 200. A damaged
  // one returns whatever value the ZDO holds.
  health=View.GetZDO().GetFloat(ZDOVars.s_health,Maximum);
  return !float.IsNaN(health)&&!float.IsInfinity(health);
 }
 private static Component SourceOf(Collider collider){
  // Components are tried in a fixed order, so an object carrying both TreeBase and Destructible
  // resolves as TreeBase. The result is null when no type matches or IsNativeSource refuses it.
  var Host=Projectile.FindHitObject(collider);
  if(!Host)return null;
  Component Source=Host.GetComponent<TreeBase>();
  if(Source==null)Source=Host.GetComponent<TreeLog>();
  if(Source==null)Source=Host.GetComponent<MineRock>();
  if(Source==null)Source=Host.GetComponent<MineRock5>();
  if(Source==null)Source=Host.GetComponent<Destructible>();
  return Source==null||!NativeHarvestTargets.IsNativeSource(Source)?null:Source;
 }
 // The executing instance, evaluated with the tier and kind it itself
 // reports, not with the requested prefab.
 private static bool Describe(Component source,GameObject registered,string output,out int tier,out NativeHarvestSourceKind kind){
  // Tier -1 is the failure marker checked at the end.
  tier=-1;kind=NativeHarvestSourceKind.Tree;
  if(source as TreeBase is TreeBase Base){tier=Base.m_minToolTier;kind=NativeHarvestSourceKind.Tree;}
  else if(source as TreeLog is TreeLog Log){tier=Log.m_minToolTier;kind=NativeHarvestSourceKind.Log;}
  else if(source as MineRock is MineRock Rock){tier=Rock.m_minToolTier;kind=NativeHarvestSourceKind.MineRock;}
  else if(source as MineRock5 is MineRock5 Rock5){tier=Rock5.m_minToolTier;kind=NativeHarvestSourceKind.MineRock5;}
  else if(source as Destructible is Destructible D&&D.m_destructibleType==DestructibleType.Tree){tier=D.m_minToolTier;kind=NativeHarvestSourceKind.TreeDestructible;}
  else if(source as Destructible is Destructible sack&&NativeHarvestTargets.SackMayYield(sack,output)){
   // Sacks and deposits are classified by comparing the live instance with the registered prefab's
   // Destructible. A prefab without one rejects the source.
   var Loaded=registered.GetComponent<Destructible>();
   if(!Loaded||!NativeHarvestTargets.ClassifySack(sack,Loaded,output))return false;
   tier=sack.m_minToolTier;kind=NativeHarvestSourceKind.Sack;
  }
  else if(source as Destructible is Destructible deposit){
   var Registered=registered.GetComponent<Destructible>();
   // ClassifyDeposit supplies both kind and tier through its out parameters.
   if(!Registered||!NativeHarvestTargets.ClassifyDeposit(deposit,Registered,output,out kind,out tier))return false;
  }
  else return false;
  return tier>=0;
 }
 // Native sources within the effective reach of the tool around the
 // character. `into` is cleared first so the caller may reuse the list
 // without allocating per scan. A failed scan yields zero candidates.
 internal static int WithinReach(CompanionHumanoid body,string prefab,Vector3 anchor,float radius,Vector3 origin,
   float reach,Func<HarvestSourceKey,bool> excluded,List<NearSource> into){
  into.Clear();
  // `!(reach>0f)` also rejects a NaN reach. Summing the origin's components catches NaN or
  // infinity in any axis with one test.
  if(!body||!ZNetScene.instance||!ZoneSystem.instance||excluded==null||!(reach>0f)||float.IsInfinity(reach)||float.IsNaN(origin.x+origin.y+origin.z)||float.IsInfinity(origin.x+origin.y+origin.z)||float.IsNaN(radius)||float.IsInfinity(radius))return 0;
  // Example: 5 becomes 12 and 100 becomes 64. This radius only feeds Valid, while the sphere
  // itself uses reach.
  radius=Mathf.Clamp(radius,12f,64f);
  try{
   // The sphere is padded by half a metre. The exact test on the measured surface distance follows
   // below.
   int Found=Physics.OverlapSphereNonAlloc(origin,reach+0.5f,nearColliders,
     LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid"),QueryTriggerInteraction.Ignore);
   // Keyed by instance ID, so each source keeps only the collider whose surface point is nearest
   // to the origin.
   var Best=new Dictionary<int,NearSource>();
   for(int I=0;I<Mathf.Min(Found,nearColliders.Length);I++){
    var Collider=nearColliders[I];
    if(!Collider||!Collider.enabled||Collider.isTrigger||!Collider.gameObject.activeInHierarchy)continue;
    var Source=SourceOf(Collider);if(!NativeHarvestTargets.LyingKind(Source))continue;
    // Build pieces, plants and anything with WearNTear are skipped.
    if(Collider.GetComponentInParent<Piece>()||Collider.GetComponentInParent<Plant>()||Source.GetComponent<WearNTear>())continue;
    var Surface=NativeHarvestTargets.SurfacePoint(Collider,origin,true);
    if(float.IsNaN(Surface.x+Surface.y+Surface.z)||float.IsInfinity(Surface.x+Surface.y+Surface.z))continue;
    float Measured=Vector3.Distance(origin,Surface);
    if(!HarvestInPlaceRules.WithinReach(Measured,reach))continue;
    int Id=Source.GetInstanceID();
    NearSource Old;
    if(!Best.TryGetValue(Id,out Old)||Measured<Old.Distance)
     Best[Id]=new NearSource{Source=Source,Collider=Collider,Point=Surface,Distance=Measured};
   }
   // Cleared so the shared buffer starts empty on the next scan.
   Array.Clear(nearColliders,0,nearColliders.Length);
   into.AddRange(Best.Values);
   into.Sort((a,b)=>a.Distance.CompareTo(b.Distance));
   // Only Describe successes are counted, so a candidate that later fails Valid still uses one of
   // the eight slots.
   int Validated=0;
   // Entries never validated keep Order null but stay in the list.
   foreach(var Source in into){
    if(Validated>=ValidationBudget)break;
    if(!NativeHarvestTargets.MayYield(Source.Source,prefab))continue;
    var Identity=Source.Source.GetComponent<ZNetView>();
    if(!Identity||!Identity.IsValid()||Identity.GetZDO().m_uid==ZDOID.None)continue;
    ZDOID Id=Identity.GetZDO().m_uid;
    if(excluded(new HarvestSourceKey(Id.UserID,Id.ID)))continue;
    var Prototype=ZNetScene.instance.GetPrefab(Identity.GetZDO().GetPrefab());
    if(!Prototype||!Describe(Source.Source,Prototype,prefab,out int Tier,out NativeHarvestSourceKind Kind))continue;
    Validated++;
    var Native=new NativeHarvestTarget{Source=Source.Source,Observer=body,HitCollider=Source.Collider,HitPoint=Source.Point,
     RequestedPrefab=prefab,NativeIdentity=Prototype.name,SourceId=Id,PrefabHash=Identity.GetZDO().GetPrefab(),
     ToolTier=Tier,SourceKind=Kind,RequiredSkill=NativeHarvestTargets.SkillOf(Kind)};
    if(!NativeHarvestTargets.Valid(Native,prefab,anchor,radius,out _))continue;
    Source.Order=Native;
   }
   // The count includes every in-reach source, not only those carrying an Order.
   return into.Count;
  }catch(Exception){Array.Clear(nearColliders,0,nearColliders.Length);into.Clear();return 0;}
 }
 // One replacement source: the first, by closeness to the body, whose whole
 // validation passes. `rank` optionally reorders the nearest candidates by
 // score; `veto` may refuse a source that passed validation.
 internal static bool TryFind(CompanionHumanoid body,string prefab,Vector3 anchor,float radius,
   Func<HarvestSourceKey,bool> excluded,out NativeHarvestTarget target,out int skippedExcluded,
   out string reason,Func<Component,float,float> rank=null,Func<NativeHarvestTarget,bool> veto=null){
  target=null;skippedExcluded=0;LastRefusal="";LastValidated=LastVetoed=0;reason=PluginText.T("harvest.the_local_harvest_scene_is_not_ready_yet");
  if(!body||!ZNetScene.instance||!ZoneSystem.instance||excluded==null||float.IsNaN(radius)||
   float.IsInfinity(radius)||float.IsNaN(anchor.x+anchor.y+anchor.z)||float.IsInfinity(anchor.x+anchor.y+anchor.z))return false;
  radius=Mathf.Clamp(radius,12f,64f);
  try{
   // Distances for ordering are measured from chest height, while inclusion is measured from the
   // anchor.
   Vector3 Origin=body.transform.position+Vector3.up*.8f;
   int Found=Physics.OverlapSphereNonAlloc(anchor,radius,colliders,
     LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid"),
     QueryTriggerInteraction.Ignore);
   // Found equal to the buffer length means the overlap may have been truncated.
   bool ScanIncomplete=Found>=colliders.Length;
   var proposals=new Dictionary<int,Proposal>();
   // Excluded sources are remembered by instance ID, so a source with several colliders is counted
   // once in skippedExcluded.
   var rejectedSources=new HashSet<int>();
   for(int I=0;I<Mathf.Min(Found,colliders.Length);I++){
    var Collider=colliders[I];
    if(!Collider||!Collider.enabled||Collider.isTrigger||!Collider.gameObject.activeInHierarchy)continue;
    var Source=SourceOf(Collider);if(!Source||!NativeHarvestTargets.MayYield(Source,prefab))continue;
    int SourceId=Source.GetInstanceID();if(rejectedSources.Contains(SourceId))continue;
    var Identity=Source.GetComponent<ZNetView>();
    if(!Identity||!Identity.IsValid()||Identity.GetZDO().m_uid==ZDOID.None)continue;
    ZDOID Id=Identity.GetZDO().m_uid;
    if(excluded(new HarvestSourceKey(Id.UserID,Id.ID))){rejectedSources.Add(SourceId);continue;}
    Vector3 Point=NativeHarvestTargets.SurfacePoint(Collider,Origin,false);
    if(float.IsNaN(Point.x+Point.y+Point.z)||float.IsInfinity(Point.x+Point.y+Point.z)||Vector3.Distance(anchor,Point)>radius)continue;
    // Squared distance is only used for ordering and is what rank receives.
    var Distance=(Point-Origin).sqrMagnitude;
    Proposal Old;if(!proposals.TryGetValue(SourceId,out Old)||Distance<Old.Distance)proposals[SourceId]=new Proposal{Source=Source,Collider=Collider,Point=Point,Distance=Distance};
   }
   Array.Clear(colliders,0,colliders.Length);
   skippedExcluded=rejectedSources.Count;
   var ordered=new List<Proposal>(proposals.Values);
   ordered.Sort((a,b)=>a.Distance.CompareTo(b.Distance));
   // Rank by the caller's score first, then by closeness as a tie break.
   if(rank!=null&&ordered.Count>1){
    // Only the 64 nearest candidates are rescored; any beyond keep their closeness order after
    // them. A throwing rank scores float.MaxValue/2, placing that candidate behind normally scored
    // ones.
    int Open=Math.Min(ordered.Count,64);var Scores=new float[Open];
    for(int I=0;I<Open;I++){
     try{Scores[I]=rank(ordered[I].Source,ordered[I].Distance);}
     catch(Exception){Scores[I]=float.MaxValue/2f;}
    }
    var Ranked=new List<KeyValuePair<float,Proposal>>(Open);
    for(int I=0;I<Open;I++)Ranked.Add(new KeyValuePair<float,Proposal>(Scores[I],ordered[I]));
    // Example: two candidates scored 1.0 at squared distances 4 and 9 come out with the distance-4
    // one first.
    Ranked.Sort((a,b)=>{int Cmp=a.Key.CompareTo(b.Key);return Cmp!=0?Cmp:a.Value.Distance.CompareTo(b.Value.Distance);});
    for(int I=0;I<Open;I++)ordered[I]=Ranked[I].Value;
   }
   string lastRejection="";
   int validated=0,vetoed=0;
   // At most 24 entries are examined, stopping after eight Describe successes. Vetoes return
   // budget, but the 24-entry cap still applies.
   for(int Index=0;Index<ordered.Count&&Index<8*3&&validated<ValidationBudget;Index++){
    var Proposal=ordered[Index];
    var Identity=Proposal.Source.GetComponent<ZNetView>();
    // Identity is valid here because the scan only admitted sources with a valid ZNetView.
    var Prototype=ZNetScene.instance.GetPrefab(Identity.GetZDO().GetPrefab());
    if(!Prototype||!Describe(Proposal.Source,Prototype,prefab,out int Tier,out NativeHarvestSourceKind Kind))continue;
    validated++;
    var Native=new NativeHarvestTarget{Source=Proposal.Source,Observer=body,HitCollider=Proposal.Collider,HitPoint=Proposal.Point,
     RequestedPrefab=prefab,NativeIdentity=Prototype.name,SourceId=Identity.GetZDO().m_uid,
     PrefabHash=Identity.GetZDO().GetPrefab(),ToolTier=Tier,SourceKind=Kind,ScanIncomplete=ScanIncomplete,
     RequiredSkill=NativeHarvestTargets.SkillOf(Kind)};
    LastValidated++;
    if(NativeHarvestTargets.Valid(Native,prefab,anchor,radius,out string deferred)){
     // A vetoed source does not count against the validation budget.
     if(veto!=null&&veto(Native)){vetoed++;LastVetoed++;validated--;continue;}
     target=Native;
     reason=PluginText.F("harvest.another_native_target_found_unavailable_sources",Native.NativeIdentity,skippedExcluded);
     return true;
    }
    // Only the latest refusal text survives, and it becomes the reason if nothing else takes
    // precedence.
    if(deferred.Length>0){lastRejection=deferred;LastRefusal=deferred;}
   }
   // Vetoed sources are reported together with excluded ones as unavailable.
   skippedExcluded+=vetoed;
   // Reason precedence: unavailable sources, then a truncated scan, then the last refusal, then an
   // empty area.
   reason=skippedExcluded>0?PluginText.F("harvest.all_suitable_sources_in_the_set_area_are",skippedExcluded)
    :ScanIncomplete?PluginText.T("harvest.the_local_search_is_incomplete_the_collider")
    :lastRejection.Length>0?lastRejection:PluginText.T("harvest.nothing_in_loaded_area");
   return false;
  }catch(Exception ex){Array.Clear(colliders,0,colliders.Length);reason=PluginText.F("harvest.the_search_for_another_harvest_target_was",ex.GetType().Name);return false;}
 }
 /// <summary>
 /// Order holds the validated target, or null when the source was not validated or failed Valid.
 /// </summary>
 internal sealed class NearSource{internal Component Source;internal Collider Collider;internal Vector3 Point;internal float Distance;internal NativeHarvestTarget Order;}
 /// <summary>
 /// Distance here is squared, unlike NearSource's measured distance.
 /// </summary>
 private sealed class Proposal{internal Component Source;internal Collider Collider;internal Vector3 Point;internal float Distance;}
}
/// <summary>
/// Built by both scans. ScanIncomplete is only set by TryFind, and SourceId and PrefabHash come
/// from the source's ZDO.
/// </summary>
internal sealed class NativeHarvestTarget{
 internal Component Source; internal Collider HitCollider; internal Vector3 HitPoint;
 internal string NativeIdentity=""; internal string RequestedPrefab=""; internal int ToolTier;
 internal Skills.SkillType RequiredSkill=Skills.SkillType.None;
 internal NativeHarvestSourceKind SourceKind; internal bool ScanIncomplete;
 internal ZDOID SourceId; internal int PrefabHash;
 internal CompanionHumanoid Observer;
}
}
