/*
 * Decides whether the companion's pending harvest strike may proceed by replaying the stock melee
 * sweep against the physics scene. It accepts the strike only if every ray that hits anything
 * reaches the confirmed harvest source before any real obstacle. ValidateHarvestAttack first
 * checks ownership, command, mode, tool and the forage plan stored in the ZDO, then casts the
 * rays. On a denial it fills the HarvestSwing* diagnostics through DescribeSwingObstacle or
 * DescribeSwingOutOfReach. PredictOne repeats the same sweep from a hypothetical stand point
 * facing the source; PredictHarvestSwing and PredictInPlaceSwing wrap it. The inPlaceRelief cache
 * is cleared at the start of each sweep that can use it.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionHumanoid : Humanoid, Interactable
{
    /// <summary>
    /// Returns true only when every gate passes and the sweep touches the source. The reason text
    /// is overwritten by whichever check fails. The atTrigger flag adds weapon-identity checks at
    /// the moment of the hit, while trial relaxes terrain blocking for axes and skips the
    /// out-of-reach denial.
    /// </summary>
    bool ValidateHarvestAttack(Attack action, bool atTrigger, out string reason,
        bool trial = false)
    {
        // This default reason is the one returned by any failure in the first combined gate below.
        reason = PluginText.T("body.harvesting_interrupted_the_command_tool_or");
        NativeHarvestTarget target = harvestAttackTarget;
        ItemDrop.ItemData tool = harvestAttackTool;
        // Because && binds tighter than ||, only the last group depends on atTrigger; every other
        // condition is always checked. The ZDO owner and the last command must still equal the
        // values captured in harvestAttackOwner and harvestAttackCommand. Any peer connection, or
        // a local player who is not Commander, rejects the strike.
        if (target == null || tool == null || !m_nview.IsValid() || !m_nview.IsOwner()
            || !StateReady || !SkillStateReady || InventoryMutationLocked || PersistenceError
            || Survival.Failed || Evasion.Busy || IsDead() || Mode != CompanionMode.Forage
            || m_nview.GetZDO().GetOwner() != harvestAttackOwner
            || m_nview.GetZDO().GetLong("lc_last_command", 0L) != harvestAttackCommand
            || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0
            || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
            || Player.m_localPlayer.GetPlayerID() != Commander
            || !HoldsOwnRightHandItem(tool) || GetCurrentWeapon() != tool
            || !ToolFits(tool, target) || !NativeMeleeShape(action) || atTrigger
            && (action.GetWeapon() != tool
                || m_currentAttackIsSecondary != harvestAttackSecondary))
            return false;
        var ZDO = m_nview.GetZDO();
        // The stored plan must match the captured task and anchor, with schema 1 and scope 0. The
        // collected count must lie in [0, Limit): with Limit 10, a count of 9 passes and 10 fails,
        // and a missing key reads as -1 and fails. A missing CompanionAI makes the weather check
        // null, which is not true, so the strike is rejected.
        if (!TryReadHarvestPlan(harvestAttackTask,
                out ForageHarvestPlan harvestPlan, out reason)
            || harvestPlan == null
            || ZDO.GetLong("lc_forage_requested_command", 0L) != harvestAttackTask
            || ZDO.GetLong("lc_forage_command", 0L) != harvestAttackTask
            || ZDO.GetInt("lc_forage_schema", 0) != 1
            || ZDO.GetInt("lc_forage_scope", 0) != 0
            || !ZDO.GetVec3("lc_forage_anchor", out Vector3 harvestAnchor)
            || harvestAnchor != harvestAttackAnchor
            || ZDO.GetInt("lc_forage_collected", -1) < 0
            || ZDO.GetInt("lc_forage_collected", -1) >= harvestPlan.Limit
            || !NativeHarvestTargets.Valid(target, harvestPlan.Prefab,
                harvestAnchor, harvestPlan.Radius, out reason)
            || GetComponent<CompanionAI>()?.AllowsHarvestWeather(target.HitPoint) != true)
            return false;
        // A missing CompanionForaging component denies the strike with the default interrupted
        // reason still set.
        CompanionForaging foraging = GetComponent<CompanionForaging>();
        if (foraging == null || !foraging.CanContinueNativeHarvest(out reason))
            return false;
        // An empty joint name uses the body transform itself; otherwise the visual hierarchy is
        // searched depth-first for that bone.
        Transform origin = string.IsNullOrEmpty(action.m_attackOriginJoint)
            ? transform : Utils.FindChild(GetVisual().transform,
                action.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
        if (origin == null)
        { reason = PluginText.T("body.the_stock_strike_origin_bone_is_missing"); return false; }
        // Example: with attack height 1 and offset 0.5, the rays start 1 m above the bone and 0.5
        // m to the body's right.
        Vector3 rayOrigin = origin.position
            + Vector3.up * action.m_attackHeight
            + transform.right * action.m_attackOffset;
        // harvestAimAction is set only for the duration of this GetAimDir call and cleared right
        // after it.
        harvestAimAction = action;
        Vector3 aim = GetAimDir(origin.position);
        harvestAimAction = null;
        // Only the pitch of the aim is kept; the horizontal heading is forced to the body's
        // forward. RotateTowards then limits the pitch to m_maxYAngle, so with a limit of 20° an
        // aim 35° upward becomes 20°.
        aim.x = transform.forward.x;
        aim.z = transform.forward.z;
        aim.Normalize();
        Vector3 lookDir = Vector3.RotateTowards(transform.forward, aim,
            Mathf.Deg2Rad * action.m_maxYAngle, 10f);
        // Each swing rotation is applied in body-local space, then converted back to world space
        // per ray.
        Vector3 localDir = transform.InverseTransformDirection(lookDir);
        // Terrain is added to the mask only when the attack itself can hit terrain.
        int layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "piece_nonsolid", "character", "character_net", "character_ghost",
            "hitbox", "character_noenv", "vehicle")
            | (action.m_hitTerrain ? LayerMask.GetMask("terrain") : 0);
        bool sawTarget = false;
        // Relief decisions from an earlier sweep must not carry over to this one.
        inPlaceRelief.Clear();
        int characterMask = LayerMask.GetMask("character", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle");
        // A full buffer is always rejected, so each of the up to three casts contributes at most
        // 49 hits, and 147 fits in the 150-slot swingHits.
        RaycastHit[] hits = new RaycastHit[50];
        RaycastHit[] swingHits = new RaycastHit[150];
        // Rays are spaced 4° apart from minus to plus half the arc. For a 90° arc that gives -45,
        // -41, …, 43, which is 23 rays; a 0° arc casts a single ray.
        for (float angle = -action.m_attackAngle * 0.5f;
             angle <= action.m_attackAngle * 0.5f; angle += 4f)
        {
            // Horizontal attacks yaw about the up axis with the angle negated; every other type
            // pitches about the local right axis.
            Quaternion swing = action.m_attackType == Attack.AttackType.Horizontal
                ? Quaternion.Euler(0f, -angle, 0f) : Quaternion.Euler(angle, 0f, 0f);
            Vector3 world = transform.TransformDirection(swing * localDir);
            // A sphere cast's distance is shortened by its radius: with range 2.5 and width 0.3
            // the sphere travels 2.2.
            int hitCount = action.m_attackRayWidth > 0f
                ? Physics.SphereCastNonAlloc(rayOrigin, action.m_attackRayWidth, world, hits,
                    Mathf.Max(0f, action.m_attackRange - action.m_attackRayWidth), layerMask,
                    QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(rayOrigin, world, hits,
                    action.m_attackRange, layerMask, QueryTriggerInteraction.Ignore);
            // When the buffer is full, hits may have been dropped, so the path cannot be proven
            // clear and the strike is denied.
            if (hitCount == hits.Length)
            {
                reason = PluginText.T("body.dense_area_the_path_of_the_stock_strike_cannot");
                HarvestSwingGeometryDenied = true;
                return false;
            }
            // The primary hits are copied out first because the hits buffer is reused by the
            // character-height casts.
            Array.Copy(hits, swingHits, hitCount);
            // Sphere attacks with an extra character width or a character height make extra
            // character-only casts with a wider sphere, and their hits are appended to the same
            // list.
            if (action.m_attackRayWidth > 0f && (action.m_attackRayWidthCharExtra > 0f
                || action.m_attackHeightChar1 != 0f))
            {
                float widthCHX =
                    action.m_attackRayWidth + action.m_attackRayWidthCharExtra;
                float rangeCHX = Mathf.Max(0f, action.m_attackRange - widthCHX);
                int windowHits = Physics.SphereCastNonAlloc(
                    rayOrigin + Vector3.up * action.m_attackHeightChar1,
                    widthCHX, world, hits, rangeCHX, characterMask,
                    QueryTriggerInteraction.Ignore);
                if (windowHits == hits.Length)
                {
                    reason = PluginText.T("body.dense_area_the_additional_stock_scan_of");
                    HarvestSwingGeometryDenied = true;
                    return false;
                }
                Array.Copy(hits, 0, swingHits, hitCount, windowHits);
                hitCount += windowHits;
                // The second character-height cast is made only when its height differs from the
                // first, so identical casts are not repeated.
                if (action.m_attackHeightChar2 != action.m_attackHeightChar1)
                {
                    windowHits = Physics.SphereCastNonAlloc(
                        rayOrigin + Vector3.up * action.m_attackHeightChar2,
                        widthCHX, world, hits, rangeCHX, characterMask,
                        QueryTriggerInteraction.Ignore);
                    if (windowHits == hits.Length)
                    {
                        reason = PluginText.T("body.dense_area_the_second_additional_stock_scan_of");
                        HarvestSwingGeometryDenied = true;
                        return false;
                    }
                    Array.Copy(hits, 0, swingHits, hitCount, windowHits);
                    hitCount += windowHits;
                }
            }
            // Hits from all casts are ordered together by NativeHarvestHitDistance. The loop
            // relies on that order because it stops at the first hit that ends the ray.
            Array.Sort(swingHits, 0, hitCount,
                NativeHarvestHitDistance.Instance);
            for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                Collider hitCollider = swingHits[hitIndex].collider;
                // The companion's own colliders are never obstacles.
                if (hitCollider == null
                    || hitCollider.GetComponentInParent<CompanionHumanoid>() == this)
                    continue;
                Vector3 hitPoint = swingHits[hitIndex].point;
                // A cast that starts inside a collider reports a zero point and a normal opposite
                // the direction. A substitute point is then used: the ray's end for mesh
                // colliders, the closest surface point otherwise.
                if (swingHits[hitIndex].normal == -world && hitPoint == Vector3.zero)
                    hitPoint = hitCollider is MeshCollider
                        ? rayOrigin + world * action.m_attackRange
                        : hitCollider.ClosestPoint(rayOrigin);
                // For arcs under 180°, hits behind or beside the look direction are ignored.
                if (action.m_attackAngle < 180f
                    && Vector3.Dot(hitPoint - rayOrigin, lookDir) <= 0f)
                    continue;
                var hit = Projectile.FindHitObject(hitCollider);
                // Once the source has been touched, terrain behind it ends the pickaxe ray, or is
                // passed over when the attack hits through walls.
                if (action.m_pickaxeSpecial && sawTarget && hit != null
                    && hit.GetComponent<Heightmap>() != null)
                {
                    if (action.m_hitThroughWalls) continue;
                    break;
                }
                // A hit that is not the source's allowed collider still ends the ray without
                // denial if it is embedded terrain, a neighbouring log or an in-place neighbour.
                // Any other such hit denies the strike.
                if (!NativeHarvestTargets.AllowsSwing(target, hitCollider))
                {
                    if (EmbeddedTerrainHit(action, target, hit, hitPoint))
                    {
                        if (action.m_hitThroughWalls) continue;
                        break;
                    }
                    if (NeighbourLogHit(action, target, hit))
                    {
                        if (action.m_hitThroughWalls) continue;
                        break;
                    }
                    if (harvestAttackInPlace && InPlaceNeighbourHit(action, target,
                            hitCollider, hit, harvestAnchor, harvestPlan.Radius))
                    {
                        if (action.m_hitThroughWalls) continue;
                        break;
                    }
                    string label;
                    // In trial mode a non-pickaxe axe strike treats terrain like an excused hit
                    // instead of denying.
                    if (trial && !action.m_pickaxeSpecial && target.RequiredSkill
                        == Skills.SkillType.Axes
                        && ClassifySwingObstacle(target, hitCollider, hit, out label)
                        == TerrainObstacle)
                    {
                        if (action.m_hitThroughWalls) continue;
                        break;
                    }
                    // DescribeSwingObstacle also sets the obstacle, harmless and character-blocker
                    // properties before the denial.
                    reason = DescribeSwingObstacle(target, hitCollider, hit,
                        swingHits[hitIndex].distance, angle, hitIndex, hitCount,
                        sawTarget, atTrigger);
                    HarvestSwingGeometryDenied = true;
                    return false;
                }
                // Without hitThroughWalls, the first hit on the source ends this ray; otherwise
                // later hits on it are still examined.
                sawTarget = true;
                if (!action.m_hitThroughWalls) break;
            }
        }
        // If no ray reached the source the strike is out of reach, except in trial mode, which
        // accepts it.
        if (!sawTarget && !trial)
        {
            reason = DescribeSwingOutOfReach(target);
            HarvestSwingGeometryDenied = true;
            return false;
        }
        reason = PluginText.T("body.the_stock_strike_path_touches_only_the_confirmed");
        return true;
    }
    /// <summary>
    /// Excuses a non-source hit during an in-place axe strike. It only applies when swing fallbacks
    /// are enabled and all inputs exist. Terrain is judged by the ground rule; other objects are
    /// cached by the hit object's instance id.
    /// </summary>
    bool InPlaceNeighbourHit(Attack action, NativeHarvestTarget target,
        Collider collider, GameObject hitObject, Vector3 anchor, float radius)
    {
        if (!TreeSafetySettings.SwingFallbacks || action == null || target == null
            || target.RequiredSkill != Skills.SkillType.Axes
            || collider == null || hitObject == null || target.Source == null) return false;
        // Terrain never enters the cache; the ground rule is asked every time.
        if (hitObject.GetComponent<Heightmap>() != null)
            return HarvestSwingGuardRules.InPlaceGroundHarmless(
                action.m_pickaxeSpecial, true, true);
        int colliderId = hitObject.GetInstanceID();
        if (inPlaceRelief.TryGetValue(colliderId, out bool cached)) return cached;
        // Buildings, plants and wear-and-tear pieces count as structures, and a TreeBase as a
        // standing tree. Only objects that are neither can be an order's lying source.
        bool structure = hitObject.GetComponentInParent<Piece>() != null
            || hitObject.GetComponentInParent<Plant>() != null
            || hitObject.GetComponent<WearNTear>() != null;
        bool itsTree = hitObject.GetComponent<TreeBase>() != null;
        bool orderTarget = !structure && !itsTree && NativeHarvestTargets
                .OrderLyingSource(this, collider, target, anchor, radius);
        // The last argument marks an order source that another companion is already working on.
        bool ignore = HarvestSwingGuardRules.NeighbourOrderSourceHarmless(
            action.m_pickaxeSpecial, true, orderTarget, structure, itsTree,
            orderTarget
            && CompanionHarvesting.WorkedByAnotherCompanion(hitObject, this));
        // The cache stops growing at 64 entries; further objects are evaluated on every hit.
        if (inPlaceRelief.Count < 64) inPlaceRelief[colliderId] = ignore;
        return ignore;
    }
    /// <summary>
    /// Uses the same origin formula as the validation sweep. Returns false with the body position
    /// as origin when the action is null or the bone is missing. Also returns false when any
    /// coordinate is not finite.
    /// </summary>
    internal bool TryHarvestOrigin(Attack action, out Vector3 origin)
    {
        origin = transform.position;
        if (action == null) return false;
        Transform bone = string.IsNullOrEmpty(action.m_attackOriginJoint)
            ? transform : Utils.FindChild(GetVisual().transform,
                action.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
        if (bone == null) return false;
        origin = bone.position + Vector3.up * action.m_attackHeight
            + transform.right * action.m_attackOffset;
        return SurvivalRules.Finite(origin.x)
            && SurvivalRules.Finite(origin.y)
            && SurvivalRules.Finite(origin.z);
    }
    internal static Attack InPlaceSecondaryOf(ItemDrop.ItemData tool)
    {
        // A null tool yields null without asking HarvestSecondary.
        return tool == null ? null : HarvestSecondary(tool);
    }
    // Predicts whether this companion's strike from where it stands reaches the
    // source, excusing neighbour hits that the in-place relief allows.
    internal SwingPrediction PredictInPlaceSwing(NativeHarvestTarget target,
        Attack action, Vector3 anchor, float radius)
    {
        try
        {
            // Missing inputs or a non-native attack shape give Unknown, as does any exception
            // raised during the scan.
            if (target == null || target.HitCollider == null || action == null
                || !NativeMeleeShape(action)) return SwingPrediction.Unknown;
            Attack attack = action; NativeHarvestTarget source = target;
            // Clearing before and after keeps this prediction's relief decisions out of later
            // validation sweeps. The lambda captures anchor and radius for each relief query.
            inPlaceRelief.Clear();
            var result = PredictOne(source, attack, transform.position,
                (hit, hitObject) => InPlaceNeighbourHit(attack, source, hit, hitObject,
                    anchor, radius));
            inPlaceRelief.Clear();
            return result;
        }
        catch (Exception) { return SwingPrediction.Unknown; }
    }
    // Predicts the primary strike from `stand`; when it is blocked and swing
    // fallbacks are enabled, the tool's secondary strike is predicted instead.
    internal SwingPrediction PredictHarvestSwing(NativeHarvestTarget target,
        ItemDrop.ItemData tool, Vector3 stand)
    {
        try
        {
            // A missing primary attack or a non-finite stand coordinate gives Unknown.
            if (target == null || target.HitCollider == null || tool?.m_shared?.m_attack == null
                || !SurvivalRules.Finite(stand.x)
                || !SurvivalRules.Finite(stand.y)
                || !SurvivalRules.Finite(stand.z)) return SwingPrediction.Unknown;
            Attack primary = tool.m_shared.m_attack;
            if (!NativeMeleeShape(primary)) return SwingPrediction.Unknown;
            SwingPrediction prediction = PredictOne(target, primary, stand);
            // Only a Blocked primary tries the secondary; Clear and Unknown are returned as they
            // are.
            if (prediction != SwingPrediction.Blocked || !TreeSafetySettings.SwingFallbacks)
                return prediction;
            Attack secondary = HarvestSecondary(tool);
            return secondary == null ? prediction
                : PredictOne(target, secondary, stand);
        }
        catch (Exception) { return SwingPrediction.Unknown; }
    }
    // One stock-ray scan from `stand`, as ValidateHarvestAttack would scan it:
    // the source's own allowance counts as a hit, and any other object blocks
    // unless it is embedded terrain, a neighbouring log or excused by `relief`.
    SwingPrediction PredictOne(NativeHarvestTarget target, Attack action, Vector3 stand,
        Func<Collider, GameObject, bool> relief = null)
    {
        Collider source = target.HitCollider;
        Transform origin = string.IsNullOrEmpty(action.m_attackOriginJoint)
            ? transform : Utils.FindChild(GetVisual().transform,
                action.m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
        if (source == null || origin == null) return SwingPrediction.Unknown;
        // The aim point is the source collider's point closest to the stand lifted by the attack
        // height.
        Vector3 aimPoint = NativeHarvestAlternativeSources.ClosestPoint(source,
            stand + Vector3.up * action.m_attackHeight);
        // Facing is horizontal only; a horizontal offset under 0.02 m (0.0004 squared) gives
        // Unknown, since no facing can be derived.
        Vector3 toAim = aimPoint - stand;
        toAim.y = 0f;
        if (!SurvivalRules.Finite(aimPoint.x) || !SurvivalRules.Finite(aimPoint.y)
            || !SurvivalRules.Finite(aimPoint.z) || toAim.sqrMagnitude < 0.0004f)
            return SwingPrediction.Unknown;
        toAim.Normalize();
        // creatureRot stands in for the rotation the body would have at the stand while facing the
        // source.
        Quaternion creatureRot = Quaternion.LookRotation(toAim, Vector3.up);
        // The bone offset is taken in the current body-local frame and re-applied under the
        // hypothetical rotation at the stand.
        Vector3 oLocal = transform.InverseTransformPoint(origin.position);
        Vector3 rayOrigin = stand + creatureRot * oLocal + Vector3.up * action.m_attackHeight
            + (creatureRot * Vector3.right) * action.m_attackOffset;
        Vector3 directToTarget = aimPoint - rayOrigin;
        // The slope is rise over horizontal distance, floored at 0.01 so a point straight above
        // cannot divide by zero. Example: 1 m up at 2 m horizontally gives y 0.5. With x and z
        // replaced by the unit facing, that is about 26.6° of pitch before the m_maxYAngle clamp.
        float hxz = Mathf.Sqrt(directToTarget.x * directToTarget.x
            + directToTarget.z * directToTarget.z);
        Vector3 aimDir = directToTarget / Mathf.Max(0.01f, hxz);
        aimDir.x = toAim.x; aimDir.z = toAim.z; aimDir.Normalize();
        Vector3 lookDir = Vector3.RotateTowards(toAim, aimDir,
            Mathf.Deg2Rad * action.m_maxYAngle, 10f);
        Vector3 localDir = Quaternion.Inverse(creatureRot) * lookDir;
        int layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "piece_nonsolid", "character", "character_net", "character_ghost",
            "hitbox", "character_noenv", "vehicle") | (action.m_hitTerrain ? LayerMask.GetMask("terrain") : 0);
        bool sawTarget = false;
        for (float angle = -action.m_attackAngle * 0.5f;
             angle <= action.m_attackAngle * 0.5f; angle += 4f)
        {
            Quaternion swing = action.m_attackType == Attack.AttackType.Horizontal
                ? Quaternion.Euler(0f, -angle, 0f) : Quaternion.Euler(angle, 0f, 0f);
            // Rays are rotated by the hypothetical facing, not by the live transform.
            Vector3 world = creatureRot * (swing * localDir);
            // Unlike ValidateHarvestAttack, no extra character-height casts are made here. Hits
            // are collected in the shared predictCastHits and predictHits buffers.
            int hitCount = action.m_attackRayWidth > 0f
                ? Physics.SphereCastNonAlloc(rayOrigin, action.m_attackRayWidth, world, predictCastHits,
                    Mathf.Max(0f, action.m_attackRange - action.m_attackRayWidth), layerMask,
                    QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(rayOrigin, world, predictCastHits,
                    action.m_attackRange, layerMask, QueryTriggerInteraction.Ignore);
            // A full buffer is treated as Blocked rather than guessed clear.
            if (hitCount == predictCastHits.Length) return SwingPrediction.Blocked;
            Array.Copy(predictCastHits, 0, predictHits, 0, hitCount);
            Array.Sort(predictHits, 0, hitCount,
                NativeHarvestHitDistance.Instance);
            for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                Collider hitCollider = predictHits[hitIndex].collider;
                if (hitCollider == null
                    || hitCollider.GetComponentInParent<CompanionHumanoid>() == this)
                    continue;
                Vector3 hitPoint = predictHits[hitIndex].point;
                if (predictHits[hitIndex].normal == -world && hitPoint == Vector3.zero)
                    hitPoint = hitCollider is MeshCollider
                        ? rayOrigin + world * action.m_attackRange
                        : hitCollider.ClosestPoint(rayOrigin);
                if (action.m_attackAngle < 180f
                    && Vector3.Dot(hitPoint - rayOrigin, lookDir) <= 0f) continue;
                GameObject hit = Projectile.FindHitObject(hitCollider);
                if (action.m_pickaxeSpecial && sawTarget && hit != null
                    && hit.GetComponent<Heightmap>() != null)
                { if (action.m_hitThroughWalls) continue; break; }
                if (!NativeHarvestTargets.AllowsSwing(target, hitCollider))
                {
                    if (EmbeddedTerrainHit(action, target, hit, hitPoint))
                    { if (action.m_hitThroughWalls) continue; break; }
                    if (NeighbourLogHit(action, target, hit))
                    { if (action.m_hitThroughWalls) continue; break; }
                    // The optional relief callback adds the caller's extra excuse after the
                    // built-in ones.
                    if (relief != null && relief(hitCollider, hit))
                    { if (action.m_hitThroughWalls) continue; break; }
                    return SwingPrediction.Blocked;
                }
                sawTarget = true;
                if (!action.m_hitThroughWalls) break;
            }
        }
        // Clear if any ray reached the source before an obstacle; otherwise Blocked.
        return sawTarget ? SwingPrediction.Clear : SwingPrediction.Blocked;
    }
    /// <summary>
    /// Set by DescribeSwingObstacle when the denying hit carries a Character component.
    /// </summary>
    internal bool HarvestSwingBlockedByCharacter { get; private set; }
    internal Vector3 HarvestSwingBlockerPosition { get; private set; }
    /// <summary>
    /// Resets the obstacle and blocker properties; HarvestSwingDenyDetail and
    /// HarvestSwingGeometryDenied are left as they are.
    /// </summary>
    internal void ClearSwingBlocker()
    {
        HarvestSwingObstacleHarmless = false;
        HarvestSwingBlockedByCharacter = false;
        HarvestSwingBlockerLabel = "";
        HarvestSwingBlockerPosition = Vector3.zero;
        HarvestSwingObstacle = "";
    }
    /// <summary>
    /// HarvestSwingTerrainBlocked compares the stored text with this localized string, so both must
    /// come from the same PluginText lookup.
    /// </summary>
    internal static string TerrainObstacle => PluginText.T("body.terrain_obstacle");
    internal static string OutOfReachObstacle => PluginText.T("body.out_of_reach_obstacle");
    internal bool HarvestSwingObstacleHarmless { get; private set; }
    internal bool HarvestSwingTerrainBlocked => HarvestSwingObstacle == TerrainObstacle;
    /// <summary>
    /// Builds a one-line report for the diagnostics log. It gives the body and hit positions,
    /// horizontal distances to the hit and to the source, the collider kind and the bound extents.
    /// A null target reads as zeros, and any exception gives a fixed fallback text.
    /// </summary>
    internal string DescribeHarvestGeometry(NativeHarvestTarget target)
    {
        try
        {
            Collider col = target?.HitCollider;
            Vector3 npc = transform.position;
            Vector3 hit = target?.HitPoint ?? Vector3.zero;
            Vector3 src = target != null && target.Source ? target.Source.transform.position : Vector3.zero;
            Bounds bounds = col ? col.bounds : default;
            string colliderKind = !col ? "?" : col.GetType().Name
                + (col is MeshCollider mc ? mc.convex ? "/convex" : "/concave" : "");
            return "npc=" + Vec(npc) + " hit=" + Vec(hit) + " hitFlat=" + Flat(npc, hit)
                + " srcFlat=" + Flat(npc, src) + " col=" + colliderKind
                + " be=" + Vec(bounds.extents) + " via=" + NativeHarvestTargets.LastSurfaceMethod;
        }
        catch (Exception) { return "geometry unreadable"; }
    }
    /// <summary>
    /// Writes at most one geometry record every 4 seconds of real time, shared across all targets.
    /// </summary>
    void JournalHarvestGeometry(NativeHarvestTarget target)
    {
        if (Time.realtimeSinceStartup < nextGeometryJournal) return;
        nextGeometryJournal = Time.realtimeSinceStartup + 4f;
        CompanionDiagnostics.Record(this, "harvest-geometry",
            DescribeHarvestGeometry(target));
    }
    /// <summary>
    /// Invariant culture keeps the decimal point stable across locales; 12.34 prints as 12.3.
    /// </summary>
    static string Vec(Vector3 v)
    {
        var culture = CultureInfo.InvariantCulture;
        return "(" + v.x.ToString("0.0", culture) + "," + v.y.ToString("0.0", culture)
            + "," + v.z.ToString("0.0", culture) + ")";
    }
    /// <summary>
    /// Distance ignoring height: (0,5,0) to (3,0,4) gives "5.00".
    /// </summary>
    static string Flat(Vector3 a, Vector3 b)
    {
        a.y = b.y = 0f;
        return Vector3.Distance(a, b).ToString("0.00",
            CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Records the out-of-reach denial and sets the obstacle to OutOfReachObstacle so callers can
    /// tell it from a real blocker.
    /// </summary>
    string DescribeSwingOutOfReach(NativeHarvestTarget target)
    {
        HarvestSwingDenyDetail = "out of reach: no ray touched the source";
        HarvestSwingObstacle = OutOfReachObstacle;
        CompanionDiagnostics.Record(this, "harvest-swing-denied",
            HarvestSwingDenyDetail);
        JournalHarvestGeometry(target);
        return PluginText.T("body.the_source_is_still_outside_the_stock_radius_or");
    }
    /// <summary>
    /// Checks run in order: no object, terrain, characters, structures or plants, the same source
    /// object, another native source, then anything else. Players and companions also replace the
    /// label; otherwise the label is the prefab name of the hit object or collider.
    /// </summary>
    internal static string ClassifySwingObstacle(NativeHarvestTarget target,
        Collider collider, GameObject hitObject, out string label)
    {
        label = hitObject ? Utils.GetPrefabName(hitObject.name)
            : collider ? Utils.GetPrefabName(collider.name) : "?";
        if (!hitObject) return PluginText.T("body.unidentified_object");
        if (hitObject.GetComponent<Heightmap>() != null) return TerrainObstacle;
        var other = hitObject.GetComponent<Character>();
        if (other != null)
        {
            label = other is Player ? PluginText.T("body.player")
                : other is CompanionHumanoid ? PluginText.T("body.companion") : label;
            return other is Player ? PluginText.T("body.player_character")
                : other is CompanionHumanoid ? PluginText.T("body.another_companion")
                : PluginText.T("boss.character");
        }
        if (hitObject.GetComponentInParent<Piece>() != null
            || hitObject.GetComponentInParent<Plant>() != null
            || hitObject.GetComponent<WearNTear>() != null)
            return PluginText.T("body.building_or_plant");
        Component source = target?.Source;
        // A hit on the source's own object that the allowance rejected is reported as a closed
        // part of that same source.
        if (source != null && hitObject == source.gameObject)
            return PluginText.T("body.closed_area_of_the_same_source");
        Component anySource = hitObject.GetComponent<TreeBase>() ?? (Component)hitObject.GetComponent<TreeLog>()
            ?? hitObject.GetComponent<MineRock>() ?? (Component)hitObject.GetComponent<MineRock5>()
            ?? hitObject.GetComponent<Destructible>();
        return anySource != null && NativeHarvestTargets.IsNativeSource(anySource)
            ? PluginText.T("body.another_harvest_source")
            : PluginText.T("body.foreign_object");
    }
    /// <summary>
    /// Fills every obstacle property, records the denial with the ray's distance, angle and hit
    /// index, journals the geometry and returns the localized message.
    /// </summary>
    string DescribeSwingObstacle(NativeHarvestTarget target, Collider collider,
        GameObject hitObject, float distance, float angle, int hitIndex, int hitCount,
        bool sawTarget, bool atTrigger)
    {
        string label;
        string obstacle = ClassifySwingObstacle(target, collider, hitObject, out label);
        HarvestSwingObstacle = obstacle;
        // Harmless means not a structure or plant, and either a TreeLog or a Destructible whose
        // name contains "Stub" regardless of case.
        HarvestSwingObstacleHarmless = hitObject != null
            && hitObject.GetComponentInParent<Piece>() == null
            && hitObject.GetComponentInParent<Plant>() == null
            && hitObject.GetComponent<WearNTear>() == null
            && (hitObject.GetComponent<TreeLog>() != null
                || (hitObject.GetComponent<Destructible>() != null
                    && hitObject.name.IndexOf("Stub", StringComparison.OrdinalIgnoreCase) >= 0));
        bool character = hitObject != null && hitObject.GetComponent<Character>() != null;
        HarvestSwingBlockedByCharacter = character;
        HarvestSwingBlockerLabel = character ? label : "";
        HarvestSwingBlockerPosition = character ? hitObject.transform.position : Vector3.zero;
        // This holds the layer of the collider that was hit, whatever its kind, or -1 without a
        // collider.
        int characterLayer = collider ? collider.gameObject.layer : -1;
        HarvestSwingDenyDetail = "obstacle=" + obstacle + " '" + label + "'"
            + " collider='" + (collider ? Utils.GetPrefabName(collider.name) : "?") + "' "
            + (collider ? collider.GetType().Name : "?")
            + " layer=" + characterLayer + ":" + (characterLayer >= 0 ? LayerMask.LayerToName(characterLayer) : "?")
            + " dist=" + distance.ToString("0.00", CultureInfo.InvariantCulture)
            + " rayAngle=" + angle.ToString("0", CultureInfo.InvariantCulture)
            + " hit#" + (hitIndex + 1) + "/" + hitCount
            + " sourceSeenBefore=" + sawTarget.ToString()
            + " atTrigger=" + atTrigger.ToString()
            + " character=" + character.ToString();
        CompanionDiagnostics.Record(this, "harvest-swing-denied", HarvestSwingDenyDetail);
        JournalHarvestGeometry(target);
        return PluginText.F("body.strike_held", obstacle, label);
    }
}
