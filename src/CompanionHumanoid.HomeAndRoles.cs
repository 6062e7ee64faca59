/*
 * Serves a companion's axe swing checks, checks whether an item matches its registered game item,
 * writes tool diagnostics, handles the home point and keeps the persisted role and mission record.
 * Home, anchor, command and role data all live on the networked ZDO, under keys such as "lc_home",
 * "lc_has_home", "lc_anchor", "lc_last_command" and the Role/Mission keys. ReturnHome accepts a
 * Retreat, by walking or through a planned portal route, and tags it with the current command
 * nonce under HomeWalkKey. HomeWalkEnd or PortalTravelEnd later compare that tag with
 * "lc_last_command" and close the order with a Stay whose nonce is above the last command.
 * CaptureRoleBefore snapshots the mode, nonce and anchor, and CommandForMission sets the pending
 * mission kind, both of which RecordRoleOnCommand merges into the record that StepRoleReturn reads
 * on each step.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionHumanoid : Humanoid, Interactable
{
    // An axe swing that struck a log or a log stub other than the target it was aimed at.
    private static bool NeighbourLogHit(Attack action, NativeHarvestTarget target, GameObject hitObject)
    {
        // Only an axe target with a known source is checked, and only while the swing-fallback
        // setting is on; in every other case the hit does not count as a neighbour-log hit.
        if (!TreeSafetySettings.SwingFallbacks || action == null || target == null
            || target.RequiredSkill != Skills.SkillType.Axes || hitObject == null
            || target.Source == null)
        {
            return false;
        }

        var hitLog = hitObject.GetComponent<TreeLog>();
        // A stub qualifies only when the object has no TreeLog, does carry a Destructible, and its
        // name contains "Stub" in any letter case, so a name like "BirchStub" matches and "Birch"
        // does not.
        bool hitStub = hitLog == null && hitObject.GetComponent<Destructible>() != null
            && hitObject.name.IndexOf("Stub", StringComparison.OrdinalIgnoreCase) >= 0;
        if (hitLog == null && !hitStub)
        {
            return false;
        }

        // Striking the very log being harvested is the intended hit, not a neighbour hit.
        if (hitLog != null && hitLog == target.Source)
        {
            return false;
        }

        // Built pieces, plants and anything with wear-and-tear are flagged so the rule can treat
        // striking them differently from striking bare wood.
        bool isPieceLike = hitObject.GetComponentInParent<Piece>() != null
            || hitObject.GetComponentInParent<Plant>() != null
            || hitObject.GetComponent<WearNTear>() != null;
        bool isLogSwing = target.SourceKind == NativeHarvestSourceKind.Log
            || target.SourceKind == NativeHarvestSourceKind.TreeDestructible;
        // The second argument is fixed at true because the guard above already required the Axes
        // skill; the verdict itself comes from HarvestSwingGuardRules.
        return HarvestSwingGuardRules.NeighbourLogHarmless(
            action.m_pickaxeSpecial, true, isLogSwing, isPieceLike);
    }

    // An axe swing that struck the terrain heightmap; measures how far the hit point
    // lies from the target's collider.
    private static bool EmbeddedTerrainHit(Attack action, NativeHarvestTarget target,
        GameObject hitObject, Vector3 point)
    {
        // Same entry guard as NeighbourLogHit, except that this check does not need a target
        // source.
        if (!TreeSafetySettings.SwingFallbacks || action == null || target == null
            || target.RequiredSkill != Skills.SkillType.Axes || hitObject == null)
        {
            return false;
        }

        // Only hits on the terrain heightmap are measured here; any other object returns false.
        if (hitObject.GetComponent<Heightmap>() == null)
        {
            return false;
        }

        Collider collider = target.HitCollider;
        // Unity's bool conversion also rejects a collider that has been destroyed, not only a null
        // reference.
        if (!collider)
        {
            return false;
        }

        Bounds bounds = collider.bounds;
        // ClosestPoint is unsupported on concave mesh colliders; their bounds stand in there.
        float footprintDistance = collider is MeshCollider meshCollider && !meshCollider.convex
            ? Mathf.Sqrt(bounds.SqrDistance(point))
            : Vector3.Distance(point, collider.ClosestPoint(point));
        // The smaller horizontal half-extent sets the tolerance, e.g. extents (0.6, 4, 0.4) give
        // 0.4, which is then passed through Epsilon.
        float footHalf = Mathf.Max(0f,
            Mathf.Min(bounds.extents.x, bounds.extents.z));

        return HarvestSwingGuardRules.EmbeddedTerrainHarmless(action.m_pickaxeSpecial, true,
            footprintDistance, HarvestSwingGuardRules.Epsilon(footHalf));
    }

    // Whether the item matches the registered game item of its drop prefab, by shared
    // data identity or by name/type/skill/tier.
    internal static bool IsStockItem(ItemDrop.ItemData item)
    {
        // Without shared data or a live drop prefab there is nothing to compare against.
        if (item?.m_shared == null || !item.m_dropPrefab)
        {
            return false;
        }

        // The registered prefab is found by the drop prefab's name; if ObjectDB is not up, the
        // result is false.
        GameObject prefab = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name)
            : null;
        ItemDrop reference = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (reference?.m_itemData?.m_shared == null)
        {
            return false;
        }

        ItemDrop.ItemData.SharedData sharedData = reference.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData candidate = item.m_shared;
        // Sharing the same data object is enough to match; otherwise name, item type, skill and
        // tool tier must all agree, so a copy differing only in tier fails.
        return ReferenceEquals(sharedData, candidate)
            || (sharedData.m_name == candidate.m_name
                && sharedData.m_itemType == candidate.m_itemType
                && sharedData.m_skillType == candidate.m_skillType
                && sharedData.m_toolTier == candidate.m_toolTier);
    }

    // Why the candidate tool fails, for the diagnostics log.
    private static string ToolRejectWhy(ItemDrop.ItemData item, NativeHarvestTarget target)
    {
        // Any exception while gathering fields is reduced to its type name, so building the
        // diagnostic never throws to the caller.
        try
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            ItemDrop.ItemData.SharedData d = item.m_shared;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "(no drop prefab)";
            s.Append("item=").Append(prefab)
                .Append(" skill=").Append(d.m_skillType).Append(" need=").Append(target.RequiredSkill)
                .Append(" tier=").Append(d.m_toolTier).Append(">=").Append(target.ToolTier);
            s.Append(" quest=").Append(d.m_questItem)
                .Append(" primaryAttack=").Append(item.HavePrimaryAttack())
                .Append(" attackNull=").Append(d.m_attack == null);
            s.Append(" durability=").Append(item.m_durability.ToString("0.0"))
                .Append(" useDurability=").Append(d.m_useDurability)
                .Append(" drain=").Append(d.m_useDurabilityDrain.ToString("0.00"))
                .Append(" rate=").Append(Game.m_durabilityRate.ToString("0.00"));
            s.Append(" isWeapon=").Append(item.IsWeapon())
                .Append(" ammo='").Append(d.m_ammoType).Append("'")
                .Append(" chop=").Append(item.GetDamage().m_chop.ToString("0.0"))
                .Append(" pickaxe=").Append(item.GetDamage().m_pickaxe.ToString("0.0"));
            // This is true only when the network scene returns the very same prefab object for
            // that name, not merely one with an equal name.
            bool scenePrefabSame = ZNetScene.instance != null
                && item.m_dropPrefab != null
                && ZNetScene.instance.GetPrefab(prefab) == item.m_dropPrefab;
            s.Append(" scenePrefabSame=").Append(scenePrefabSame);
            ItemDrop nativeDrop = item.m_dropPrefab != null
                ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
            s.Append(" nativeSharedSame=").Append(
                nativeDrop != null && ReferenceEquals(nativeDrop.m_itemData.m_shared, item.m_shared));
            s.Append(" meleeShape=").Append(d.m_attack != null && NativeMeleeShape(d.m_attack));
            s.Append(" fitsAxe=").Append(ResourceWoodRuntime.FitsAxe(item, target.ToolTier));
            return s.ToString();
        }
        catch (Exception e)
        {
            return "diagnostic failed: " + e.GetType().Name;
        }
    }

    /// <summary>
    /// Resolves a home text key through the companion's localization lookup, forwarding any format
    /// arguments.
    /// </summary>
    private static string HomeWord(string key, params object[] args)
    {
        return HomeText.Say(key, CompanionLocalization.Text, args);
    }

    internal bool SetHome(out string message)
    {
        // The message stays empty on success.
        message = "";
        if (!CanInteractLocally())
        {
            message = HomeWord("home.return.notready");
            return false;
        }

        // HomeRules judges the spot from a finiteness check, the height, being in water and
        // standing on a ship; each refusal verdict maps to its own text key.
        Vector3 position = transform.position;
        HomeSetVerdict verdict = HomeRules.CheckSetHome(
            BuildingPlan.FinitePosition(position.x, position.y, position.z),
            position.y,
            IsSwimming() || InWater(),
            GetStandingOnShip() != null);
        if (verdict != HomeSetVerdict.Ok)
        {
            message = HomeWord(HomeText.KeyFor(verdict));
            return false;
        }

        // The home is stored as a position plus a separate flag, then persisted through SaveState.
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("lc_home", position);
        zdo.Set("lc_has_home", true);
        SaveState();
        return true;
    }

    internal bool ReturnHome(out string message)
    {
        ZDO zdo = m_nview.GetZDO();
        bool hasHome = zdo.GetBool("lc_has_home", false);
        // The NaN default makes a missing home read as non-finite, which also leaves the distance
        // at NaN.
        Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
        bool homeFinite = BuildingPlan.FinitePosition(home.x, home.y, home.z);
        float distance = homeFinite ? Vector3.Distance(transform.position, home) : float.NaN;

        HomeOrderVerdict verdict = HomeRules.CheckReturnHome(
            CanInteractLocally(), hasHome, homeFinite, distance,
            transform.position.y, home.y);

        // A home that is too far to walk may still be reached through a planned portal route.
        CompanionPortalFollow portal = GetComponent<CompanionPortalFollow>();
        PortalRoute route = default;
        string routeRefusal = "";
        bool bookPortal = false;
        // A route is planned only for a finite home whose walk verdict is Ok or TooFar; a
        // successful plan turns TooFar into Ok, so distant homes can still be reached.
        if (portal != null && homeFinite && (verdict == HomeOrderVerdict.Ok || verdict == HomeOrderVerdict.TooFar))
        {
            if (portal.PlanHome(home, out route, out routeRefusal, verdict == HomeOrderVerdict.Ok))
            {
                bookPortal = true;
                verdict = HomeOrderVerdict.Ok;
            }
        }

        // The Retreat command must itself be accepted; if it is refused the order is reported as
        // NotReady.
        if (verdict == HomeOrderVerdict.Ok && !Command(CompanionMode.Retreat))
        {
            verdict = HomeOrderVerdict.NotReady;
        }

        if (verdict != HomeOrderVerdict.Ok)
        {
            // The first text argument is the rounded distance (137.6 becomes "138", NaN becomes
            // "0"); the second is always 60.
            message = HomeWord(HomeText.KeyFor(verdict),
                Mathf.RoundToInt(float.IsNaN(distance) ? 0f : distance).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(60f).ToString(CultureInfo.InvariantCulture));
            // A portal refusal is appended only to a TooFar message, where it explains why no
            // route helped.
            if (verdict == HomeOrderVerdict.TooFar && routeRefusal.Length > 0)
            {
                message += " " + routeRefusal;
            }
            CompanionDiagnostics.Record(this, "home-refused",
                "verdict=" + verdict + "; distance=" + (float.IsNaN(distance) ? "?" : distance.ToString("0")));
            return false;
        }

        if (bookPortal)
        {
            // The walk is recorded against the command just written; if the travel
            // cannot begin, the companion walks home instead.
            zdo.Set(HomeWalkKey, zdo.GetLong("lc_last_command", 0L));
            // If travel cannot start, the same HomeWalkKey tag stays in place and the companion
            // falls back to walking, with the plain walk message and no refusal text.
            if (!portal.BeginTravel(PortalTravelMode.Home, route.Entry, route.Exit, home))
            {
                zdo.Set("lc_anchor", home);
                SaveState();
                bookPortal = false;
                routeRefusal = "";
            }
        }
        else
        {
            // Walking home: the anchor becomes the home and the walk is tagged with the current
            // command nonce, which HomeWalkEnd later compares against.
            zdo.Set("lc_anchor", home);
            zdo.Set(HomeWalkKey, zdo.GetLong("lc_last_command", 0L));
            SaveState();
        }

        message = bookPortal
            ? PortalTravelText.SayTagged("portal.travel.accept.home", route.Entry.Tag, CompanionLocalization.Text)
            : HomeWord("home.return.ok");
        // A refusal text can remain on success, when the walk verdict was already Ok but route
        // planning failed.
        if (routeRefusal.Length > 0)
        {
            message += " " + routeRefusal;
        }
        CompanionDiagnostics.Record(this, "home-walk",
            "started; distance=" + distance.ToString("0"));
        return true;
    }

    // Nonce of the Stay command that ended the last home walk or portal route.
    internal long HomeWalkEndNonce { get; private set; }

    // End of an owned home walk: queues a Stay and, on arrival, anchors at home.
    internal bool HomeWalkEnd(HomeWalkOutcome outcome)
    {
        // Only the owning instance ends a walk; everywhere else, and for no walk or a superseded
        // one, the end counts as settled. False is returned only for the deferred case below.
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return true;
        }

        ZDO zdo = m_nview.GetZDO();
        long ownedToken = zdo.GetLong(HomeWalkKey, 0L);
        // A zero tag means no home walk is currently owned.
        if (ownedToken == 0L)
        {
            return true;
        }

        // A newer order superseded the walk — that order owns the outcome now.
        if (zdo.GetLong("lc_last_command", 0L) != ownedToken
            || Mode != CompanionMode.Retreat)
        {
            zdo.Set(HomeWalkKey, 0L);
            return true;
        }

        Player sender = Player.m_localPlayer;
        Vector3 home = zdo.GetVec3("lc_home", transform.position);
        // The Stay cannot be applied without a local player, with lastCommand at long.MaxValue,
        // before the state is ready or after a persistence error; the defer is logged once until a
        // later call gets past this point.
        if (sender == null || lastCommand == long.MaxValue || !StateReady || PersistenceError)
        {
            if (!homeWalkDeferLogged)
            {
                homeWalkDeferLogged = true;
                CompanionDiagnostics.Record(this, "home-walk",
                    "end deferred (" + outcome + "): Stay cannot be applied yet");
            }
            return false;
        }

        homeWalkDeferLogged = false;
        // Clear the walk first so the Stay queued below does not find it again.
        zdo.Set(HomeWalkKey, 0L);
        // The nonce is the current UTC ticks but at least one above the last command, so the Stay
        // always orders after it even if the clock lags: last 500 and ticks 400 give 501.
        long nonce = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1L);
        HomeWalkEndNonce = nonce;
        ApplyCommand(sender, (int)CompanionMode.Stay, nonce);
        // The home becomes the anchor only on arrival and only when the stored home is finite;
        // other outcomes keep the Stay at the current anchor.
        if (outcome == HomeWalkOutcome.Arrived && BuildingPlan.FinitePosition(home.x, home.y, home.z))
        {
            zdo.Set("lc_anchor", home);
            SaveState();
        }

        // The outcome's text is shown as status and also sent to the commander.
        string message = HomeWord(HomeText.KeyFor(outcome));
        Status = message;
        TellCommander(message);
        CompanionDiagnostics.Record(this, "home-walk", "ended: " + outcome);
        return true;
    }

    // A portal route's arrival: the same one-command Stay a home walk ends with.
    internal bool PortalTravelEnd(long token, string text)
    {
        // Mirrors HomeWalkEnd, but the token comes from the caller, there is no one-time defer
        // log, and an empty text leaves the status unchanged.
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return true;
        }

        ZDO zdo = m_nview.GetZDO();
        // A newer command or a mode other than Retreat means the portal order was superseded.
        if (zdo.GetLong("lc_last_command", 0L) != token || Mode != CompanionMode.Retreat)
        {
            return true;
        }

        Player sender = Player.m_localPlayer;
        if (sender == null || lastCommand == long.MaxValue || !StateReady || PersistenceError)
        {
            return false;
        }

        // The home walk tag is cleared as well, so a walk booked through the portal is not ended a
        // second time.
        zdo.Set(HomeWalkKey, 0L);
        long nonce = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1L);
        HomeWalkEndNonce = nonce;
        ApplyCommand(sender, (int)CompanionMode.Stay, nonce);
        if (text.Length > 0)
        {
            Status = text;
            TellCommander(text);
        }
        CompanionDiagnostics.Record(this, "portal-travel", "order ended: " + text);
        return true;
    }

    internal RoleRecord ReadRoleRecord()
    {
        // An empty record is returned when the view is invalid or the schema marker is not 1.
        RoleRecord record = RoleRecord.Empty;
        if (m_nview == null || !m_nview.IsValid())
        {
            return record;
        }

        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(RoleSchemaKey, 0) != 1)
        {
            return record;
        }

        int mode = zdo.GetInt(RoleModeKey, -1);
        // An invalid stored mode becomes RoleKind.None.
        record.Role = RoleMissionRules.IsRoleMode(mode) ? (RoleKind)mode : RoleKind.None;
        // The anchor is taken only when the post flag is set, the vector exists and all its
        // coordinates are finite.
        if (zdo.GetBool(RolePostKey, false) && zdo.GetVec3(RoleAnchorKey, out Vector3 post)
            && RoleMissionRules.FinitePoint(post.x, post.y, post.z))
        {
            record.HasAnchor = true;
            record.AnchorX = post.x;
            record.AnchorY = post.y;
            record.AnchorZ = post.z;
        }

        int kind = zdo.GetInt(MissionKindKey, (int)MissionKind.None);
        // Unknown mission numbers become None, and the token is read only for a real mission, so
        // None always carries token 0.
        record.Mission = Enum.IsDefined(typeof(MissionKind), kind) ? (MissionKind)kind : MissionKind.None;
        record.MissionToken = record.Mission == MissionKind.None ? 0L : zdo.GetLong(MissionTokenKey, 0L);
        // The home is copied only when its flag is set and its position is finite.
        if (zdo.GetBool("lc_has_home", false))
        {
            Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
            if (RoleMissionRules.FinitePoint(home.x, home.y, home.z))
            {
                record.HasHome = true;
                record.HomeX = home.x;
                record.HomeY = home.y;
                record.HomeZ = home.z;
            }
        }

        return record;
    }

    // Writes only the fields that changed. Returns false when the record does not
    // read back as written.
    private bool WriteRoleRecord(RoleRecord record)
    {
        // The token is normalized to 0 without a mission, matching how ReadRoleRecord reads it
        // back.
        ZDO zdo = m_nview.GetZDO();
        int roleInt = (int)record.Role;
        int missionInt = (int)record.Mission;
        long token = record.Mission == MissionKind.None ? 0L : record.MissionToken;

        if (zdo.GetInt(RoleSchemaKey, 0) != 1)
        {
            zdo.Set(RoleSchemaKey, 1);
        }

        if (zdo.GetInt(RoleModeKey, -1) != roleInt)
        {
            zdo.Set(RoleModeKey, roleInt);
        }

        if (zdo.GetBool(RolePostKey, false) != record.HasAnchor)
        {
            zdo.Set(RolePostKey, record.HasAnchor);
        }

        // Without an anchor a zero vector is stored; the NaN read default makes a missing key
        // always count as changed. Unity's vector comparison is approximate, so tiny changes are
        // not rewritten.
        Vector3 anchor = record.HasAnchor
            ? new Vector3(record.AnchorX, record.AnchorY, record.AnchorZ) : Vector3.zero;
        if (zdo.GetVec3(RoleAnchorKey, new Vector3(float.NaN, 0f, 0f)) != anchor)
        {
            zdo.Set(RoleAnchorKey, anchor);
        }

        if (zdo.GetInt(MissionKindKey, 0) != missionInt)
        {
            zdo.Set(MissionKindKey, missionInt);
        }

        if (zdo.GetLong(MissionTokenKey, 0L) != token)
        {
            zdo.Set(MissionTokenKey, token);
        }

        // The read-back compares role, mission, token and the anchor flag, not the anchor
        // coordinates; home keys are never written here.
        RoleRecord read = ReadRoleRecord();
        return read.Role == record.Role && read.Mission == record.Mission
            && read.MissionToken == token && read.HasAnchor == record.HasAnchor;
    }

    private void CaptureRoleBefore()
    {
        ZDO zdo = m_nview.GetZDO();
        // This snapshot of mode, nonce and anchor is the before-state that RecordRoleOnCommand
        // passes to RoleMissionRules.OnCommand.
        beforeMode = zdo.GetInt("lc_mode", 0);
        beforeNonce = lastCommand;
        beforeHasAnchor = zdo.GetVec3("lc_anchor", out beforeAnchor)
            && RoleMissionRules.FinitePoint(beforeAnchor.x, beforeAnchor.y, beforeAnchor.z);
    }

    private void RecordRoleOnCommand(int mode, long nonce)
    {
        try
        {
            ZDO zdo = m_nview.GetZDO();
            // When no anchor is stored, the companion's own position stands in.
            Vector3 currentAnchor = zdo.GetVec3("lc_anchor", transform.position);
            MissionKind vehicle = pendingVehicle;
            RoleRecord before = ReadRoleRecord();
            // OnCommand combines the stored record, the snapshot from before the command, the new
            // mode and nonce and any pending mission kind into the next record.
            RoleRecord after = RoleMissionRules.OnCommand(
                before, beforeMode, beforeHasAnchor, beforeAnchor.x, beforeAnchor.y, beforeAnchor.z,
                mode, nonce, beforeNonce, currentAnchor.x, currentAnchor.y, currentAnchor.z, vehicle);
            WriteRoleRecord(after);
            // A fresh command supersedes any running return: no grant carries over,
            // no suffix lingers, and a newer explicit mode drops the suspension.
            RoleWalkUntil = 0f;
            RoleStatusSuffix = "";
            RoleNote = "";
            if (mode != (int)CompanionMode.Retreat && mode != (int)CompanionMode.Follow)
            {
                RoleLedger.DropSuspended();
            }
            // A diagnostic line is written only when the role or mission actually changed.
            if (after.Mission != before.Mission || after.Role != before.Role)
            {
                CompanionDiagnostics.Record(this, "role-record",
                    "command mode=" + (CompanionMode)mode + "; role=" + after.Role
                    + "; mission=" + after.Mission + "; token="
                    + (after.MissionToken == 0L ? "-" : after.MissionToken.ToString()));
            }
        }
        catch (Exception e)
        {
            // Any failure is logged by type name and swallowed, so recording the role never aborts
            // the command that triggered it.
            CompanionDiagnostics.Record(this, "role-record-error", e.GetType().Name);
        }
    }

    // Harvest-mission wrapper for the behaviour-mode command: the record becomes
    // the mission's kind before the command's own write, so the existing anchor
    // logic and the role logic see one consistent mode-plus-mission state.
    internal bool CommandForMission(CompanionMode mode, MissionKind kind)
    {
        // The mission kind is visible to RecordRoleOnCommand only during this Command call; the
        // finally block resets it even on an exception, so later plain commands see None.
        pendingVehicle = kind;
        try
        {
            return Command(mode);
        }
        finally
        {
            pendingVehicle = MissionKind.None;
        }
    }

    /// <summary>
    /// Each case passes a key and two fallback texts to CompanionLocalization.Text; any unlisted
    /// role gets the "none" label.
    /// </summary>
    internal static string RoleLabel(RoleKind role, bool english)
    {
        switch (role)
        {
            case RoleKind.Follow:
                return CompanionLocalization.Text("role.follow", "следовать за командиром", "follow the commander");
            case RoleKind.Stay:
                return CompanionLocalization.Text("role.stay", "стоять на посту", "stay at the post");
            case RoleKind.Guard:
                return CompanionLocalization.Text("role.guard", "охранять место", "guard the place");
            default:
                return CompanionLocalization.Text("role.none", "нет", "none");
        }
    }

    /// <summary>
    /// An unlisted mission kind yields an empty string.
    /// </summary>
    internal static string MissionLabel(MissionKind kind)
    {
        switch (kind)
        {
            case MissionKind.Collect:
                return CompanionLocalization.Text("role.mission.collect", "подбор вещей", "collecting items");
            case MissionKind.Forage:
                return CompanionLocalization.Text("role.mission.forage", "сбор", "gathering");
            case MissionKind.Harvest:
                return CompanionLocalization.Text("role.mission.harvest", "добыча", "harvesting");
            case MissionKind.Survey:
                return CompanionLocalization.Text("role.mission.survey", "осмотр", "survey");
            case MissionKind.Scout:
                return CompanionLocalization.Text("role.mission.scout", "разведка", "scouting");
            case MissionKind.Economy:
                return CompanionLocalization.Text("role.mission.economy", "хозяйственное поручение", "storage task");
            case MissionKind.CraftChain:
                return CompanionLocalization.Text("role.mission.craft", "изготовление", "crafting");
            case MissionKind.Build:
                return CompanionLocalization.Text("role.mission.build", "стройка", "building");
            case MissionKind.DeathRecovery:
                return CompanionLocalization.Text("role.mission.death", "возврат за вещами", "belongings recovery");
            default:
                return "";
        }
    }

    /// <summary>
    /// An unlisted outcome falls back to its enum name.
    /// </summary>
    private static string OutcomeLabel(MissionOutcome outcome)
    {
        switch (outcome)
        {
            case MissionOutcome.Completed:
                return CompanionLocalization.Text("role.outcome.completed", "завершено", "finished");
            case MissionOutcome.NothingFound:
                return CompanionLocalization.Text("role.outcome.nothing", "ничего не найдено в проверенной области", "nothing found in the checked area");
            case MissionOutcome.Refused:
                return CompanionLocalization.Text("role.outcome.refused", "отказано", "refused");
            case MissionOutcome.Blocked:
                return CompanionLocalization.Text("role.outcome.blocked", "заблокировано", "blocked");
            case MissionOutcome.Cancelled:
                return CompanionLocalization.Text("role.outcome.cancelled", "отменено", "cancelled");
            default:
                return outcome.ToString();
        }
    }

    /// <summary>
    /// Every unlisted fallback value, not only a missing role, reads as "no earlier role was
    /// saved".
    /// </summary>
    private static string FallbackReason(RoleFallback why)
    {
        switch (why)
        {
            case RoleFallback.CommanderUnavailable:
                return CompanionLocalization.Text("role.fallback.commander", "командир недоступен", "the commander is unavailable");
            case RoleFallback.PostUnavailable:
                return CompanionLocalization.Text("role.fallback.post", "пост прежней роли недоступен", "the post of my earlier role is unavailable");
            case RoleFallback.ReturnNotConfirmed:
                return CompanionLocalization.Text("role.fallback.write", "возврат к роли не подтверждён сохранением", "the return to my role was not confirmed by a save");
            default:
                return CompanionLocalization.Text("role.fallback.norole", "прежняя роль не сохранена", "no earlier role was saved");
        }
    }

    // Times the mission outcome, decides on the return to the saved role, and executes it.
    internal bool StepRoleReturn(float dt, MissionOutcome outcome, string detail,
        bool danger, bool recovery, bool commanderAvailable)
    {
        // Without a valid network view nothing is decided and false is returned.
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }

        ZDO zdo = m_nview.GetZDO();
        RoleRecord record = ReadRoleRecord();
        if (!record.HasMission)
        {
            // With no mission active, the ledger is cleared only when it still holds a nonzero
            // age, attempt count or depth.
            if (RoleLedger.OutcomeAge != 0f || RoleLedger.Attempts != 0 || RoleLedger.Depth != 0)
            {
                RoleLedger.Reset();
            }
            return false;
        }

        // The ledger tracks the outcome against the mission token and advances the outcome age by
        // dt.
        RoleLedger.Observe(outcome, record.MissionToken, dt);
        Vector3 currentAnchor = transform.position;
        // Executor is true only for the owner with ready state, no persistence error and no failed
        // survival state; the other flags come straight from the caller.
        RoleFacts facts = new RoleFacts
        {
            CurrentMode = zdo.GetInt("lc_mode", 0),
            CurrentCommand = zdo.GetLong("lc_last_command", 0L),
            Record = record,
            Outcome = outcome,
            OutcomeAge = RoleLedger.OutcomeAge,
            ReturnedForToken = zdo.GetLong(RoleReturnedKey, 0L),
            ReturnAttempts = RoleLedger.Attempts,
            Executor = m_nview.IsOwner() && StateReady && !PersistenceError && !Survival.Failed,
            Alive = !IsDead(),
            Danger = danger,
            Recovery = recovery,
            JournalPending = InventoryMutationLocked,
            CommanderAvailable = commanderAvailable,
            CurrentAnchorFinite = RoleMissionRules.FinitePoint(currentAnchor.x, currentAnchor.y, currentAnchor.z)
        };
        // Hold does nothing; Release clears only the mission; any other action carries out the
        // return through ExecuteRoleReturn.
        RoleDecision decision = RoleMissionRules.Decide(in facts);
        switch (decision.Action)
        {
            case RoleAction.Hold:
                return false;
            case RoleAction.Release:
                // Release keeps the role and anchor, clears the mission and its token, and reports
                // false like Hold.
                RoleRecord kept = record;
                kept.Mission = MissionKind.None;
                kept.MissionToken = 0;
                WriteRoleRecord(kept);
                CompanionDiagnostics.Record(this, "role-release",
                    "mission=" + record.Mission + "; a newer explicit command or another mode superseded the automatic return");
                return false;
            default:
                return ExecuteRoleReturn(record, decision, outcome, detail);
        }
    }
}
