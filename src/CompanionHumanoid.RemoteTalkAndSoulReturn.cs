/*
 * Gates and replays a melee harvest swing, answers remote-talk requests, applies commands and
 * selected-gather tasks, and schedules the companion's return after death. ValidateObstacleSwing
 * recasts the stock attack sweep ray by ray and approves only when target material is reached with
 * nothing foreign in front. RpcRemoteSay, NextRemoteSayNonce and CommandUnderRemoteTalk keep
 * stamps that never fall below the last seen value plus one, held in remoteSayLast and
 * lastCommand. StartSelectedGather snapshots ownership, writes the gather target, starts
 * following, re-reads what was persisted, and undoes its work flags if any step fails.
 * ScheduleSoulReturn saves the final soul and records a respawn in the afterlife book, using the
 * Soul* helpers that admit only in-range values into a soul record.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Dialogue;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Returns true only when every gate passes and the replayed sweep touches the target's own
        /// material before anything else; reason starts as a generic interruption text and is
        /// replaced by a specific one at each later failure. HarvestSwingGeometryDenied is set only
        /// for failures found by the sweep itself, not for the state gates. With atTrigger, the
        /// weapon the attack is actually using and its primary or secondary choice must also still
        /// match what the harvest recorded.
        /// </summary>
        private bool ValidateObstacleSwing(Attack action, bool atTrigger, out string reason)
        {
            reason = PluginText.T("harvest.the_strike_at_the_obstacle_was_interrupted_the");
            NativeHarvestTarget target = harvestAttackTarget;
            ItemDrop.ItemData tool = harvestAttackTool;
            // The swing is tied to the ZDO owner and the lc_last_command value it started under,
            // so a new command or an ownership change voids it; a nonzero peer connection count, a
            // dead or different local player, or a tool swap also cancels it with the generic
            // reason.
            if (target == null || tool == null || !obstacleSwing ||
                !m_nview.IsValid() || !m_nview.IsOwner() || !StateReady ||
                !SkillStateReady || InventoryMutationLocked ||
                PersistenceError || Survival.Failed || Evasion.Busy ||
                IsDead() || m_nview.GetZDO().GetOwner() != obstacleSwingOwner ||
                m_nview.GetZDO().GetLong("lc_last_command", 0L) !=
                    obstacleSwingCommand || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0 ||
                Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                Player.m_localPlayer.GetPlayerID() != Commander ||
                !HoldsOwnRightHandItem(tool) || base.GetCurrentWeapon() != tool ||
                !ToolFits(tool, target) || !NativeMeleeShape(action) ||
                (atTrigger && ((action.GetWeapon() != tool) ||
                               m_currentAttackIsSecondary !=
                                   harvestAttackSecondary)))
                return false;
            // The target may have lost pieces since the swing began; that case gets its own
            // message instead of being reported as an obstacle.
            if (!NativeHarvestTargets.ObstacleStillValid(target))
            {
                reason = PluginText.T("harvest.part_of_the_obstacle_is_already_destroyed_or");
                return false;
            }

            // An empty joint name means the sweep starts from the companion's own transform;
            // otherwise the named bone is looked up under the visual.
            Transform origin = string.IsNullOrEmpty(action.m_attackOriginJoint)
                ? transform
                : Utils.FindChild(GetVisual().transform, action.m_attackOriginJoint);
            if (origin == null)
            {
                reason = PluginText.T("body.the_stock_strike_origin_bone_is_missing");
                return false;
            }
            // The cast origin is the bone raised by the attack height and shifted sideways by the
            // offset; for example a height of 1 and an offset of 0.5 gives bone + (0, 1, 0) + 0.5
            // × right.
            Vector3 position = origin.position + Vector3.up *
                action.m_attackHeight + transform.right * action.m_attackOffset;
            // harvestAimAction holds the action only around this GetAimDir call and is cleared
            // right afterwards, so it stays null outside this query.
            harvestAimAction = action;
            Vector3 aim = GetAimDir(origin.position);
            harvestAimAction = null;
            // Only the vertical part of the aim is kept; the horizontal part is replaced with the
            // companion's facing before normalising, so the sweep tilts up or down but never turns
            // sideways.
            aim.x = transform.forward.x;
            aim.z = transform.forward.z;
            aim.Normalize();
            // The sweep centre turns from straight ahead toward the aim by at most m_maxYAngle
            // degrees; the last argument only bounds the magnitude change, which is irrelevant for
            // unit vectors.
            Vector3 center = Vector3.RotateTowards(transform.forward, aim,
                Mathf.Deg2Rad * action.m_maxYAngle, 10f);
            // The centre is taken into local space so each ray below can be rotated in the
            // companion's frame and converted back.
            Vector3 local = transform.InverseTransformDirection(center);
            // Terrain joins the mask only when the action itself can hit terrain.
            int mask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "piece_nonsolid", "character",
                    "character_net", "character_ghost", "hitbox",
                    "character_noenv", "vehicle") |
                (action.m_hitTerrain ? LayerMask.GetMask("terrain") : 0);
            bool reachedMaterial = false;
            // The additional character scans use only these layers, so they cannot add world
            // geometry to the merged hit list.
            int characterMask = LayerMask.GetMask("character", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle");
            // results is reused by every cast; ordered holds up to three merged casts of 50 each,
            // and because a full cast aborts, at most 49 per cast (147) are ever copied in.
            RaycastHit[] results = new RaycastHit[50];
            RaycastHit[] ordered = new RaycastHit[150];
            // Rays fan across the attack arc in 4 degree steps. For an arc of 90 the angles are
            // -45, -41 … 43, which makes 23 rays, because the next step of 47 passes the
            // half-angle; an arc of 0 casts a single ray at 0.
            for (float angle = -action.m_attackAngle * 0.5f;
                angle <= action.m_attackAngle * 0.5f; angle += 4f)
            {
                // Horizontal attacks sweep by yaw around the vertical axis; every other type
                // sweeps by pitch.
                Quaternion rotation = action.m_attackType ==
                    Attack.AttackType.Horizontal
                    ? Quaternion.Euler(0f, -angle, 0f)
                    : Quaternion.Euler(angle, 0f, 0f);
                Vector3 direction = transform.TransformDirection(rotation * local);
                // A sphere cast is shortened by its radius so the sphere's far surface stops at
                // the attack range; a zero width uses a plain ray over the full range. Trigger
                // colliders are ignored in both cases.
                int found = action.m_attackRayWidth > 0f
                    ? Physics.SphereCastNonAlloc(position, action.m_attackRayWidth,
                        direction, results,
                        Mathf.Max(0f, action.m_attackRange - action.m_attackRayWidth),
                        mask, QueryTriggerInteraction.Ignore)
                    : Physics.RaycastNonAlloc(position, direction, results,
                        action.m_attackRange, mask,
                        QueryTriggerInteraction.Ignore);
                // A full buffer means hits may have been dropped, so the ray cannot be judged and
                // the whole swing is refused instead of approved on partial data.
                if (found == results.Length)
                {
                    reason = PluginText.T("body.dense_area_the_path_of_the_stock_strike_cannot");
                    HarvestSwingGeometryDenied = true;
                    return false;
                }
                Array.Copy(results, 0, ordered, 0, found);
                // When the action widens its reach for characters, one or two additional
                // character-only sphere casts run at the configured character heights with the
                // wider radius; the second runs only when the two heights differ.
                if (action.m_attackRayWidth > 0f &&
                    (action.m_attackRayWidthCharExtra > 0f ||
                     action.m_attackHeightChar1 != 0f))
                {
                    float extraRadius = action.m_attackRayWidth +
                        action.m_attackRayWidthCharExtra;
                    float extraDistance = Mathf.Max(0f,
                        action.m_attackRange - extraRadius);
                    int extra = Physics.SphereCastNonAlloc(
                        position + Vector3.up * action.m_attackHeightChar1,
                        extraRadius, direction, results, extraDistance,
                        characterMask, QueryTriggerInteraction.Ignore);
                    if (extra == results.Length)
                    {
                        reason = PluginText.T("body.dense_area_the_additional_stock_scan_of");
                        HarvestSwingGeometryDenied = true;
                        return false;
                    }
                    Array.Copy(results, 0, ordered, found, extra);
                    found += extra;
                    if (action.m_attackHeightChar2 !=
                        action.m_attackHeightChar1)
                    {
                        extra = Physics.SphereCastNonAlloc(
                            position + Vector3.up * action.m_attackHeightChar2,
                            extraRadius, direction, results, extraDistance,
                            characterMask, QueryTriggerInteraction.Ignore);
                        if (extra == results.Length)
                        {
                            reason = PluginText.T("body.dense_area_the_second_additional_stock_scan_of");
                            HarvestSwingGeometryDenied = true;
                            return false;
                        }
                        Array.Copy(results, 0, ordered, found, extra);
                        found += extra;
                    }
                }
                // The merged hits from up to three casts are ordered with the
                // NativeHarvestHitDistance comparer, so the order in which the casts ran does not
                // decide which collider is met first.
                Array.Sort(ordered, 0, found, NativeHarvestHitDistance.Instance);
                for (int index = 0; index < found; index++)
                {
                    Collider collider = ordered[index].collider;
                    // Null colliders and the companion's own colliders never block the swing.
                    if (collider == null ||
                        collider.GetComponentInParent<CompanionHumanoid>() == this)
                        continue;
                    Vector3 hitPoint = ordered[index].point;
                    // A cast that starts inside a collider reports a zero point with a normal
                    // opposite to the direction; a usable point is substituted, using full reach
                    // for mesh colliders and the closest surface point to the origin for the rest.
                    if (ordered[index].normal == -direction &&
                        hitPoint == Vector3.zero)
                        hitPoint = collider is MeshCollider
                            ? position + direction * action.m_attackRange
                            : collider.ClosestPoint(position);
                    // For arcs under 180 degrees, hits lying behind the origin relative to the
                    // sweep centre are ignored.
                    if (action.m_attackAngle < 180f &&
                        Vector3.Dot(hitPoint - position, center) <= 0f)
                        continue;
                    GameObject hitObject = Projectile.FindHitObject(collider);
                    // For pickaxe-style actions, terrain met after the target material has been
                    // reached neither blocks nor counts; it is passed when the action hits through
                    // walls and ends this ray otherwise.
                    if (action.m_pickaxeSpecial && reachedMaterial &&
                        hitObject != null &&
                        hitObject.GetComponent<Heightmap>() != null)
                    {
                        if (action.m_hitThroughWalls) continue; else break;
                    }
                    // A collider that is not part of the target denies the swing unless it is
                    // terrain embedded around the target or a neighbouring log; the description
                    // gets the ray angle, hit index and hit count so the report can locate the
                    // blocker.
                    if (!NativeHarvestTargets.AllowsSwing(target, collider))
                    {
                        if (EmbeddedTerrainHit(action, target, hitObject,
                                hitPoint))
                        {
                            if (action.m_hitThroughWalls) continue; else break;
                        }
                        if (NeighbourLogHit(action, target, hitObject))
                        {
                            if (action.m_hitThroughWalls) continue; else break;
                        }
                        reason = DescribeSwingObstacle(target, collider,
                            hitObject, ordered[index].distance,
                            angle, index, found, reachedMaterial,
                            atTrigger);
                        HarvestSwingGeometryDenied = true;
                        return false;
                    }
                    // reachedMaterial persists across all rays, so a single ray that reaches the
                    // target is enough; without hit-through-walls the first target hit ends the
                    // current ray.
                    reachedMaterial = true;
                    if (!action.m_hitThroughWalls) break;
                }
            }
            // No ray touched the target at all, so the target is reported as out of reach rather
            // than blocked.
            if (!reachedMaterial)
            {
                reason = DescribeSwingOutOfReach(target);
                HarvestSwingGeometryDenied = true;
                return false;
            }
            reason = PluginText.T("body.the_stock_strike_path_touches_only_the_confirmed");
            return true;
        }

        private void RegisterRemoteTalk()
        {
            // The RPC carries the phrase and the nonce that RpcRemoteSay checks and later uses as
            // the inbox key.
            m_nview.Register<string, long>(RemoteSayRpc, RpcRemoteSay);
        }
        internal long NextRemoteSayNonce()
        {
            // The nonce is UTC ticks, but never below the last accepted nonce plus one; with
            // remoteSayLast at 1000 and the clock reading 900, it returns 1001.
            return Math.Max(DateTime.UtcNow.Ticks, remoteSayLast + 1L);
        }
        // Every outcome is queued under the request's nonce.
        private void RpcRemoteSay(long sender, string phrase, long nonce)
        {
            // These defaults are what the inbox receives on every early return, because those
            // returns still pass through the finally block.
            string reply = "";
            bool delivered = false;
            Altarex.Valheim.LivingCompanion.Core.RemoteReplyKind kind =
                Altarex.Valheim.LivingCompanion.Core.RemoteReplyKind.NotReady;
            try
            {
                Player local = Player.m_localPlayer;
                ZNetView localView = local != null
                    ? local.GetComponent<ZNetView>() : null;
                if (local == null || localView == null ||
                    !localView.IsValid() ||
                    ZNet.instance == null || !RemoteTalkSettings.Enabled)
                {
                    RemoteTalkLog.Info("RPC dropped: player/view/settings");
                    return;
                }
                // Only the owning, living instance that can be viewed remotely counts as able to
                // act; CanDeliver receives this together with the identities and the nonce
                // history.
                bool actor = m_nview != null && m_nview.IsValid() &&
                    m_nview.IsOwner() && !IsDead() && CanViewRemotely();
                if (!Altarex.Valheim.LivingCompanion.Core.RemoteTalkRules.CanDeliver(
                        Commander, local.GetPlayerID(),
                        localView.GetZDO().GetOwner(), sender, nonce,
                        remoteSayLast,
                        ZNet.instance.GetPeerConnections() == 0, actor))
                {
                    RemoteTalkLog.Info("RPC refused by CanDeliver: actor=" +
                        actor + " sender=" + sender +
                        " playerPeer=" +
                        localView.GetZDO().GetOwner() +
                        " nonce=" + nonce +
                        " last=" + remoteSayLast +
                        " solo=" + (ZNet.instance.GetPeerConnections() == 0));
                    return;
                }
                // Blank or overlong phrases are dropped after delivery was allowed but before
                // remoteSayLast advances, so the nonce is not consumed.
                if (string.IsNullOrWhiteSpace(phrase) || phrase.Length > 120)
                    return;
                // Advancing remoteSayLast before responding also raises the floor used by
                // NextRemoteSayNonce and the last value passed to CanDeliver next time.
                remoteSayLast = nonce;
                CompanionDialogue dlg =
                    GetComponent<CompanionDialogue>();
                // Without a dialogue component there is nothing to answer, so the reply becomes
                // the state-error text.
                if (dlg == null)
                {
                    reply = RemoteTalkRuntime.T("rtalk.err.state",
                        Altarex.Valheim.LivingCompanion.Core.RemoteTalkRules
                            .CleanName(""));
                    return;   // without the mind there is nothing to say
                }
                Plugin.EnsureDialogueDispatch(this);
                // RespondRemote supplies the text together with whether the phrase was delivered
                // and which reply kind to queue.
                reply = dlg.RespondRemote(phrase, out delivered, out kind);
                CompanionDiagnostics.Record(this, "remote-say",
                    (delivered ? "accepted" : "answered") +
                    "; nonce=" + nonce);
            }
            catch (Exception exception)
            {
                // Any failure is only recorded and turned into the state-error reply with "?"; the
                // finally block still queues it under the nonce.
                CompanionDiagnostics.Record(this, "remote-say-error",
                    exception.GetType().Name + ": " + exception.Message);
                reply = RemoteTalkRuntime.T("rtalk.err.state", "?");
            }
            finally
            {
                RemoteTalkInbox.Put(nonce, reply, delivered, kind);
            }
        }
        /// <summary>
        /// Returns true only when the command actually landed: ApplyCommand's effect is confirmed
        /// by reading lc_last_command back and comparing it to the stamp used.
        /// </summary>
        private bool CommandUnderRemoteTalk(CompanionMode mode)
        {
            Player local = Player.m_localPlayer;
            // Rejected when the mode is not allowed remotely, remote control is unavailable,
            // lastCommand is long.MaxValue (adding one would wrap to long.MinValue), the inventory
            // lock is held and the mode is not a pending-safe control, or Follow is requested from
            // a distance FollowReachable refuses.
            if (local == null || !Altarex.Valheim.LivingCompanion.Core.RemoteTalkRules
                    .AllowedCommandMode((int)mode) ||
                !CanControlRemotely() || lastCommand == long.MaxValue ||
                (InventoryMutationLocked &&
                    !Altarex.Valheim.LivingCompanion.Core.RuntimePolicyRules
                        .IsSafePendingControl((int)mode)) ||
                ((int)mode == (int)CompanionMode.Follow &&
                 !Altarex.Valheim.LivingCompanion.Core.RemoteTalkRules
                     .FollowReachable(Vector3.Distance(
                         transform.position,
                         local.transform.position))))
            {
                CompanionDiagnostics.Record(this, "command-rejected",
                    "remote talk mode=" + mode +
                    "; mode, distance, authority or inventory gate unavailable");
                return false;
            }
            // The stamp follows the same rule as the talk nonce: UTC ticks, but at least
            // lastCommand plus one, so it keeps increasing even if the clock repeats.
            long stamp = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1L);
            ApplyCommand(local, (int)mode, stamp);
            return m_nview.GetZDO().GetLong("lc_last_command", 0L) == stamp;
        }
        internal Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult
            StartSelectedGather(Player player, string prefab, int amount,
                float radius, bool follow)
        {
            // Only the living local commander, able to interact locally, may start a selected
            // gather.
            if (player == null || player != Player.m_localPlayer ||
                player.IsDead() || player.GetPlayerID() != Commander ||
                !CanInteractLocally())
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(PluginText.T("harvest.come_to_me_with_the_selected_task_gathering_is"));
            // The explicit NaN check matters because NaN fails both range comparisons and would
            // otherwise pass; amounts outside 1 to 20 or radii outside 12 to 64, such as 25 units
            // or a 10 m radius, are refused.
            if (!Altarex.Valheim.LivingCompanion.Core.TargetGatherFilter.Supported(prefab) ||
                amount < 1 || amount > 20 || float.IsNaN(radius) ||
                float.IsInfinity(radius) || radius < 12f || radius > 64f)
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(PluginText.T("harvest.name_an_allowed_resource_1_to_20_units_and_a"));

            // These snapshots let StillOwned detect whether the ZDO, its owner, the world, the
            // commander or the lc_id changed at any point during the multi-step start.
            ZDO zdoAtStart = m_nview.GetZDO();
            long ownerAtStart = zdoAtStart.GetOwner();
            long commanderAtStart = Commander;
            long worldAtStart = ZNet.instance.GetWorldUID();
            string npcAtStart = zdoAtStart.GetString("lc_id", "");
            bool changedWorkState = false;
            // The ZDO is compared by reference through the object cast, so only the very same
            // instance counts as unchanged.
            bool StillOwned()
            {
                return m_nview != null && m_nview.IsValid() &&
                    m_nview.IsOwner() && (object)m_nview.GetZDO() == zdoAtStart &&
                    zdoAtStart.GetOwner() == ownerAtStart &&
                    ZNet.instance != null &&
                    ZNet.instance.GetWorldUID() == worldAtStart &&
                    Commander == commanderAtStart &&
                    zdoAtStart.GetString("lc_id", "") == npcAtStart;
            }
            // Every failure after writes may have happened goes through here; it clears both
            // follow activities and marks the gather target pending, but only when this call
            // changed work state and ownership still holds.
            Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult RejectWhole(
                string reason)
            {
                if (changedWorkState && StillOwned())
                {
                    try
                    {
                        zdoAtStart.Set("lc_follow_pickup", false);
                        zdoAtStart.Set("lc_follow_forage", false);
                        zdoAtStart.Set(GatherTargetPendingKey, true);
                        SaveState();
                    }
                    catch (Exception exception)
                    {
                        // A failure while undoing is appended to the reason instead of thrown, so
                        // the caller still gets a single rejection.
                        reason += PluginText.F("harvest.holding_the_actions_could_not_be_confirmed", exception.GetType().Name);
                    }
                }
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(PluginText.F("harvest.escort_gathering_was_not_fully_accepted_the_mode", reason));
            }

            try
            {
                // Without follow, SetGatherTarget's result is returned as is, with no undo
                // wrapper.
                if (!follow)
                    return SetGatherTarget(player, prefab, amount, radius);
                // Command, target bytes and pending flag are captured before the write so a failed
                // SetGatherTarget can still be recognised as having changed something.
                long startingCommand = zdoAtStart.GetLong("lc_last_command", 0L);
                byte[] startingTarget = zdoAtStart.GetByteArray(GatherTargetKey, null);
                bool startingPending = zdoAtStart.GetBool(
                    GatherTargetPendingKey, false);
                var target = SetGatherTarget(player, prefab, amount, radius);
                // Work state counts as changed on success, or on failure when any of the three
                // captured values now differs while ownership holds.
                changedWorkState = target.Success || (StillOwned() &&
                    (zdoAtStart.GetLong("lc_last_command", 0L) !=
                        startingCommand ||
                     !ForagingWorkReceipt.Same(startingTarget,
                         zdoAtStart.GetByteArray(GatherTargetKey, null)) ||
                     zdoAtStart.GetBool(GatherTargetPendingKey, false) !=
                         startingPending));
                if (!target.Success)
                    return RejectWhole(target.Message);
                // The command the forage request was recorded under is read back so that later
                // checks can compare against the persisted request.
                long requestedCommand = zdoAtStart.GetLong(
                    "lc_forage_requested_command", 0L);
                byte[] targetBytes = zdoAtStart.GetByteArray(GatherTargetKey, null);
                string persisted;
                // The persisted filter must match exactly; the radius is compared bit for bit, so
                // 24.5 stored as anything but the identical float is refused.
                if (!StillOwned() || !TryReadGatherTarget(requestedCommand,
                        out Altarex.Valheim.LivingCompanion.Core.TargetGatherFilter selected,
                        out persisted) ||
                    selected == null || selected.Prefab != prefab ||
                    selected.Limit != amount ||
                    BitConverter.SingleToInt32Bits(selected.Radius) != BitConverter.SingleToInt32Bits(radius))
                    return RejectWhole(PluginText.T("harvest.the_selected_resource_amount_or_radius_was_not"));
                // Following starts only after the target is confirmed, so a follow failure still
                // leads to an undo through RejectWhole.
                var followResult = FollowWithActivities(false, true, false);
                if (!followResult.Success)
                    return RejectWhole(followResult.Message);
                var foraging = GetComponent<CompanionForaging>();
                // The -1 and false defaults remain whenever foraging progress cannot be read, and
                // that case is rejected below.
                int foodProgress = -1; int drink = -1; bool food = false;
                bool haveForagingProgress = foraging != null &&
                    foraging.TryGetProgress(out foodProgress, out drink,
                        out food, out persisted);
                // The final check requires the target bytes to be unchanged since the gather step,
                // the filter to still read back, and the follow acknowledgement to match the
                // requested command, the live mode and the follow flags.
                if (!StillOwned() || !CanInteractLocally() || PersistenceError ||
                    !haveForagingProgress ||
                    !ForagingWorkReceipt.Same(targetBytes,
                        zdoAtStart.GetByteArray(GatherTargetKey, null)) ||
                    !TryReadGatherTarget(requestedCommand,
                        out Altarex.Valheim.LivingCompanion.Core.TargetGatherFilter finalSelected,
                        out persisted) ||
                    !SelectedGatherStartRules.MatchesFollowAcknowledgement(
                        finalSelected, requestedCommand, prefab, amount, radius,
                        zdoAtStart.GetLong("lc_forage_command", 0L),
                        zdoAtStart.GetLong("lc_forage_requested_command", 0L),
                        foodProgress, drink, food,
                        Mode == CompanionMode.Follow, FollowPickup,
                        FollowForage))
                    return RejectWhole(PluginText.T("harvest.the_escort_and_the_exact_task_conditions_were"));
                // The resource name and the reply language follow the current language; radius 24
                // prints as "24" and 24.5 as "24.5" under the "0.##" format.
                string name = Altarex.Valheim.LivingCompanion.Core.TargetGatherPresentation.Name(prefab,
                    CompanionLocalization.CurrentLanguage == "en");
                return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Accepted(
                    CompanionLocalization.CurrentLanguage == "en"
                        ? "Following you and gathering only " + name + ": up to " +
                          amount + " new units. None acquired yet. I stay within " +
                          "6 m of you; the selected " + radius.ToString("0.##") +
                          " m radius is retained for local gathering."
                        : "Иду за тобой и собираю только " + name + ": до " +
                          amount + " новых единиц. Пока ничего не собрано. Не " +
                          "отхожу дальше 6 м от тебя; выбранный радиус " +
                          radius.ToString("0.##") + " м сохранён для работы на месте.");
            }
            catch (Exception exception)
            {
                // Any exception becomes a full rejection naming the exception type, with the same
                // undo.
                return RejectWhole(PluginText.F("harvest.the_start_is_not_confirmed", exception.GetType().Name));
            }
        }

        internal static string SoulSay(string key, params object[] args)
        {
            // Both language variants of the key come from SoulTexts, and
            // CompanionLocalization.Format applies the arguments.
            return CompanionLocalization.Format(key,
                Altarex.Valheim.LivingCompanion.Core.Death.SoulTexts.Ru(key),
                Altarex.Valheim.LivingCompanion.Core.Death.SoulTexts.En(key), args);
        }

        internal static void TellLocal(string text)
        {
            Player localPlayer = Player.m_localPlayer;
            // Null or empty text shows nothing; otherwise the message appears at the top left of
            // the local player's screen.
            if (localPlayer != null && !string.IsNullOrEmpty(text))
                localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Returns true when there was nothing to schedule, when the afterlife is switched off, or
        /// when the entry was recorded; false only when the book could not be updated or an
        /// exception occurred.
        /// </summary>
        internal bool ScheduleSoulReturn(
            Altarex.Valheim.LivingCompanion.Core.Death.DeathIncident incident)
        {
            try
            {
                // Without an incident or a network instance there is nothing to bind the respawn
                // to, and this counts as handled.
                if (incident == null || ZNet.instance == null)
                    return true;
                Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeBook savedBook;
                long boundWorld = incident.WorldUid;
                // Decide whether the afterlife engages at all: the companion's
                // own switch and the owner's choice recorded in his book.
                ProfileBlobStore savedStore = ProfileBlobStore.Afterlife(
                    boundWorld, Commander);
                // This early exit happens only when the saved book loads and the setting and
                // preference switch the afterlife off; an unavailable store or a failed load falls
                // through to the check repeated inside the update.
                if (savedStore.Available &&
                    Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.TryLoad(
                        savedStore, boundWorld, Commander, out savedBook,
                        out string loadDetail) && savedBook != null &&
                    !Altarex.Valheim.LivingCompanion.Core.Death.SoulRespawnRules.Enabled(
                        SoulSettings.AutoRespawn, savedBook.Preference))
                {
                    return true;
                }
                bool soulSaved = false;
                string soulDetail = "";
                Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord finalSoul = null;
                try
                {
                    // Saving the final soul may fail or throw; either way scheduling continues,
                    // and only the detail is kept.
                    soulSaved = SaveSoul(true, incident.Id, out soulDetail,
                        out finalSoul);
                }
                catch (Exception soulError)
                {
                    soulDetail = soulError.GetType().Name + ": " +
                        soulError.Message;
                }
                if (!soulSaved)
                {
                    // The last checkpoint remains the soul.
                    CompanionDiagnostics.Record(this, "soul-final",
                        "not saved: " + soulDetail +
                        "; the last checkpoint stays");
                }
                // The goal and campaign passed to the schedule come from the final soul when one
                // was produced, otherwise -1, an empty label and false.
                int soulGoal = finalSoul != null ? finalSoul.GoalMode : -1;
                string soulLabel = finalSoul != null ? finalSoul.GoalLabel : "";
                bool soulCampaign = finalSoul != null && finalSoul.CampaignOpen;
                // The previous-death list stays empty when the ledger cannot be loaded, so the
                // schedule then sees no earlier deaths.
                var previous = new System.Collections.Generic.List<double>();
                if (Altarex.Valheim.LivingCompanion.Core.Death.DeathRecorder.TryLoad(
                        new ProfileDeathLedgerStore(boundWorld, Commander), boundWorld, Commander,
                        out Altarex.Valheim.LivingCompanion.Core.Death.DeathLedger ledger,
                        out string ledgerDetail) && ledger != null)
                {
                    previous =
                        Altarex.Valheim.LivingCompanion.Core.Death.SoulRespawnRules.PreviousDeaths(
                            ledger.Incidents, incident.Id);
                }
                var afterlifeStore = ProfileBlobStore.Afterlife(boundWorld,
                    Commander);
                bool afterlifeDisabled = false, entryAdded = false;
                Altarex.Valheim.LivingCompanion.Core.Death.RespawnEntry entry = null;
                // The callback returns false to leave the book unchanged; entry and entryAdded are
                // only set when it schedules.
                bool changed = Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(
                    afterlifeStore, boundWorld, Commander,
                    book =>
                    {
                        // Rechecked inside the update: a switch flipped in
                        // the meantime cancels the schedule
                        if (!Altarex.Valheim.LivingCompanion.Core.Death.SoulRespawnRules.Enabled(
                                SoulSettings.AutoRespawn, book.Preference))
                        {
                            afterlifeDisabled = true;
                            return false;
                        }
                        entry = Altarex.Valheim.LivingCompanion.Core.Death.SoulRespawnRules.Schedule(
                            book, incident.Id, incident.WorldSeconds,
                            SoulSettings.RespawnDelaySeconds, previous,
                            out entryAdded, soulGoal, soulLabel,
                            soulCampaign);
                        return true;
                    }, out string detail);
                // A switch turned off between the early check and the update is treated like an
                // afterlife that was never on.
                if (afterlifeDisabled)
                    return true;
                if (!changed || entry == null)
                {
                    CompanionDiagnostics.Record(this, "soul-schedule",
                        "the respawn could not be recorded: " + detail);
                    return false;
                }
                // One message and one line per incident.
                if (entryAdded)
                {
                    // A suspended respawn reports the chain length and a scheduled one reports the
                    // delay rounded to whole seconds, so 29.6 s is announced as 30.
                    string say = entry.Reason ==
                        Altarex.Valheim.LivingCompanion.Core.Death.RespawnReason.TooManyDeaths
                        ? SoulSay("soul.respawn.suspended",
                            entry.ChainLength.ToString(
                                System.Globalization.CultureInfo.InvariantCulture))
                        : SoulSay("soul.respawn.scheduled",
                            Mathf.Round(entry.DelaySeconds).ToString("0",
                                System.Globalization.CultureInfo.InvariantCulture));
                    TellCommander(say);
                    // The diagnostics line carries the first eight characters of the incident id
                    // along with the delay, the chain length and whether the soul was saved.
                    CompanionDiagnostics.Record(this, "soul-schedule",
                        "incident " + incident.Id.Substring(0, 8) +
                        "; delay " + entry.DelaySeconds + " s; chain " +
                        entry.ChainLength + "; soul " +
                        (soulSaved ? "saved" : "not saved"));
                }
                return true;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(this, "soul-schedule",
                    exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }


        private static void SoulInt(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            int value)
        {
            // int.MinValue marks an absent value; other values are stored only for schema keys
            // within the key's bounds, so with bounds 0 to 3 a value of 5 is skipped.
            if (value != int.MinValue &&
                Altarex.Valheim.LivingCompanion.Core.Death.SoulSchema.TryGet(key,
                    out Altarex.Valheim.LivingCompanion.Core.Death.SoulKeyInfo info) &&
                value >= info.Min && value <= info.Max)
                soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.Int(key, value));
        }

        private static void SoulBool(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            int stored)
        {
            // The flag arrives as an int; only 0 and 1 are stored, and any other value, such as
            // -1, leaves the key unset.
            if (stored == 0 || stored == 1)
                soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.Bool(key,
                    stored == 1));
        }

        private static void SoulLong(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            long value)
        {
            // long.MinValue marks an absent value and is never written.
            if (value != long.MinValue)
                soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.Long(key, value));
        }

        private static void SoulVec(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            Vector3 value)
        {
            // NaN, Infinity or far-out coordinates must not enter a live object.
            if (float.IsNaN(value.x) || float.IsNaN(value.y) ||
                float.IsNaN(value.z) || float.IsInfinity(value.x) ||
                float.IsInfinity(value.y) || float.IsInfinity(value.z) ||
                Mathf.Abs(value.x) > 100000f || Mathf.Abs(value.z) > 100000f ||
                value.y < -10000f || value.y > 100000f)
                return;
            // Example: (50, -20000, 0) falls below the -10000 height floor and is skipped, while
            // (50, 30, 0) is stored.
            soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.Vec3(key, value.x,
                value.y, value.z));
        }

        private static void SoulText(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            string value)
        {
            // Keys absent from the schema are ignored; text is cleaned and cut to the key's size,
            // and a result that cleans to nothing is not stored.
            if (!Altarex.Valheim.LivingCompanion.Core.Death.SoulSchema.TryGet(key,
                    out Altarex.Valheim.LivingCompanion.Core.Death.SoulKeyInfo info))
                return;
            string text = Altarex.Valheim.LivingCompanion.Core.Death.DeathIncident.Clean(
                value, info.MaxSize);
            if (text.Length > 0)
                soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.TextOf(key,
                    text));
        }

        private static void SoulBlob(
            Altarex.Valheim.LivingCompanion.Core.Death.SoulRecord soul, string key,
            byte[] value)
        {
            // Null, empty or unknown-key blobs are ignored without marking anything.
            if (value == null || value.Length == 0 ||
                !Altarex.Valheim.LivingCompanion.Core.Death.SoulSchema.TryGet(key,
                    out Altarex.Valheim.LivingCompanion.Core.Death.SoulKeyInfo info))
                return;
            if (value.Length > info.MaxSize)
            {
                // An oversized blob is not stored but noted as a bit at the key's priority, capped
                // at bit 30; priority 3 sets the value 8, and priority 40 sets bit 30.
                soul.SkippedBlobs |= 1 << Math.Min(30, info.Priority);
                return;
            }
            // A copy is stored, so later changes to the caller's array do not reach the soul
            // record.
            soul.Set(Altarex.Valheim.LivingCompanion.Core.Death.SoulEntry.Blob(key,
                (byte[])value.Clone()));
        }
    }
}
