/*
 * Lets a companion-cast fishing projectile hand the float it spawns on impact to that companion's
 * FishingDriver. Register records each cast, keyed by its Projectile. Harmony patches around
 * Projectile.SpawnOnHit mark the active cast in a thread-static field. This lets the
 * FishingFloat.Setup postfix, which runs during the spawn, check the float and pass it to the
 * driver. After the spawn, the cast entry is removed, or the driver is cancelled if no float was
 * accepted.
 */
namespace Altarex.Valheim.LivingCompanion;
using System; using System.Collections.Generic; using System.Reflection; using Globalization = System.Globalization.CultureInfo; using HarmonyLib; using UnityEngine;
internal static class FishingCastBridge {
    /// <summary>
    /// Snapshots the actor's ZDOID and the world UID at registration, so Live can later reject a
    /// cast whose actor identity or world has changed. Construction needs ZNet.instance to be
    /// non-null, which Register checks first.
    /// </summary>
    sealed class Cast { internal readonly FishingDriver Driver; internal readonly Humanoid Actor; internal readonly ItemDrop.ItemData Rod, Bait; internal readonly GameObject FloatPrefab; internal readonly ZDOID ActorId; internal readonly long World; internal Cast(FishingDriver d,Humanoid a,ItemDrop.ItemData r,ItemDrop.ItemData b,GameObject p){Driver=d;Actor=a;Rod=r;Bait=b;FloatPrefab=p;ActorId=a.GetZDOID();World=ZNet.instance.GetWorldUID();} }
    static readonly Dictionary<Projectile,Cast> casts = new Dictionary<Projectile,Cast>();
    /// <summary>
    /// Reads the projectile's private owner field by reflection; Install refuses to patch unless
    /// this field exists and is typed Character.
    /// </summary>
    static readonly FieldInfo owner = typeof(Projectile).GetField("m_owner", BindingFlags.Instance|BindingFlags.NonPublic);
    /// <summary>
    /// Set by SpawnPrefix only while SpawnOnHit runs, so FloatSetupPostfix can tell which cast a
    /// nested Setup call belongs to.
    /// </summary>
    [ThreadStatic] static Cast spawning;
    static bool installed;
    internal static bool Install(){
        if(installed) return true;
        // Both targets are resolved by exact parameter lists; any failed lookup or thrown
        // exception returns false and leaves installed unset.
        try{var spawn=AccessTools.Method(typeof(Projectile),"SpawnOnHit",new[]{typeof(GameObject),typeof(Collider),typeof(Vector3)}); var setup=AccessTools.Method(typeof(FishingFloat),"Setup",new[]{typeof(Character),typeof(Vector3),typeof(float),typeof(HitData),typeof(ItemDrop.ItemData),typeof(ItemDrop.ItemData)}); if(spawn==null||setup==null||owner==null||owner.FieldType!=typeof(Character))return false;
            var h=new Harmony("Altarex.LivingCompanion.Fishing.OwnCast");
            h.Patch(spawn,prefix:new HarmonyMethod(typeof(FishingCastBridge),"SpawnPrefix"),postfix:new HarmonyMethod(typeof(FishingCastBridge),"SpawnPostfix"),finalizer:new HarmonyMethod(typeof(FishingCastBridge),"SpawnFinalizer"));
            h.Patch(setup,postfix:new HarmonyMethod(typeof(FishingCastBridge),"FloatSetupPostfix"));
            installed=true;return true;
        }catch{return false;}
    }
    internal static void Uninstall(){if(!installed)return;try{new Harmony("Altarex.LivingCompanion.Fishing.OwnCast").UnpatchSelf();}catch{} casts.Clear();installed=false;}
    internal static FishingFloat FloatFacts(GameObject projectilePrefab){
        var p=projectilePrefab!=null?projectilePrefab.GetComponent<Projectile>():null;
        // Returns a float component only when impact spawns exactly one fixed object: count 1,
        // chance 1, no item respawn, no TTL spawn and an empty random list. Otherwise it returns
        // null.
        return p!=null&&p.m_spawnOnHit!=null&&p.m_spawnCount==1&&p.m_spawnOnHitChance==1f&&!p.m_respawnItemOnHit&&!p.m_spawnOnTtl&&p.m_randomSpawnOnHit!=null&&p.m_randomSpawnOnHit.Count==0?p.m_spawnOnHit.GetComponent<FishingFloat>():null;
    }
    internal static string Diagnose(GameObject projectilePrefab){
        var p=projectilePrefab!=null?projectilePrefab.GetComponent<Projectile>():null; if(p==null)return"no Projectile component";
        var i=Globalization.InvariantCulture;
        // Uses the invariant culture so logged numbers read the same on any locale.
        return "spawnOnHit="+(p.m_spawnOnHit!=null?p.m_spawnOnHit.name:"null")+" isFloat="+(p.m_spawnOnHit!=null&&p.m_spawnOnHit.GetComponent<FishingFloat>()!=null)+" spawnCount="+p.m_spawnCount.ToString(i)+" spawnOnHitChance="+p.m_spawnOnHitChance.ToString("0.###",i)+" respawnItemOnHit="+p.m_respawnItemOnHit+" spawnOnTtl="+p.m_spawnOnTtl+" randomSpawnOnHit="+(p.m_randomSpawnOnHit!=null?p.m_randomSpawnOnHit.Count.ToString(i):"null")+" gravity="+p.m_gravity.ToString("0.###",i)+" ttl="+p.m_ttl.ToString("0.###",i);
    }
    internal static bool Register(Projectile projectile,FishingDriver driver,Humanoid actor,ItemDrop.ItemData rod,ItemDrop.ItemData bait,GameObject floatPrefab){
        // Destroyed projectiles compare equal to null under Unity's equality, so they are purged
        // before the 32-entry cap is checked.
        var dead=new List<Projectile>(); foreach(var entry in casts) if(entry.Key==null)dead.Add(entry.Key); foreach(var p in dead)casts.Remove(p);
        // Registration succeeds only with zero peer connections, for a new projectile and an actor
        // that passes FishingActor.Exact.
        if(projectile==null||!FishingActor.Exact(actor)||casts.Count>=32||casts.ContainsKey(projectile)||ZNet.instance==null||ZNet.instance.GetPeerConnections()!=0)return false;
        try{ if(owner.GetValue(projectile)!=(object)actor)return false;}catch{return false;}
        casts.Add(projectile,new Cast(driver,actor,rod,bait,floatPrefab)); return true;
    }
    internal static bool Matches(Projectile projectile,FishingDriver driver){Cast c;return projectile!=null&&casts.TryGetValue(projectile,out c)&&(object)c.Driver==driver&&Live(projectile,c);}
    static bool Live(Projectile projectile,Cast cast){
        if(projectile==null||cast.Actor==null||cast.Driver==null||ZNet.instance==null||ZNet.instance.GetPeerConnections()!=0||ZNet.instance.GetWorldUID()!=cast.World||cast.Actor.GetZDOID()!=cast.ActorId)return false;
        var actorView=cast.Actor.GetComponent<ZNetView>(); var projectileView=projectile.GetComponent<ZNetView>();
        // A projectile without a ZNetView passes. One that has a view must be valid and owned by
        // this peer, like the actor's view.
        if(actorView==null||!actorView.IsValid()||!actorView.IsOwner()||(projectileView!=null&&(!projectileView.IsValid()||!projectileView.IsOwner())))return false;
        try{return owner.GetValue(projectile)==(object)cast.Actor;}catch{return false;}
    }
    static bool SpawnPrefix(Projectile __instance,ref Cast __state){
        __state=null; Cast cast; if(!casts.TryGetValue(__instance,out cast))return true;
        // Returning false skips the native spawn; __state stays null, so the postfix and finalizer
        // leave this cast alone.
        if(spawning!=null||!Live(__instance,cast)||!cast.Driver.CanAcceptNativeFloatSpawn()){cast.Driver.Cancel("Native cast scope/authority lost");return false;}
        __state=cast; spawning=cast; return true;
    }
    static void FloatSetupPostfix(FishingFloat __instance,Character owner,ItemDrop.ItemData item,ItemDrop.ItemData ammo){
        // Setup calls whose owner, rod or bait differ from the active cast's are left untouched.
        var cast=spawning; if(cast==null||owner!=(object)cast.Actor||item!=(object)cast.Rod||ammo!=(object)cast.Bait)return;
        // The spawned ZDO's prefab hash must equal the stable hash of the registered float
        // prefab's name.
        var valid=__instance.GetComponent<ZNetView>(); if(valid==null||!valid.IsValid()||!valid.IsOwner()||valid.GetZDO().GetPrefab()!=StringExtensionMethods.GetStableHashCode(cast.FloatPrefab.name)){cast.Driver.Cancel("Native spawned float prefab/identity unconfirmed");DestroySpawned(__instance);return;}
        if(!cast.Driver.AcceptNativeFloat(__instance))DestroySpawned(__instance);
    }
    /// <summary>
    /// Destroys only when this peer owns the view.
    /// </summary>
    static void DestroySpawned(FishingFloat value){ var view=value.GetComponent<ZNetView>(); if(view!=null&&view.IsValid()&&view.IsOwner())view.Destroy(); }
    static void SpawnPostfix(Projectile __instance,Cast __state){
        // Each cast serves a single impact: its entry is removed here whether or not a float was
        // accepted.
        if(__state==null)return; spawning=null; if(!__state.Driver.HasNativeFloat)__state.Driver.Cancel("Native impact produced no registered own float"); casts.Remove(__instance);
    }
    /// <summary>
    /// Runs even when SpawnOnHit throws, so spawning is always cleared. Returning __exception
    /// rethrows the original exception unchanged.
    /// </summary>
    static Exception SpawnFinalizer(Exception __exception,Cast __state){ if(__state!=null){ spawning=null; if(__exception!=null)__state.Driver.Cancel("Native projectile impact exception; no replay"); } return __exception; }
    internal static void DestroyOwn(Projectile projectile,FishingDriver driver){
        // The object cast bypasses Unity's null overload, so a destroyed projectile still reaches
        // the lookup and can be dropped.
        Cast cast; if((object)projectile==null||!casts.TryGetValue(projectile,out cast)||(object)cast.Driver!=driver)return;
        if(projectile==null){casts.Remove(projectile);return;}
        // Destroying through the ZNetView removes the networked object. The entry is removed only
        // if the cast is still live; otherwise it is kept.
        if(projectile!=null&&Live(projectile,cast)){var view=projectile.GetComponent<ZNetView>(); if(view!=null)view.Destroy(); else UnityEngine.Object.Destroy(projectile.gameObject); casts.Remove(projectile);}
    }
}
