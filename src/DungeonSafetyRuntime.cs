/*
 * Gates a companion's passage through dungeon doors behind an opt-in checklist and answers related
 * permission questions. Entry gathers live facts (the dungeon template matched to the door's
 * location, inventory, resistances, light, food, exit pairing, commander position, campaign rights
 * and a one-time hash check of the assembly defining Teleport) and hands them to
 * DungeonRiskEntryGate.Evaluate for the verdict. Observe re-evaluates at most every half second
 * per body and caches the result, while AllowCrossing evaluates fresh after finding the matching
 * door with a physics overlap. AllowCrossing and ChestPermission allow everything when the setting
 * is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;
using LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;
internal static class DungeonSafetySettings
{
    /// <summary>
    /// Bound by Initialize; until then Enabled reads false through the null-conditional.
    /// </summary>
    static ConfigEntry<bool> entryChecklist;
    internal static bool Enabled => entryChecklist?.Value ?? false;

    /// <summary>
    /// Must run before Enabled can report true; the entry defaults to false, so the checklist stays
    /// off unless configured.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        entryChecklist = config.Bind("Dungeons", "EntryChecklist", false,
            "Require verified installed dungeon templates, active preparation, explicit rights and commander accompaniment; constrain attacks and chest loot inside. Default off.");
    }
}

internal static class DungeonSafetyRuntime
{
    /// <summary>
    /// Cached verdict per body: At is the earliest Time.time for the next evaluation (negative
    /// infinity forces the first), and Logged holds the last detail text so diagnostics are
    /// recorded only when the text changes.
    /// </summary>
    sealed class EntryRow { internal bool Ready; internal float At=float.NegativeInfinity; internal string Detail=""; internal string Logged=""; }
    /// <summary>
    /// Keyed by Unity instance ID; Observe clears the whole table once it holds EntryRowLimit rows
    /// rather than evicting one.
    /// </summary>
    static readonly Dictionary<int,EntryRow> entryRows=new Dictionary<int,EntryRow>();
    /// <summary>
    /// Reused buffer for OverlapSphereNonAlloc; a result count equal to its length means hits may
    /// have been dropped.
    /// </summary>
    static readonly Collider[] crossingDoors=new Collider[64];
    /// <summary>
    /// Memo for InstalledAssemblyMatches: the hash is computed once per process and any failure is
    /// remembered as a mismatch.
    /// </summary>
    private static bool assemblyChecked;
    private static bool assemblyMatches;
    private const int EntryRowLimit = 16;
    /// <summary>
    /// Looked up by reflection with the (Humanoid, bool) signature; if not found, DoorHasKey
    /// refuses every keyed door.
    /// </summary>
    static readonly MethodInfo NativeHaveKey = AccessTools.Method(typeof(Door),"HaveKey",new Type[]{typeof(Humanoid),typeof(bool)});
    /// <summary>
    /// Doors with no key item always pass; otherwise a missing method, a non-bool result or a
    /// thrown exception all count as no key.
    /// </summary>
    internal static bool DoorHasKey(Door door,CompanionHumanoid body)
    {
        if(door.m_keyItem==null) return true;
        if(NativeHaveKey==null) return false;
        try
        {
            object result=NativeHaveKey.Invoke(door,new object[]{body,true});
            return result is bool key && key;
        }
        catch(Exception) { return false; }
    }

    /// <summary>
    /// SHA-256 of the file of the assembly defining Teleport, as dashless hex, compared
    /// case-insensitively to a fixed digest; the result becomes TemplateVerified in Entry.
    /// </summary>
    private static bool InstalledAssemblyMatches()
    {
        if(assemblyChecked) return assemblyMatches;
        // Set before the attempt so a failing read is not retried on later calls.
        assemblyChecked=true;
        try
        {
            using(FileStream stream=File.OpenRead(typeof(Teleport).Assembly.Location))
            using(SHA256 sha=SHA256.Create())
                assemblyMatches=string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),
                    "25A0A107DCE4D834C44C2B72D0EAFD5CB7793933BDA81816ACCFA1EA9543DACE",StringComparison.OrdinalIgnoreCase);
        }
        catch(Exception) { assemblyMatches=false; }
        return assemblyMatches;
    }
    /// <summary>
    /// True only when this machine owns a valid network view for the body, the body is loaded,
    /// alive and free of persistence, inventory-lock and survival failures, and ZNet reports zero
    /// peer connections.
    /// </summary>
    internal static bool OwnerReady(CompanionHumanoid body)
    {
        ZNetView nv=body.GetComponent<ZNetView>();
        return nv!=null && nv.IsValid() && nv.IsOwner() && body.StateReady && !body.IsDead() && !body.PersistenceError && !body.InventoryMutationLocked && !body.Survival.Failed && ZNet.instance!=null && ZNet.instance.GetPeerConnections()==0;
    }

    /// <summary>
    /// Only the local player counts, and only if its player ID equals the body's Commander.
    /// </summary>
    private static Player Commander(CompanionHumanoid body)
    {
        Player player=Player.m_localPlayer;
        return player!=null && player.GetPlayerID()==body.Commander ? player : null;
    }
    /// <summary>
    /// Needs an attack and a skill type, positive total damage, and either no durability use or
    /// some durability left.
    /// </summary>
    internal static bool UsableWeapon(ItemDrop.ItemData weapon)
    {
        return weapon!=null && weapon.m_shared!=null && weapon.m_shared.m_attack!=null && weapon.m_shared.m_skillType!=Skills.SkillType.None && weapon.GetDamage().GetTotalDamage()>0 && (!weapon.m_shared.m_useDurability || weapon.GetDurabilityPercentage()>0);
    }
    /// <summary>
    /// Keeps the current weapon if it is in the inventory and usable; otherwise equips the usable
    /// item with the highest total damage, ties keeping inventory order since OrderByDescending is
    /// stable. Does nothing if no item qualifies.
    /// </summary>
    internal static void PrepareWeapon(CompanionHumanoid body)
    {
        if(!DungeonSafetySettings.Enabled || !OwnerReady(body) || Character.InInterior(body.transform.position) || body.InAttack()) return;
        Inventory inventory=body.GetInventory();
        if(inventory.ContainsItem(body.GetCurrentWeapon()) && UsableWeapon(body.GetCurrentWeapon())) return;
        ItemDrop.ItemData best=inventory.GetAllItems().Where(UsableWeapon).OrderByDescending(x=>x.GetDamage().GetTotalDamage()).FirstOrDefault();
        if(best!=null) body.EquipItem(best,false);
    }
    internal static DungeonRiskEntryReport Entry(CompanionHumanoid body,Teleport door)
    {
        DungeonRiskProfile profile=null;
        Location portalLocation=door!=null?Location.GetLocation(door.transform.position):null;
        // Profile comes from the prefab name of the Location around the door; a null door or
        // failed lookup leaves it null.
        if(portalLocation!=null) DungeonRiskInstalledTemplates.TryGet(Utils.GetPrefabName(portalLocation.gameObject),out profile);
        Inventory inventory=body.GetInventory();
        ItemDrop.ItemData weapon=body.GetCurrentWeapon();
        List<string> items=new List<string>();
        foreach(ItemDrop.ItemData item in inventory.GetAllItems())
            if(item.m_dropPrefab!=null && item.m_stack>0)
                items.Add(Utils.GetPrefabName(item.m_dropPrefab));
        // Each required key stays in items only if the inventory holds an item with that prefab's
        // shared name; a key missing from ObjectDB is removed even if counted above.
        if(profile!=null)
            foreach(string key in profile.RequiredKeys)
            {
                GameObject prefab=ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab(key):null;
                ItemDrop.ItemData.SharedData shared=prefab!=null?prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared:null;
                if(shared==null || !inventory.HaveItem(shared.m_name))
                    items.RemoveAll(x=>x==key);
            }
        List<string> protection=new List<string>();
        var modifiers=body.GetDamageModifiers();
        // Only Resistant, VeryResistant and Immune count as protection.
        if(Resists(modifiers.GetModifier(HitData.DamageType.Poison))) protection.Add("poison");
        if(Resists(modifiers.GetModifier(HitData.DamageType.Fire))) protection.Add("fire");
        if(Resists(modifiers.GetModifier(HitData.DamageType.Frost))) protection.Add("frost");
        CompanionAI ai=body.GetComponent<CompanionAI>();
        Player commander=Commander(body);
        Teleport exit=door!=null ? door.m_targetPoint : null;
        // Door and its target must point back at each other, with the door outside and the target
        // inside.
        bool interiorPortal=door!=null && exit!=null && exit.m_targetPoint==door && !Character.InInterior(door.transform.position) && Character.InInterior(exit.transform.position);
        bool exitPlan=interiorPortal && body.GetComponent<CompanionPortalFollow>()?.DungeonTargetReady(door)==true;
        // Commander must be alive, inside, and within 80 units of the paired exit: 80.0 passes,
        // 80.1 fails.
        bool commanderAtPair=interiorPortal && commander!=null && !commander.IsDead() && Character.InInterior(commander.transform.position) && Vector3.Distance(commander.transform.position,exit.transform.position)<=80f;
        // Any enabled, active light with positive intensity anywhere under the body counts.
        bool light=body.GetComponentsInChildren<Light>().Any(x=>x!=null && x.enabled && x.gameObject.activeInHierarchy && x.intensity>0);
        return DungeonRiskEntryGate.Evaluate(profile,new DungeonRiskEntryFacts{
            Enabled=DungeonSafetySettings.Enabled,
            ExecutorReady=OwnerReady(body),
            DungeonPermission=(CampaignRightsAccess.Read(body) & CampaignRights.Dungeon)!=0,
            TemplateVerified=InstalledAssemblyMatches(),
            CommanderAtPairedInterior=commanderAtPair,
            Equipment=new DungeonRiskOptions{
                HasUsableWeapon=inventory.ContainsItem(weapon) && UsableWeapon(weapon),
                HasFood=ai!=null && ai.DungeonActiveFoods>0,
                HasLight=light,
                HasExitPlan=exitPlan,
                InventoryItems=items.ToArray(),
                ConfirmedProtection=protection.ToArray()
            }
        });
    }
    static bool Resists(HitData.DamageModifier modifier)
    {
        return modifier==HitData.DamageModifier.Resistant || modifier==HitData.DamageModifier.VeryResistant || modifier==HitData.DamageModifier.Immune;
    }
    internal static string EntryText(DungeonRiskEntryReport report)
    {
        return DungeonRiskSafetyTexts.Entry(report, key => {
            // Each key's Defaults pair supplies the two fallback strings passed to
            // CompanionLocalization.Text.
            string[] pair = DungeonRiskSafetyTexts.Defaults[key];
            return CompanionLocalization.Text(key, pair[0], pair[1]);
        });
    }
    internal static void Observe(CompanionHumanoid body,Teleport entrance,Altarex.Valheim.LivingCompanion.Core.DungeonObservation into)
    {
        into.SafetyEnabled=DungeonSafetySettings.Enabled;
        if(!into.SafetyEnabled) return;
        Player player=Commander(body);
        into.CommanderKnown=player!=null;
        into.CommanderAlive=player!=null && !player.IsDead();
        if(player!=null)
        {
            Vector3 p=player.transform.position;
            into.CommanderPoint=new Altarex.Valheim.LivingCompanion.Core.DungeonPoint(p.x,p.y,p.z);
            into.CommanderInInterior=Character.InInterior(p);
        }
        Altarex.Valheim.LivingCompanion.Core.CampaignRights rights=CampaignRightsAccess.Read(body);
        // OR-ed so a NoRight already set on into stays set.
        into.NoRight |= (rights & Altarex.Valheim.LivingCompanion.Core.CampaignRights.Dungeon)==0;
        into.ContainerRight=(rights & (Altarex.Valheim.LivingCompanion.Core.CampaignRights.Dungeon | Altarex.Valheim.LivingCompanion.Core.CampaignRights.Containers))==(Altarex.Valheim.LivingCompanion.Core.CampaignRights.Dungeon | Altarex.Valheim.LivingCompanion.Core.CampaignRights.Containers);
        // The entry verdict is refreshed only while into reports the body outside; inside, the
        // entry fields keep their prior values.
        if(!into.InInterior)
        {
            int key=body.GetInstanceID();
            EntryRow row;
            if(!entryRows.TryGetValue(key,out row))
            {
                // Reaching 16 rows wipes all of them, so every body re-evaluates on its next call.
                if(entryRows.Count>=EntryRowLimit) entryRows.Clear();
                entryRows[key]=row=new EntryRow();
            }
            // A row evaluated at time 10.0 is reused until 10.5.
            if(Time.time>=row.At)
            {
                PrepareWeapon(body);
                var report=Entry(body,entrance);
                row.At=Time.time+0.5f;
                row.Ready=report.Allowed;
                row.Detail=EntryText(report);
                // Only refusals are recorded, once per distinct text; an allowed text still
                // replaces Logged, so a repeated refusal after it is logged again.
                if(!string.Equals(row.Logged,row.Detail,StringComparison.Ordinal))
                {
                    row.Logged=row.Detail;
                    if(!report.Allowed)
                        CompanionDiagnostics.Record(body,"dungeon-entry-refused",string.Join(",",report.Missing)+" | "+row.Detail);
                }
            }
            into.EntrySafetyReady=row.Ready;
            into.EntrySafetyDetail=row.Detail;
        }
    }
    internal static bool AllowCrossing(CompanionHumanoid body,in Altarex.Valheim.LivingCompanion.Core.PortalCrossing crossing,out string reason)
    {
        reason="";
        // Non-dungeon portals and bodies already inside pass without checks.
        if(!DungeonSafetySettings.Enabled || crossing.Portal.Kind!=Altarex.Valheim.LivingCompanion.Core.PortalKind.DungeonDoor || Character.InInterior(body.transform.position)) return true;
        Teleport onlyDoor=null;
        int doors=Physics.OverlapSphereNonAlloc(body.transform.position,4f,crossingDoors,Physics.AllLayers,QueryTriggerInteraction.Collide);
        bool truncated=doors>=crossingDoors.Length;
        for(int index=0;index<doors;index++)
        {
            Collider collider=crossingDoors[index]; crossingDoors[index]=null;
            Teleport door=collider!=null?collider.GetComponentInParent<Teleport>():null;
            if(door==null || door.m_targetPoint==null) continue;
            Vector3 target=door.m_targetPoint.transform.position;
            Vector3 expected=new Vector3(crossing.Portal.Exit.X,crossing.Portal.Exit.Y,crossing.Portal.Exit.Z);
            // The first Teleport within 4 units whose target lies within 3 units of the crossing's
            // expected exit is used.
            if(onlyDoor==null && Vector3.Distance(target,expected)<=3f) onlyDoor=door;
        }
        // A full buffer with no match may have cut the door off, so the crossing is refused;
        // without truncation a null door still goes to Entry, which then has no profile.
        if(onlyDoor==null && truncated)
        {
            reason=CompanionLocalization.Text("dungeon_safety_template","Нет проверенных данных этого подземелья","Verified dungeon data unavailable");
            return false;
        }
        PrepareWeapon(body);
        var report=Entry(body,onlyDoor);
        reason=EntryText(report);
        return report.Allowed;
    }
    internal static bool ChestPermission(CompanionHumanoid body)
    {
        const Altarex.Valheim.LivingCompanion.Core.CampaignRights required=Altarex.Valheim.LivingCompanion.Core.CampaignRights.Dungeon | Altarex.Valheim.LivingCompanion.Core.CampaignRights.Containers;
        // With the checklist on, looting needs owner readiness plus both Dungeon and Containers
        // rights.
        return !DungeonSafetySettings.Enabled || (OwnerReady(body) && (CampaignRightsAccess.Read(body) & required)==required);
    }
}
