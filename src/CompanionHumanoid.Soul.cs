/*
 * Copies a companion's saved ZDO state into a SoulRecord, stores it through SoulKeeper, and later
 * writes a planned subset of that state back onto a ZDO. SoulTick reaches SaveSoul and then
 * CaptureSoul only when the cadence, the safety rules and the respawn preference all agree.
 * RestoreSoul asks SoulRestoreRules for a plan, using SoulBlobAccepted to vet byte blobs and
 * SkillsAfterDeath to reduce skills. ReapplySoulManner then rewrites the two manner flags after
 * initialization. A captured key with no case in RestoreSoul falls to CampaignRightsAccess and is
 * listed as skipped if that does not take it.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionHumanoid : Humanoid, Interactable
{
    /// <summary>
    /// Returns null when there is no valid network view or ZNet, when the world UID or Commander is
    /// 0, or when lc_id fails SoulRecord.ValidId. SaveSoul turns that null into the reason
    /// "capture".
    /// </summary>
    internal SoulRecord CaptureSoul(bool final, string incidentId)
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return null;
        ZDO zdo = m_nview.GetZDO();
        long world = ZNet.instance.GetWorldUID();
        string npcId = zdo.GetString("lc_id", "");
        if (world == 0 || Commander == 0 || !SoulRecord.ValidId(npcId)) return null;
        Vector3 at = transform.position;
        string name = DeathIncident.Clean(zdo.GetString("lc_npc_name", ""), 48);
        // NaN coordinates are stored as 0, so a position of (NaN, 12, 5) is kept as (0, 12, 5).
        // IncidentId is kept only for a final capture whose id is valid. Hair and Beard are always
        // the fixed values shown here.
        SoulRecord r = new SoulRecord
        {
            WorldUid = world,
            Commander = Commander,
            NpcId = npcId,
            Name = name,
            UtcTicks = System.DateTime.UtcNow.Ticks,
            WorldSeconds = System.Math.Max(0d, ZNet.instance.GetTimeSeconds()),
            Final = final,
            IncidentId = final && SoulRecord.ValidId(incidentId) ? incidentId : "",
            LastX = float.IsNaN(at.x) ? 0f : at.x,
            LastY = float.IsNaN(at.y) ? 0f : at.y,
            LastZ = float.IsNaN(at.z) ? 0f : at.z,
            Hair = "Hair1",
            Beard = "Beard1",
        };
        // lc_id is also stored as an entry, beside NpcId, so that RestoreSoul can write it back
        // like any other key.
        r.Set(SoulEntry.TextOf("lc_id", npcId));
        SoulText(r, "lc_npc_name", zdo.GetString("lc_npc_name", ""));
        // The defaults are values a stored key would not hold, so an absent key reads differently
        // from a stored 0 or false. The mode is kept as the body reads it: never set is Follow.
        SoulInt(r, "lc_mode", (int)Mode);
        SoulInt(r, "lc_resume_mode", zdo.GetInt("lc_resume_mode", int.MinValue));
        SoulInt(r, RoleSchemaKey, zdo.GetInt(RoleSchemaKey, int.MinValue));
        SoulInt(r, RoleModeKey, zdo.GetInt(RoleModeKey, int.MinValue));
        SoulBool(r, RolePostKey, zdo.GetInt(RolePostKey, -1));
        // A NaN x component marks a vector key that the ZDO does not hold.
        SoulVec(r, RoleAnchorKey, zdo.GetVec3(RoleAnchorKey, new Vector3(float.NaN, 0f, 0f)));
        SoulBool(r, "lc_attack_first", zdo.GetInt("lc_attack_first", -1));
        SoulBool(r, "lc_no_chase", zdo.GetInt("lc_no_chase", -1));
        SoulInt(r, StanceKey, zdo.GetInt(StanceKey, int.MinValue));
        SoulBool(r, "lc_has_home", zdo.GetInt("lc_has_home", -1));
        SoulVec(r, "lc_home", zdo.GetVec3("lc_home", new Vector3(float.NaN, 0f, 0f)));
        SoulInt(r, "lc_campaign_rights", zdo.GetInt("lc_campaign_rights", int.MinValue));
        SoulInt(r, RoutineSchemaKey, zdo.GetInt(RoutineSchemaKey, int.MinValue));
        SoulInt(r, RoutinePermKey, zdo.GetInt(RoutinePermKey, int.MinValue));
        SoulLong(r, RoutineAuthorKey, zdo.GetLong(RoutineAuthorKey, long.MinValue));
        SoulInt(r, "lc_repair_perm", zdo.GetInt("lc_repair_perm", int.MinValue));
        SoulBool(r, "lc_basekeeping_right_v1", zdo.GetInt("lc_basekeeping_right_v1", -1));
        SoulLong(r, "lc_basekeeping_author_v1", zdo.GetLong("lc_basekeeping_author_v1", long.MinValue));
        SoulInt(r, "lc_aw_schema", zdo.GetInt("lc_aw_schema", int.MinValue));
        SoulInt(r, "lc_aw_flags", zdo.GetInt("lc_aw_flags", int.MinValue));
        SoulLong(r, "lc_aw_author", zdo.GetLong("lc_aw_author", long.MinValue));
        SoulInt(r, "lc_reports_v1", zdo.GetInt("lc_reports_v1", int.MinValue));
        SoulBool(r, "lc_autoeat_v1", zdo.GetInt("lc_autoeat_v1", -1));
        // Absent byte arrays read as null.
        SoulBlob(r, "lc_commanders_v1", zdo.GetByteArray("lc_commanders_v1", null));
        SoulBlob(r, "lc_skills_v1", zdo.GetByteArray("lc_skills_v1", null));
        SoulBlob(r, "lc_places_v1", zdo.GetByteArray("lc_places_v1", null));
        SoulBlob(r, "lc_memory_v1", zdo.GetByteArray("lc_memory_v1", null));
        SoulBlob(r, "lc_srcmem_v1", zdo.GetByteArray("lc_srcmem_v1", null));
        SoulBlob(r, "lc_map_v1", zdo.GetByteArray("lc_map_v1", null));
        // Runs after every entry is added, so FitBudget sees all the blobs. Its result is combined
        // with SkippedBlobs by OR rather than replacing it.
        r.SkippedBlobs |= SoulRecord.FitBudget(r.Entries, 385024);
        // Keeps distinct, non-empty cleaned prefab names of equipped items that have a drop
        // prefab, up to 16. With 20 equipped items, only the first 16 distinct names are kept.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item == null || !item.m_equipped || item.m_dropPrefab == null) continue;
            if (r.Outfit.Count >= 16) break;
            string outfitPrefab = DeathIncident.Clean(item.m_dropPrefab.name, 64);
            if (outfitPrefab.Length > 0 && !r.Outfit.Contains(outfitPrefab)) r.Outfit.Add(outfitPrefab);
        }
        // The goal is normally the current mode. While a DeathRecovery mission holds a role, that
        // role becomes the goal instead.
        RoleRecord rec = ReadRoleRecord();
        int goal = (int)Mode;
        if (rec.Mission == MissionKind.DeathRecovery && rec.HasRole) goal = (int)rec.Role;
        // A goal outside -1 through Retreat is recorded as -1.
        r.GoalMode = goal >= -1 && goal <= (int)CompanionMode.Retreat ? goal : -1;
        r.GoalLabel = DeathIncident.Clean(Status, 80);
        // A missing CompanionCampaign component, or any exception while reading it, records the
        // campaign as not open.
        try { r.CampaignOpen = GetComponent<CompanionCampaign>()?.Open == true; }
        catch (System.Exception) { r.CampaignOpen = false; }
        return r;
    }

    /// <summary>
    /// The store is chosen by world UID, Commander and the final flag. The method returns true for
    /// both Saved and Unchanged. On failure, reason comes from SoulKeeper unless capture itself
    /// failed. The captured record is passed out even when saving fails.
    /// </summary>
    internal bool SaveSoul(bool final, string incidentId, out string reason, out SoulRecord captured)
    {
        reason = "";
        captured = CaptureSoul(final, incidentId);
        if (captured == null) { reason = "capture"; return false; }
        SoulSaveStatus status = SoulKeeper.Save(ProfileBlobStore.Soul(captured.WorldUid, Commander, final),
            captured, out reason);
        return status == SoulSaveStatus.Saved || status == SoulSaveStatus.Unchanged;
    }

    /// <summary>
    /// Periodic checkpoint, skipped when there is no valid view or no ZNet.
    /// </summary>
    internal void SoulTick()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        double now = UnityEngine.Time.unscaledTimeAsDouble;
        float cadence = SoulSettings.CheckpointSeconds;
        // On the first tick, the last checkpoint is backdated by the cadence minus 15 seconds.
        // With a cadence of 300 and now at 1000, it becomes 715.
        if (lastSoulCheckpoint < 0d) lastSoulCheckpoint = now - cadence + 15d;
        if (!SoulCheckpointRules.CadenceElapsed(now, lastSoulCheckpoint, cadence)) return;
        // The safety check takes these inputs: ownership, being alive, state readiness, no
        // persistence error, survival not failed, skill state readiness, and zero peer
        // connections.
        bool safe = SoulCheckpointRules.Safe(m_nview.IsOwner(), !IsDead(), StateReady,
            PersistenceError, Survival != null && Survival.Failed, SkillStateReady,
            ZNet.instance.GetPeerConnections() == 0);
        if (!SoulCheckpointRules.Due(now, lastSoulCheckpoint, cadence, safe)) return;
        // The time is stamped before the preference check and the save. A disabled preference, a
        // failed save or an exception therefore still waits a full cadence before the next try.
        lastSoulCheckpoint = now;
        if (!SoulKeepingWanted()) return;
        try
        {
            // A checkpoint failure only goes to diagnostics. Nothing is retried here.
            if (!SaveSoul(false, "", out string reason, out SoulRecord ignored))
                CompanionDiagnostics.Record(this, "soul-checkpoint", "not saved: " + reason);
        }
        catch (System.Exception exc) { CompanionDiagnostics.Record(this, "soul-checkpoint", exc.GetType().Name + ": " + exc.Message); }
    }

    /// <summary>
    /// Accepts a blob only if its codec decodes it for this world, and for some codecs this NPC id.
    /// The map blob is rejected when no Minimap instance exists to supply texture and pixel sizes.
    /// Unknown keys are rejected.
    /// </summary>
    private static bool SoulBlobAccepted(string key, byte[] bytes, long world, string npcId)
    {
        switch (key)
        {
            case "lc_skills_v1":
                return Core.SkillProgression.CompanionSkillCodec.TryDecode(bytes, world, npcId, out _, out _);
            case "lc_memory_v1":
                return CompanionMemoryCodec.TryDecode(bytes, world, npcId, out _, out _);
            case "lc_places_v1":
                return Core.Places.ObservedPlaceCodec.TryDecode(bytes, world, out _, out _);
            case "lc_srcmem_v1":
                return Core.Sources.ResourceSourceCodec.TryDecode(bytes, world, out _, out _);
            case "lc_map_v1":
                if (Minimap.instance != null)
                    return CompanionMapCodec.TryDecode(bytes, world, Minimap.instance.m_textureSize, Minimap.instance.m_pixelSize, out _, out _);
                break;
            case "lc_commanders_v1":
                return CommanderRegistry.TryDecode(bytes, out _, out _);
        }
        return false;
    }

    /// <summary>
    /// Passes SoulBlobAccepted to SoulRestoreRules.Plan as the blob filter. The plan is marked
    /// unusable, and nothing is written, unless this instance owns a valid ZDO.
    /// </summary>
    internal SoulRestorePlan RestoreSoul(SoulRecord soul, DeathSkillDecision? skillLoss = null)
    {
        SoulRestorePlan plan = SoulRestoreRules.Plan(soul, (key, bytes) =>
            SoulBlobAccepted(key, bytes, soul.WorldUid, soul.NpcId));
        if (!plan.Usable || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            plan.Usable = false;
            return plan;
        }
        ZDO z = m_nview.GetZDO();
        foreach (SoulEntry e in plan.Writes)
            switch (e.Key)
            {
                // Each key is written with the type it was captured as: text, int, bool, vector,
                // long or bytes.
                case "lc_id": z.Set("lc_id", e.Text); break;
                case "lc_npc_name": z.Set("lc_npc_name", e.Text); break;
                case "lc_mode": z.Set("lc_mode", (int)e.Number); break;
                case RoleSchemaKey: z.Set(RoleSchemaKey, (int)e.Number); break;
                case RoleModeKey: z.Set(RoleModeKey, (int)e.Number); break;
                case RolePostKey: z.Set(RolePostKey, e.BoolValue); break;
                case RoleAnchorKey: z.Set(RoleAnchorKey, new Vector3(e.X, e.Y, e.Z)); break;
                case "lc_attack_first": z.Set("lc_attack_first", e.BoolValue); break;
                case "lc_no_chase": z.Set("lc_no_chase", e.BoolValue); break;
                case StanceKey: z.Set(StanceKey, (int)e.Number); break;
                case "lc_has_home": z.Set("lc_has_home", e.BoolValue); break;
                case "lc_home": z.Set("lc_home", new Vector3(e.X, e.Y, e.Z)); break;
                case RoutineSchemaKey: z.Set(RoutineSchemaKey, (int)e.Number); break;
                case RoutinePermKey: z.Set(RoutinePermKey, (int)e.Number); break;
                case RoutineAuthorKey: z.Set(RoutineAuthorKey, e.Number); break;
                case "lc_repair_perm": z.Set("lc_repair_perm", (int)e.Number); break;
                case "lc_basekeeping_right_v1": z.Set("lc_basekeeping_right_v1", e.BoolValue); break;
                case "lc_basekeeping_author_v1": z.Set("lc_basekeeping_author_v1", e.Number); break;
                case "lc_aw_schema": z.Set("lc_aw_schema", (int)e.Number); break;
                case "lc_aw_flags": z.Set("lc_aw_flags", (int)e.Number); break;
                case "lc_aw_author": z.Set("lc_aw_author", e.Number); break;
                case "lc_reports_v1": z.Set("lc_reports_v1", (int)e.Number); break;
                case "lc_autoeat_v1": z.Set("lc_autoeat_v1", e.BoolValue); break;
                case "lc_commanders_v1": z.Set("lc_commanders_v1", e.Bytes); break;
                // Skills are written after the death penalty, when a skill-loss decision is given,
                // instead of as captured.
                case "lc_skills_v1": z.Set("lc_skills_v1", SkillsAfterDeath(e.Bytes, soul, skillLoss)); break;
                case "lc_places_v1": z.Set("lc_places_v1", e.Bytes); break;
                case "lc_memory_v1": z.Set("lc_memory_v1", e.Bytes); break;
                case "lc_srcmem_v1": z.Set("lc_srcmem_v1", e.Bytes); break;
                case "lc_map_v1": z.Set("lc_map_v1", e.Bytes); break;
                default:
                    // Any other key, such as lc_resume_mode, is handed to CampaignRightsAccess. If
                    // that declines it, the key is recorded as skipped.
                    if (!CampaignRightsAccess.RestoreFromSoul(z, e.Key, (int)e.Number))
                        plan.Skipped.Add(e.Key);
                    break;
            }
        // LastSoulNote lists the skipped keys comma-separated, or is empty when none were skipped.
        LastSoulNote = plan.Skipped.Count == 0 ? "" : string.Join(", ", plan.Skipped);
        return plan;
    }

    /// <summary>
    /// Returns the input bytes unchanged when there are no bytes, no decision, or a decision that
    /// changes nothing. It also returns them unchanged when decoding yields no journal or any
    /// exception is thrown. Otherwise it re-encodes the penalized journal.
    /// </summary>
    internal static byte[] SkillsAfterDeath(byte[] bytes, SoulRecord soul, DeathSkillDecision? loss)
    {
        if (bytes == null || loss == null || !DeathSkillPenalty.Changes(loss.Value)) return bytes;
        try
        {
            if (!Core.SkillProgression.CompanionSkillCodec.TryDecode(bytes, soul.WorldUid, soul.NpcId,
                out Core.SkillProgression.SkillJournal prior, out _) || prior == null) return bytes;
            return Core.SkillProgression.CompanionSkillCodec.Encode(
                DeathSkillPenalty.Apply(prior, loss.Value));
        }
        catch (System.Exception) { return bytes; }
    }

    /// <summary>
    /// Refuses unless this is the owner in a ready, error-free, alive, unlocked state with no peer
    /// connections. The lastCommand == long.MaxValue guard keeps lastCommand + 1 from overflowing.
    /// </summary>
    internal bool CommandAutonomous(CompanionMode mode, MissionKind kind)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || PersistenceError ||
            Survival.Failed || IsDead() || InventoryMutationLocked || lastCommand == long.MaxValue ||
            ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return false;
        // Keeps the stamp strictly above the last command even if the clock is behind. With ticks
        // at 100 and lastCommand at 150, the stamp is 151.
        long command = System.Math.Max(System.DateTime.UtcNow.Ticks, lastCommand + 1);
        // pendingVehicle carries the mission kind into ApplyCommand and is reset in finally, even
        // if ApplyCommand throws.
        pendingVehicle = kind;
        try { ApplyCommand(Player.m_localPlayer, (int)mode, command); }
        finally { pendingVehicle = MissionKind.None; }
        // Success means ApplyCommand stored exactly this stamp in lc_last_command.
        return m_nview.GetZDO().GetLong("lc_last_command", 0L) == command;
    }

    /// <summary>
    /// Writes only the lc_attack_first and lc_no_chase entries that MannerAfterInitialize returns.
    /// Other keys are ignored, and nothing is written without a usable plan and ownership.
    /// </summary>
    internal void ReapplySoulManner(SoulRestorePlan plan)
    {
        if (plan == null || !plan.Usable || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO z = m_nview.GetZDO();
        foreach (SoulEntry entry in SoulRestoreRules.MannerAfterInitialize(plan))
        {
            if (entry.Key == "lc_attack_first") z.Set("lc_attack_first", entry.BoolValue);
            else if (entry.Key == "lc_no_chase") z.Set("lc_no_chase", entry.BoolValue);
        }
    }

    /// <summary>
    /// Falls back to the AutoRespawn setting when there is no ZNet, the world UID is 0, the
    /// afterlife store is unavailable, the book fails to load, or anything throws. Otherwise the
    /// book's preference is combined with AutoRespawn.
    /// </summary>
    private bool SoulKeepingWanted()
    {
        try
        {
            ZNet net = ZNet.instance;
            if (net == null) return SoulSettings.AutoRespawn;
            long world = net.GetWorldUID();
            ProfileBlobStore store = ProfileBlobStore.Afterlife(world, Commander);
            if (world == 0 || !store.Available ||
                !AfterlifeKeeper.TryLoad(store, world,
                    Commander, out AfterlifeBook book, out _) ||
                book == null) return SoulSettings.AutoRespawn;
            return SoulRespawnRules.Enabled(SoulSettings.AutoRespawn, book.Preference);
        }
        catch (System.Exception) { return SoulSettings.AutoRespawn; }
    }

    /// <summary>
    /// Caches the tombstone of the first prefab with a Player component that has one. If none is
    /// found, it looks up the prefab by name. A null result leaves the cache empty, so the search
    /// runs again on the next call.
    /// </summary>
    internal static GameObject TombstonePrefab()
    {
        if (cachedTombstone != null) return cachedTombstone;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        foreach (GameObject candidate in scene.m_prefabs)
        {
            Player p = candidate != null ? candidate.GetComponent<Player>() : null;
            if (p != null && p.m_tombstone != null) { cachedTombstone = p.m_tombstone; return cachedTombstone; }
        }
        return cachedTombstone = scene.GetPrefab("Player_tombstone");
    }

    internal string GraveOwnerName()
    {
        // Falls back to the localized default name when the view is invalid or the cleaned name is
        // empty.
        string name = m_nview != null && m_nview.IsValid()
            ? DeathIncident.Clean(m_nview.GetZDO().GetString("lc_npc_name", ""), 48) : "";
        return name.Length > 0 ? name : CompanionLocalization.Text("npc.name", "Напарник", "Companion");
    }

    internal static ItemTally TallyOf(Inventory inventory)
    {
        // A null inventory yields an empty tally.
        ItemTally tally = new ItemTally();
        if (inventory == null) return tally;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items with a stack below 1 are skipped. Items without a drop prefab are keyed as "?"
            // plus their shared name. Quality is raised to at least 1, so a quality-0 stack of 3
            // is counted as quality 1, count 3.
            if (item == null || item.m_stack < 1) continue;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "?" + (item.m_shared != null ? item.m_shared.m_name : "");
            tally.Add(prefab, System.Math.Max(1, item.m_quality), item.m_stack);
        }
        return tally;
    }
}
