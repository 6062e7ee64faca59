/*
 * Starts and confirms harvest orders for the companion, and runs single stock tool swings at the
 * ground or at an obstacle. StartHarvest sorts the resource into a forage kind, a legacy gather or
 * a tool-gated native resource, then hands the gather to SetGatherTarget. For a harvest, it writes
 * an encoded plan into the ZDO under a pending flag, reads everything back and clears the flag
 * only when it all matches. TryReadHarvestPlan and CanResumeHarvestPlan refuse while that flag is
 * set and decode the plan against world UID, lc_id, Commander and task. The two swing starters
 * fill the shared harvestAttack* fields, validate geometry and stamina, then start the stock
 * attack; ValidateGroundSwingTrigger repeats the ground check with atTrigger set.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// Living natural human bound to one NPC source.
public sealed partial class CompanionHumanoid : Humanoid, Interactable
{
    /// <summary>
    /// Returns a rejection or an accepted result with a message. A forage kind skips the native
    /// tool gate, a legacy name becomes a plain gather, and any other name must be supported and
    /// map to a kind before the native catalog gate is applied.
    /// </summary>
    public DialogueExecutionResult StartHarvest(Player player, string resource, int amount, float radius)
    {
        NativeResourceLive.EnsureRegistered();
        // When this is false, kind may still be assigned by TryKindFor in the next check.
        bool forageKind = ForageHarvestPlan.TryKind(resource, out ForageHarvestKind kind);
        // A legacy name with no harvest kind (stone, flint, berries) is a plain gather, as the typed order makes it.
        if (!forageKind && TargetGatherFilter.IsLegacy(resource)) return SetGatherTarget(player, resource, amount, radius);
        // A non-forage resource is refused if the filter does not support it or if no harvest kind
        // can be found for it.
        if (!forageKind
            && (!TargetGatherFilter.Supported(resource)
                || !ForageHarvestPlan.TryKindFor(resource, out kind)))
        {
            return DialogueExecutionResult.Rejected(
                PluginText.T("harvest.for_chopping_or_harvesting_choose_a_resource"));
        }

        if (!forageKind)
        {
            // Without a live native index the tool gate cannot be judged, so the order is refused
            // rather than guessed.
            if (!NativeResourceLive.TryGet(out NativeResourceIndex index))
            {
                return DialogueExecutionResult.Rejected(
                    PluginText.T("harvest.the_game_catalog_is_not_ready_yet_harvesting_was"));
            }

            // The gate is judged against the tools currently held in m_inventory. On refusal, a
            // non-empty message gets a pickaxe suggestion built from the gate's skill and required
            // tier. An empty message falls back to generic text.
            NativeToolGateResult gate = index.Gate(resource, NativeResourceLive.HeldTools(m_inventory));
            if (!gate.Allowed)
            {
                return DialogueExecutionResult.Rejected(gate.Message.Length > 0
                    ? gate.Message + MiningRuntime.PickaxeSuggestion(gate.Skill, gate.RequiredTier)
                    : PluginText.T("harvest.there_is_no_known_source_to_harvest_with_a_tool"));
            }

            // A native resource whose plan is not a harvest becomes a plain gather with the last
            // flag false, and no plan or pending flag is written.
            if (!index.Plan(resource).IsHarvest)
            {
                return SetGatherTarget(player, resource, amount, radius, false);
            }
        }

        // The last argument is true only for native resources. A failure returns here, before the
        // pending flag or any plan is written.
        DialogueExecutionResult result = SetGatherTarget(player, resource, amount, radius, !forageKind);
        if (!result.Success)
        {
            return result;
        }

        // The owner is captured before any write so that an ownership change during the write is
        // caught at the read-back.
        ZDO zdo = m_nview.GetZDO();
        long owner = zdo.GetOwner();
        // While this flag is true, TryReadHarvestPlan and CanResumeHarvestPlan refuse, so a
        // half-written plan cannot be picked up. The rejecting returns below leave it set.
        zdo.Set(GatherTargetPendingKey, true);
        try
        {
            // The requested command id that SetGatherTarget should have stored; zero or negative
            // means there is no confirmed command.
            long task = zdo.GetLong("lc_forage_requested_command");
            byte[] filterBytes = zdo.GetByteArray(GatherTargetKey);
            // Decodes the filter SetGatherTarget just wrote, bound to this world, this NPC's
            // lc_id, Commander and task. It must also carry the same prefab, limit and radius, or
            // the stored gather is not this order.
            if (!m_nview.IsOwner() || !zdo.GetBool(GatherTargetPendingKey) || task <= 0
                || !TargetGatherFilter.TryDecode(
                    filterBytes,
                    ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id"),
                    Commander,
                    task,
                    out TargetGatherFilter filter)
                || filter.Prefab != resource || filter.Limit != amount || filter.Radius != radius)
            {
                return DialogueExecutionResult.Rejected(
                    PluginText.T("harvest.the_gathering_command_is_accepted_but_the"));
            }

            // Identity fields come from the decoded filter. The filter bytes are cloned, so the
            // plan holds its own array and not the one returned by GetByteArray.
            ForageHarvestPlan plan = new()
            {
                World = filter.World,
                Npc = filter.Npc,
                Author = filter.Author,
                Task = task,
                Kind = kind,
                Prefab = resource,
                Limit = amount,
                Radius = radius,
                FilterBytes = (byte[])filterBytes.Clone()
            };
            // Encoded once; the same bytes are both stored and used for the byte-wise comparison
            // after the save.
            byte[] planBytes = plan.Encode();
            zdo.Set(HarvestPlanKey, planBytes);
            // Runs before the read-back, so the inventory bytes under InventoryKey can be compared
            // against a fresh capture.
            SaveState();

            // Everything written above must still read back exactly before the task is released.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO() != zdo
                || zdo.GetOwner() != owner || !StateReady || PersistenceError || Survival.Failed
                || !SkillStateReady || Mode != CompanionMode.Forage
                || zdo.GetLong("lc_last_command") != task
                || zdo.GetLong("lc_forage_requested_command") != task
                || !new ReadOnlySpan<byte>(planBytes).SequenceEqual(
                    zdo.GetByteArray(HarvestPlanKey) ?? Array.Empty<byte>())
                || !ForageHarvestPlan.TryReadActive(
                    zdo.GetByteArray(HarvestPlanKey),
                    zdo.GetByteArray(GatherTargetKey),
                    plan.World,
                    plan.Npc,
                    plan.Author,
                    task,
                    out ForageHarvestPlan active,
                    out _)
                || active == null
                || !new ReadOnlySpan<byte>(CaptureInventoryBytes()).SequenceEqual(
                    zdo.GetByteArray(InventoryKey) ?? Array.Empty<byte>()))
            {
                // Any mismatch refuses the order while the pending flag stays set: view, owner,
                // readiness, a mode other than Forage, a changed last or requested command, stored
                // plan bytes that differ or fail TryReadActive, or inventory bytes that differ
                // from a fresh capture.
                return DialogueExecutionResult.Rejected(
                    PluginText.T("harvest.part_of_the_task_is_saved_but_the_harvest"));
            }

            // Clearing the flag is what releases the plan to readers. It is read back, and if it
            // still reads true the release did not take.
            zdo.Set(GatherTargetPendingKey, false);
            if (zdo.GetBool(GatherTargetPendingKey))
            {
                return DialogueExecutionResult.Rejected(
                    PluginText.T("harvest.the_harvest_task_is_written_but_the_permission"));
            }

            // Only Iron, Copper and Wood have their own action phrase; every other kind uses the
            // generic phrase with the resource name.
            string action = kind switch
            {
                ForageHarvestKind.Iron => PluginText.T("harvest.mine_iron_scraps"),
                ForageHarvestKind.Copper => PluginText.T("harvest.mine_copper"),
                ForageHarvestKind.Wood => PluginText.T("harvest.action_chop"),
                _ => PluginText.F("harvest.harvest", new object[] { resource })
            };
            // The message arguments are the action, the amount, the radius rounded by the "0"
            // format (12.6 becomes "13") and a carry note for this resource and amount.
            return DialogueExecutionResult.Accepted(PluginText.F(
                "harvest.task_saved_up_to_actually_picked_up_units_within",
                new object[]
                {
                    action,
                    amount,
                    radius.ToString("0"),
                    MiningRuntime.CarryNote(this, resource, amount)
                }));
        }
        catch (Exception ex)
        {
            // Any exception in the write-and-verify block becomes a rejection naming only the
            // exception type; the pending flag is not cleared here.
            return DialogueExecutionResult.Rejected(PluginText.F(
                "harvest.the_harvest_task_is_not_fully_confirmed_actions",
                new object[] { ex.GetType().Name }));
        }
    }

    /// <summary>
    /// Only the owner of a valid view with a live ZNet can read the plan. requestedTask must equal
    /// the stored requested command, and the plan is decoded with the same identity binding
    /// StartHarvest used.
    /// </summary>
    internal bool TryReadHarvestPlan(long requestedTask, out ForageHarvestPlan plan, out string reason)
    {
        plan = null;
        // This default covers the owner guard; later guards overwrite it, and TryReadActive
        // supplies its own reason.
        reason = PluginText.T("harvest.the_owner_of_the_harvest_task_is_unavailable");
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return false;
        }

        ZDO zdo = m_nview.GetZDO();
        // A set flag means StartHarvest has not finished verifying its writes.
        if (zdo.GetBool(GatherTargetPendingKey))
        {
            reason = PluginText.T("harvest.the_harvest_task_waits_for_the_save_to_be");
            return false;
        }

        // A stale id is refused; for example, task 7 is refused after a newer order stored 8.
        if (requestedTask <= 0 || requestedTask != zdo.GetLong("lc_forage_requested_command"))
        {
            reason = PluginText.T("harvest.the_current_harvest_command_is_not_confirmed");
            return false;
        }

        // The plan is bound to world UID, lc_id, Commander and the task, as in StartHarvest's own
        // decode.
        return ForageHarvestPlan.TryReadActive(
            zdo.GetByteArray(HarvestPlanKey),
            zdo.GetByteArray(GatherTargetKey),
            ZNet.instance.GetWorldUID(),
            zdo.GetString("lc_id"),
            Commander,
            requestedTask,
            out plan,
            out reason);
    }

    /// <summary>
    /// Checks against lc_forage_command, not the requested command, and discards the decoded plan.
    /// The pending flag, a non-positive task and a mismatch all share the default reason.
    /// </summary>
    internal bool CanResumeHarvestPlan(long savedTask, out string reason)
    {
        reason = PluginText.T("harvest.the_original_harvest_task_is_not_confirmed");
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return false;
        }

        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(GatherTargetPendingKey) || savedTask <= 0
            || savedTask != zdo.GetLong("lc_forage_command"))
        {
            return false;
        }

        return ForageHarvestPlan.TryReadActive(
            zdo.GetByteArray(HarvestPlanKey),
            zdo.GetByteArray(GatherTargetKey),
            ZNet.instance.GetWorldUID(),
            zdo.GetString("lc_id"),
            Commander,
            savedTask,
            out _,
            out reason);
    }

    // Listed when the game reads the stock Attack Trigger string off the clip, and
    // when the companion looks at her own strike just before deciding to run it.
    internal int GroundSwingsStarted { get; private set; }
    /// <summary>
    /// Incremented by ValidateGroundSwingTrigger each time the trigger-time check passes.
    /// </summary>
    internal int GroundSwingTriggers { get; private set; }
    /// <summary>
    /// Written only by a trigger-time validation that passes, recording whether that sweep touched
    /// a silver vein.
    /// </summary>
    internal bool GroundSwingLastSawVein { get; private set; }
    /// <summary>
    /// Incremented each time the trigger-time check refuses the swing.
    /// </summary>
    internal int GroundSwingTriggersRefused { get; private set; }

    // The dig stopped because the ground itself forbids it (a ward or a no-build
    // place), not because the pit is deep enough; a distinct reason is printed.
    internal bool GroundSwingForbidden { get; private set; }

    // True from the moment a ground strike is accepted until it ends.
    internal bool GroundSwingActive => groundSwing && harvestAttackTarget != null;

    // True when the collider belongs to a silver vein rock, whole or fractured.
    internal static bool IsSilverVein(Collider collider)
    {
        // A null collider is never a vein.
        if (collider == null)
        {
            return false;
        }

        // The hit object is checked for MineRock5 first and then for Destructible; whichever is
        // found supplies the prefab name.
        GameObject hitObject = Projectile.FindHitObject(collider);
        Component source = hitObject != null
            ? (Component)hitObject.GetComponent<MineRock5>()
              ?? hitObject.GetComponent<Destructible>()
            : null;
        if (source == null)
        {
            return false;
        }

        // Exact comparison against the whole and the fractured vein names.
        string prefab = Utils.GetPrefabName(source.gameObject);
        return prefab == "silvervein" || prefab == "silvervein_frac";
    }

    /// <summary>
    /// Casts down from 60 above the point over 200 units, so terrain from 60 above to 140 below is
    /// found; for y = 30, the ray spans y 90 to -110. Only the terrain layer is hit, and triggers
    /// are ignored.
    /// </summary>
    internal static bool GroundUnder(Vector3 point, out RaycastHit hit)
    {
        // The mask is cached in a static field; zero means it has not been looked up yet.
        if (groundTerrainMask == 0)
        {
            groundTerrainMask = LayerMask.GetMask("terrain");
        }

        return Physics.Raycast(
                   new Vector3(point.x, point.y + 60f, point.z),
                   Vector3.down,
                   out hit,
                   200f,
                   groundTerrainMask,
                   QueryTriggerInteraction.Ignore)
               && hit.collider != null;
    }

    // One stock pickaxe swing at the ground, out of her own hand and gated on
    // her own stamina.
    internal bool TryGroundStrikeSwing(Vector3 point, bool wantVein, out string reason)
    {
        // The flags are reset first, so callers read only this attempt's outcome. The default
        // reason stands if the busy guard refuses.
        reason = PluginText.T("mountain.the_strike_at_the_ground_is_not_allowed_yet");
        HarvestSwingGeometryDenied = false;
        StaminaHeldTheSwing = false;
        GroundSwingForbidden = false;
        ClearSwingBlocker();
        if (InAttack() || Evasion.Busy)
        {
            return false;
        }

        // Without a terrain hit under the point there is nothing to aim at.
        if (!GroundUnder(point, out RaycastHit hit))
        {
            reason = PluginText.T("mountain.the_ground_at_this_point_is_not_loaded");
            return false;
        }

        GameObject hitObject = Projectile.FindHitObject(hit.collider);
        Heightmap heightmap = hitObject != null
            ? hitObject.GetComponent<Heightmap>()
            : null;
        if (heightmap == null)
        {
            // Water, a building, another object: only the stock mesh receives the pit.
            reason = PluginText.T("mountain.there_is_no_stock_ground_at_this_point");
            return false;
        }

        // A vein strike aims at the requested point; a plain dig aims at the ground hit.
        Vector3 swingPoint = wantVein ? point : hit.point;
        // A ward or a no-build place on this spot forbids the stock terrain edit.
        if (!PrivateArea.CheckAccess(hit.point, 2f, false, false)
            || Location.IsInsideNoBuildLocation(hit.point))
        {
            GroundSwingForbidden = true;
            reason = PluginText.T("mountain.digging_is_not_allowed_here_a_ward_or_a_place");
            return false;
        }

        // The ground is described as a tier-0 MineRock target for the Pickaxes skill with no
        // requested prefab. HitPoint is the aimed point, which for a vein may differ from the
        // ground hit used as the anchor.
        NativeHarvestTarget ground = new()
        {
            Source = heightmap,
            HitCollider = hit.collider,
            HitPoint = swingPoint,
            NativeIdentity = "terrain",
            ToolTier = 0,
            RequiredSkill = Skills.SkillType.Pickaxes,
            RequestedPrefab = "",
            SourceKind = NativeHarvestSourceKind.MineRock,
            Observer = this
        };
        // TryEquipHarvestTool supplies its own reason on failure.
        if (!TryEquipHarvestTool(ground, out ItemDrop.ItemData tool, out reason))
        {
            return false;
        }

        // These fields are what ValidateGroundSwing reads, and ClearHarvestAttack undoes them on
        // each failure below. The captured owner and last command let validation refuse if either
        // changes mid-swing; task 0 ties no harvest task to the strike.
        groundSwing = true;
        groundSwingWantVein = wantVein;
        groundSwingPoint = hit.point;
        harvestAttackTarget = ground;
        harvestAttackTool = tool;
        harvestAttackTask = 0;
        harvestAttackAnchor = hit.point;
        harvestAttackSecondary = false;
        harvestAttackTrial = false;
        harvestAttackOwner = groundSwingOwner = m_nview.GetZDO().GetOwner();
        harvestAttackCommand = groundSwingCommand =
            m_nview.GetZDO().GetLong("lc_last_command");

        // The tool's primary attack is validated before stamina is spent or the animation starts.
        Attack action = tool.m_shared.m_attack;
        if (!ValidateGroundSwing(action, false, out reason))
        {
            ClearHarvestAttack();
            return false;
        }

        // Tools that need ammo are refused; the stamina is checked before the
        // stock animation starts.
        if (!string.IsNullOrEmpty(tool.m_shared.m_ammoType)
            || !HarvestStaminaFor(action, tool, HarvestSwingKind.Primary))
        {
            StaminaHeldTheSwing = true;
            ClearHarvestAttack();
            reason = PluginText.T("body.resting_my_own_stamina_and_the_stock_strike_cost");
            return false;
        }

        // Starts the stock primary attack with no target; a refusal clears the shared state.
        if (!StartAttack(null, false))
        {
            ClearHarvestAttack();
            reason = PluginText.T("body.the_stock_strike_animation_is_not_allowed_yet");
            return false;
        }

        // The counters rise only once the animation has actually started.
        GroundSwingsStarted++;
        HarvestPrimaryStarted++;
        LastHarvestSwingKind = HarvestSwingKind.Primary;
        reason = wantVein
            ? PluginText.T("mountain.striking_the_vein_with_my_own_pickaxe_using_the")
            : PluginText.T("mountain.digging_the_ground_with_my_own_pickaxe_using_the");
        return true;
    }

    // Depth the tool's stock terrain effect lowers per hit; NaN when the tool
    // has no lowering ground effect.
    internal static double DigStepOf(ItemDrop.ItemData tool)
    {
        // A null tool, settings or effect falls through to NaN. A raiseDelta of -0.5 gives a step
        // of 0.5. A delta that is zero, positive, NaN or infinite, or an effect without m_raise,
        // gives NaN.
        GameObject spawned = tool?.m_shared?.m_spawnOnHitTerrain;
        TerrainOp op = spawned != null ? spawned.GetComponentInChildren<TerrainOp>() : null;
        TerrainOp.Settings settings = op != null ? op.m_settings : null;
        if (settings == null || !settings.m_raise || settings.m_raiseDelta >= 0f
            || float.IsNaN(settings.m_raiseDelta) || float.IsInfinity(settings.m_raiseDelta))
        {
            return double.NaN;
        }

        return -settings.m_raiseDelta;
    }

    /// <summary>
    /// Used at the start with atTrigger false and at the animation trigger with true. It reads the
    /// shared harvestAttack fields and groundSwingPoint, and requires no peer connections, a living
    /// local player who is the Commander, and the same tool held in the right hand.
    /// </summary>
    private bool ValidateGroundSwing(Attack action, bool atTrigger, out string reason)
    {
        // The default reason for the long state guard; the later checks set their own.
        reason = PluginText.T("mountain.the_strike_at_the_ground_was_interrupted_the");
        NativeHarvestTarget target = harvestAttackTarget;
        ItemDrop.ItemData tool = harvestAttackTool;
        if (target == null || tool == null || !groundSwing || !m_nview.IsValid()
            || !m_nview.IsOwner() || !StateReady || !SkillStateReady || InventoryMutationLocked
            || PersistenceError || Survival.Failed || Evasion.Busy || IsDead()
            || m_nview.GetZDO().GetOwner() != groundSwingOwner
            || m_nview.GetZDO().GetLong("lc_last_command") != groundSwingCommand
            || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0
            || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
            || Player.m_localPlayer.GetPlayerID() != Commander
            || !HoldsOwnRightHandItem(tool) || GetCurrentWeapon() != tool
            || !ToolFits(tool, target) || !NativeMeleeShape(action)
            || !action.m_hitTerrain
            // At the trigger the running attack must still be this tool's primary swing.
            || (atTrigger && (action.GetWeapon() != tool || m_currentAttackIsSecondary)))
        {
            return false;
        }

        // A ward or a no-build place may appear while the strike is under way.
        if (!PrivateArea.CheckAccess(groundSwingPoint, 2f, false, false)
            || Location.IsInsideNoBuildLocation(groundSwingPoint))
        {
            GroundSwingForbidden = true;
            reason = PluginText.T("mountain.digging_is_not_allowed_here_a_ward_or_a_place");
            return false;
        }

        // The stock origin, range, height and ray sweep of the attack, judged
        // again at the trigger.
        Transform origin = string.IsNullOrEmpty(action.m_attackOriginJoint)
            ? transform
            : Utils.FindChild(
                GetVisual().transform,
                action.m_attackOriginJoint,
                Utils.IterativeSearchType.DepthFirst);
        if (origin == null)
        {
            reason = PluginText.T("body.the_stock_strike_origin_bone_is_missing");
            return false;
        }

        // The sweep origin is the joint raised by m_attackHeight and shifted sideways by
        // m_attackOffset, as the stock attack places it.
        Vector3 basePosition = origin.position
                               + Vector3.up * action.m_attackHeight
                               + transform.right * action.m_attackOffset;
        // harvestAimAction is set only for the duration of GetAimDir, so the aim uses this action
        // and nothing else sees it.
        harvestAimAction = action;
        Vector3 centerDir = GetAimDir(origin.position);
        harvestAimAction = null;
        // Only the vertical part of the aim is kept, with the horizontal part replaced by the
        // facing. RotateTowards then limits the turn from forward to m_maxYAngle degrees.
        centerDir.x = transform.forward.x;
        centerDir.z = transform.forward.z;
        centerDir.Normalize();
        Vector3 forward = Vector3.RotateTowards(
            transform.forward,
            centerDir,
            Mathf.Deg2Rad * action.m_maxYAngle,
            10f);
        // Held in local space, so each sweep angle rotates relative to the body.
        Vector3 localDir = transform.InverseTransformDirection(forward);
        int mask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "character",
            "character_net",
            "character_ghost",
            "hitbox",
            "character_noenv",
            "vehicle",
            "terrain");
        // The wider scans look only at character-like layers, not at terrain or pieces.
        int companionMask = LayerMask.GetMask(
            "character",
            "character_net",
            "character_ghost",
            "hitbox",
            "character_noenv",
            "vehicle");
        // Each scan holds up to 50 hits, and found holds three scans of 50. A full buffer may hide
        // hits, so it is refused as a dense area.
        RaycastHit[] hits = new RaycastHit[50];
        RaycastHit[] found = new RaycastHit[150];
        bool sawVein = false;
        int terrainHits = 0;
        Vector3 terrainHitSum = Vector3.zero;
        // Steps of 4 degrees across the arc. For an angle of 90, rays run from -45 to 43, which
        // makes 23 rays; an angle of 0 gives a single ray.
        for (float angle = -action.m_attackAngle * 0.5f;
             angle <= action.m_attackAngle * 0.5f;
             angle += 4f)
        {
            // Horizontal attacks sweep in yaw; all others sweep in pitch.
            Quaternion rot = action.m_attackType == Attack.AttackType.Horizontal
                ? Quaternion.Euler(0f, -angle, 0f)
                : Quaternion.Euler(angle, 0f, 0f);
            Vector3 dir = transform.TransformDirection(rot * localDir);
            // A sphere cast is shortened by its radius so that its far edge stops at
            // m_attackRange; for a range of 2.2 and a width of 0.3, it travels 1.9.
            int count = action.m_attackRayWidth > 0f
                ? Physics.SphereCastNonAlloc(
                    basePosition,
                    action.m_attackRayWidth,
                    dir,
                    hits,
                    Mathf.Max(0f, action.m_attackRange - action.m_attackRayWidth),
                    mask,
                    QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(
                    basePosition,
                    dir,
                    hits,
                    action.m_attackRange,
                    mask,
                    QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                reason = PluginText.T("body.dense_area_the_path_of_the_stock_strike_cannot");
                HarvestSwingGeometryDenied = true;
                return false;
            }

            Array.Copy(hits, found, count);
            if (action.m_attackRayWidth > 0f)
            {
                // The extra character scans run only for sphere attacks with an extra width or a
                // character height. The second scan runs only when the two heights differ.
                if (action.m_attackRayWidthCharExtra > 0f || action.m_attackHeightChar1 != 0f)
                {
                    float widerRay = action.m_attackRayWidth + action.m_attackRayWidthCharExtra;
                    float widerRange = Mathf.Max(0f, action.m_attackRange - widerRay);
                    int widerCount = Physics.SphereCastNonAlloc(
                        basePosition + Vector3.up * action.m_attackHeightChar1,
                        widerRay,
                        dir,
                        hits,
                        widerRange,
                        companionMask,
                        QueryTriggerInteraction.Ignore);
                    if (widerCount == hits.Length)
                    {
                        reason = PluginText.T("body.dense_area_the_additional_stock_scan_of");
                        HarvestSwingGeometryDenied = true;
                        return false;
                    }

                    // Character hits are appended after the primary hits in found.
                    Array.Copy(hits, 0, found, count, widerCount);
                    count += widerCount;
                    if (action.m_attackHeightChar2 != action.m_attackHeightChar1)
                    {
                        widerCount = Physics.SphereCastNonAlloc(
                            basePosition + Vector3.up * action.m_attackHeightChar2,
                            widerRay,
                            dir,
                            hits,
                            widerRange,
                            companionMask,
                            QueryTriggerInteraction.Ignore);
                        if (widerCount == hits.Length)
                        {
                            reason = PluginText.T(
                                "body.dense_area_the_second_additional_stock_scan_of");
                            HarvestSwingGeometryDenied = true;
                            return false;
                        }

                        Array.Copy(hits, 0, found, count, widerCount);
                        count += widerCount;
                    }
                }
            }

            // Sorting by distance makes the nearest hit first, which matters when only the first
            // counted hit per ray is kept.
            Array.Sort(found, 0, count, NativeHarvestHitDistance.Instance);
            for (int i = 0; i < count; i++)
            {
                Collider collider = found[i].collider;
                // Colliders belonging to this companion never block or count.
                if (collider == null || collider.GetComponentInParent<CompanionHumanoid>() == this)
                {
                    continue;
                }

                Vector3 hitPoint = found[i].point;
                // Unity reports a zero point with a normal opposite the direction for colliders
                // overlapping at the cast start. A point is substituted: the far end for mesh
                // colliders, the closest point otherwise.
                if (found[i].normal == -dir && hitPoint == Vector3.zero)
                {
                    hitPoint = collider is MeshCollider
                        ? basePosition + dir * action.m_attackRange
                        : collider.ClosestPoint(basePosition);
                }

                // For arcs under 180 degrees, hits behind the forward plane are ignored.
                if (action.m_attackAngle < 180f
                    && Vector3.Dot(hitPoint - basePosition, forward) <= 0f)
                {
                    continue;
                }

                GameObject structure = Projectile.FindHitObject(collider);
                Heightmap terrain = structure != null
                    ? structure.GetComponent<Heightmap>()
                    : null;
                // Terrain hits feed the centroid, and a silver vein is noted. Anything else is an
                // obstacle that blocks the whole swing.
                if (terrain != null)
                {
                    terrainHits++;
                    terrainHitSum += hitPoint;
                }
                else if (IsSilverVein(collider))
                {
                    sawVein = true;
                }
                else
                {
                    reason = DescribeSwingObstacle(
                        target,
                        collider,
                        structure,
                        found[i].distance,
                        angle,
                        i,
                        count,
                        false,
                        atTrigger);
                    HarvestSwingGeometryDenied = true;
                    return false;
                }

                // Without hit-through-walls, only the first counted hit per ray matters; skipped
                // hits such as own colliders or hits behind do not end the ray.
                if (!action.m_hitThroughWalls)
                {
                    break;
                }
            }
        }

        // A vein strike must reach the command's own vein. A plain strike
        // must actually reach the ground, and close to where it was aimed.
        if (groundSwingWantVein && !sawVein)
        {
            reason = PluginText.T("mountain.the_stock_strike_does_not_reach_the_vein_from");
            HarvestSwingGeometryDenied = true;
            return false;
        }

        // Equal to 1.2 squared, measured in the horizontal plane only. A centroid 1 east and 0.8
        // north of the aimed point gives 1.64 and is refused.
        const float MaxDriftSquared = 1.44f;
        // A plain dig that touched a vein skips the terrain checks.
        if (!groundSwingWantVein && !sawVein)
        {
            if (terrainHits == 0)
            {
                reason = PluginText.T("mountain.the_stock_strike_does_not_reach_the_ground_at");
                HarvestSwingGeometryDenied = true;
                return false;
            }

            // The average of every terrain hit across all rays of the sweep.
            Vector3 center = terrainHitSum / terrainHits;
            float dx = center.x - groundSwingPoint.x;
            float dz = center.z - groundSwingPoint.z;
            if (dx * dx + dz * dz > MaxDriftSquared)
            {
                reason = PluginText.T("mountain.the_stock_strike_would_land_to_the_side_of_the");
                HarvestSwingGeometryDenied = true;
                return false;
            }
        }

        // Only the trigger-time check records vein contact.
        if (atTrigger)
        {
            GroundSwingLastSawVein = sawVein;
        }
        reason = PluginText.T("mountain.the_stock_strike_path_touches_only_the_pit");
        return true;
    }

    // Returns true only while the stock swing may still land.
    private bool ValidateGroundSwingTrigger(Attack action, out string reason)
    {
        // Counts each pass or refusal and passes the result through unchanged.
        bool valid = ValidateGroundSwing(action, true, out reason);
        if (valid)
        {
            GroundSwingTriggers++;
            return valid;
        }

        GroundSwingTriggersRefused++;
        return valid;
    }

    // Counts obstacle strikes whose stock animation actually started.
    internal int ObstacleSwingsStarted { get; private set; }

    // Set when the last strike was held because her own stamina could not pay
    // for it (HarvestStaminaFor). Reset at every attempt.
    internal bool StaminaHeldTheSwing { get; private set; }

    // True from the moment an obstacle strike is accepted until it ends.
    internal bool ObstacleSwingActive
        => obstacleSwing && harvestAttackTarget != null;

    /// <summary>
    /// Follows the ground strike's order, but for a supplied target, with no ground lookup or ward
    /// check in this method; ValidateObstacleSwing judges the geometry.
    /// </summary>
    internal bool TryObstacleBreakSwing(
        NativeHarvestTarget target,
        out string reason)
    {
        reason = PluginText.T("harvest.the_strike_at_the_obstacle_is_not_allowed_yet");
        HarvestSwingGeometryDenied = false;
        StaminaHeldTheSwing = false;
        ClearSwingBlocker();
        // A null target, a busy body or a failed equip refuses. The reason comes from
        // TryEquipHarvestTool when it ran and failed.
        if (target == null || InAttack() || Evasion.Busy
            || !TryEquipHarvestTool(target, out ItemDrop.ItemData tool, out reason))
        {
            return false;
        }

        // The anchor is the target's hit point. Owner and last command are captured for mid-swing
        // checks, as in the ground strike.
        obstacleSwing = true;
        harvestAttackTarget = target;
        harvestAttackTool = tool;
        harvestAttackTask = 0;
        harvestAttackAnchor = target.HitPoint;
        harvestAttackSecondary = false;
        harvestAttackTrial = false;
        harvestAttackOwner = obstacleSwingOwner = m_nview.GetZDO().GetOwner();
        harvestAttackCommand = obstacleSwingCommand =
            m_nview.GetZDO().GetLong("lc_last_command");
        Attack action = tool.m_shared.m_attack;
        if (!ValidateObstacleSwing(action, false, out reason))
        {
            ClearHarvestAttack();
            return false;
        }

        // Tools that need ammo are refused; the stamina is checked before the
        // stock animation starts.
        if (!string.IsNullOrEmpty(tool.m_shared.m_ammoType)
            || !HarvestStaminaFor(action, tool, HarvestSwingKind.Primary))
        {
            StaminaHeldTheSwing = true;
            ClearHarvestAttack();
            reason = PluginText.T("body.resting_my_own_stamina_and_the_stock_strike_cost");
            return false;
        }

        if (!StartAttack(null, false))
        {
            ClearHarvestAttack();
            reason = PluginText.T("body.the_stock_strike_animation_is_not_allowed_yet");
            return false;
        }

        // Counted only after the stock animation has started.
        ObstacleSwingsStarted++;
        HarvestPrimaryStarted++;
        LastHarvestSwingKind = HarvestSwingKind.Primary;
        reason = PluginText.T("harvest.striking_the_obstacle_with_my_own_tool_using_the");
        return true;
    }
}
