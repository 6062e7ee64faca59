/*
 * Decides what the companion does while its items are held by an unfinished task, and maintains
 * what it perceives and treats as seen. HandleInventoryHold checks its cases in a fixed priority
 * and stops at the first that applies: a visible threat, a retreat command, an unsafe place,
 * recovery, shelter, a standing-by hold, and only then the pending economy or building approach.
 * SuspendTasks and ResumeSafetyTasks pause and restart the helper component that matches the
 * current mode. ObserveNearby rebuilds the shared nearbyCharacters and visibleEnemies lists on
 * each call, while ObserveCloseAttacks only adds to them, so its additions last until the next
 * rebuild. CanSeeTarget records successful sightings in sightSeenAt, and FeltAttackerWhy reads
 * that map back, which ties the sight fallbacks to earlier real sightings.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The companion brain.
    /// </summary>
    public sealed partial class CompanionAI : BaseAI
    {
        // ---- Carried items and independent commander tasks ------------------

        /// <summary>Delivers the lasting memory of what the task brought back.</summary>
        private bool DeliverCollectReceipt()
        {
            // The receipt is a byte array on the ZDO. When none is stored there is nothing to
            // deliver, so the method reports success.
            byte[] value = m_nview.GetZDO().GetByteArray("lc_collect_receipt_v1", null);
            if (value == null) return true;
            try
            {
                // Decode receives the world UID and this companion's "lc_id" string along with the
                // bytes. A throw from decoding or from witnessing skips the removal below, so the
                // receipt stays stored.
                CollectMemoryReceipt receipt = CollectMemoryReceipt.Decode(
                    value, ZNet.instance.GetWorldUID(), m_nview.GetZDO().GetString("lc_id", ""));
                // The memory must be witnessed before the receipt is removed. With no dialogue, or
                // a witnessing that fails, the method returns false and keeps the receipt.
                bool memoryWitnessed = dialogue != null && dialogue.EnsureVerifiedGameEvent(
                    receipt.OperationId, MemoryGameEvent.WorkCompleted, receipt.Author, receipt.Description);
                if (!memoryWitnessed) return false;
                // Removal uses the stable hash of the same key name that the reads above and below
                // use.
                m_nview.GetZDO().RemoveByteArray("lc_collect_receipt_v1".GetStableHashCode());
                // Success is confirmed by reading the key back: the method returns true only when
                // the byte array is really gone.
                return m_nview.GetZDO().GetByteArray("lc_collect_receipt_v1", null) == null;
            }
            catch (Exception ex)
            {
                body.Status = PluginText.F("ai.i_could_not_verify_what_i_picked_up_left",
                    ex.Message);
                return false;
            }
        }

        // ---- Inventory-only reconciliation ------------------

        private void HandleInventoryHold(float dt, Player commander)
        {
            // Every branch below starts from a halted, non-fighting body. Only branches that call
            // Go or EscapeVisibleThreat move it again in this call.
            body.StopCombat();
            StopMoving();
            body.Status = PluginText.T(
                "ai.unfinished_business_with_items_spending_and");
            // A visible defense threat outranks everything else: tasks are suspended, resting
            // ends, and the body flees instead of reconciling items.
            Character attacker = defenseThreat;
            if (attacker != null)
            {
                SuspendTasks(PluginText.T(
                    "ai.item_reconciliation_suspended_by_a_visible"));
                body.Survival.SetResting(false);
                EscapeVisibleThreat(dt, attacker, PluginText.F(
                    "ai.physically_leaving_the_visible_threat_not",
                    body.Status));
                return;
            }

            // Retreat is obeyed here only while a pending control hold is also set. Without a
            // stored "lc_anchor" the target falls back to the current position, so Go is asked to
            // reach where the body already stands.
            if (body.Mode == CompanionMode.Retreat &&
                m_nview.GetZDO().GetBool("lc_pending_control_hold", false))
            {
                body.Status += PluginText.T(
                    "ai.retreating_on_the_accepted_command_without");
                body.Survival.SetResting(false);
                Go(dt, m_nview.GetZDO().GetVec3("lc_anchor", transform.position),
                    2f, false, null, true, GaitGoal.Flee);
                return;
            }

            // An unsafe environment suspends tasks and always ends this call inside the branch,
            // whichever way it goes.
            if (needs.UnsafeEnvironment)
            {
                SuspendTasks(needs.Reason);
                body.Status += "; " + needs.Reason;
                bool swimming = needs.PrimaryNeed == SurvivalNeed.EscapeWater;
                // The place counts as noxious when it is lava, inside a fire effect area, or the
                // body carries the smoked status.
                bool noxious = (ZoneSystem.instance != null &&
                                ZoneSystem.instance.IsLava(transform.position, false)) ||
                               EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, 0f) ||
                               body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSmoked);
                if (swimming || noxious)
                {
                    body.Survival.SetResting(false);
                    m_pathAgentType = swimming ? Pathfinding.AgentType.Humanoid : Pathfinding.AgentType.HumanoidNoSwim;
                    if (TrySafePoint(out var safe))
                        Go(dt, safe, 1f, false, null, false, GaitGoal.Task);
                    else body.Status += PluginText.T(
                        "ai.i_see_no_safe_retreat");
                    return;
                }
                // The same home window as the later shelter branch applies here, but the status is
                // not extended.
                if (needs.RequiresShelter &&
                    m_nview.GetZDO().GetBool("lc_has_home", false))
                {
                    // Without a stored home the fallback is the current position. The distance is
                    // then 0, which fails the more-than-2 m test, so no move is made.
                    var home = m_nview.GetZDO().GetVec3("lc_home", transform.position);
                    // Home is used only when it is more than 2 m away and no farther than
                    // 60 m.
                    if (Vector3.Distance(transform.position, home) > 2f &&
                        Vector3.Distance(transform.position, home) <= 60f)
                    {
                        Go(dt, home, 1.5f, false, null, false, GaitGoal.Task);
                        return;
                    }
                }
                // No move applies here, so the body stays put and rests only if the needs allow
                // it.
                body.Survival.SetResting(needs.CanRest);
                return;
            }

            // Reset after the unsafe-environment branch, which may have switched the body to the
            // swimming agent.
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            // A conversation with the commander can hold the body before any recovery or shelter
            // move starts.
            if (commander != null && HoldForConversation(commander)) return;
            // Recovery finishes in place once qualified. The !UnsafeEnvironment test is always
            // true here, because the unsafe branch returned earlier. Otherwise the body heads to
            // the recovery anchor, and falls through to the later checks when GoToRecoveryAnchor
            // returns false.
            if (needs.RequiresRecovery || needs.RequiresShelter || body.Survival.RecoveryInProgress)
            {
                if (body.Survival.ReachedQualification && !needs.UnsafeEnvironment)
                {
                    body.Survival.CompleteRecovery();
                    // Needs are re-read so the shelter and approach checks below see the state
                    // after recovery.
                    needs = body.Survival.Needs;
                }
                else if (GoToRecoveryAnchor(dt)) return;
            }
            // Shelter at home is used only within the window of more than 2 m and no more than 60
            // m; for example, a home at 45 m qualifies and one at 70 m does not.
            if (needs.RequiresShelter &&
                m_nview.GetZDO().GetBool("lc_has_home", false))
            {
                var home = m_nview.GetZDO().GetVec3("lc_home", transform.position);
                if (Vector3.Distance(transform.position, home) > 2f &&
                    Vector3.Distance(transform.position, home) <= 60f)
                {
                    body.Status += PluginText.F("ai.returning_to_the_known_home",
                        needs.Reason);
                    Go(dt, home, 1.5f, false, null, false, GaitGoal.Task);
                    return;
                }
            }
            // A pending control hold keeps the body standing. Neither pending operation is
            // evaluated while it lasts.
            if (m_nview.GetZDO().GetBool("lc_pending_control_hold", false))
            {
                body.Status += PluginText.T(
                    "ai.standing_by_command_the_item_recount_is_paused");
                return;
            }
            if (commander != null && HoldForConversation(commander)) return;

            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            CompanionBuilding building =
                GetComponent<CompanionBuilding>();
            // When both components hold an operation, neither gets the body, and the status
            // explains the conflict.
            if (economy?.HasPendingOperation == true && building?.HasPendingOperation == true)
            {
                body.Status = PluginText.T(
                    "ai.my_items_are_held_by_two_unfinished_tasks_at");
                return;
            }
            if (economy?.HasPendingOperation == true)
            {
                // Evaluate supplies a ready flag, a target and a status. Its status replaces
                // everything composed above.
                bool ready = economy.Evaluate(dt, out Vector3 target, out string status);
                body.Status = status;
                if (ready)
                {
                    // While recovery or shelter is needed, the approach is withheld. The body
                    // rests if it can, and the reason is appended to the status.
                    if (needs.RequiresRecovery || needs.RequiresShelter)
                    {
                        body.Survival.SetResting(needs.CanRest);
                        body.Status += PluginText.F(
                            "ai.the_approach_for_the_item_recount_is_suspended",
                            needs.Reason);
                    }
                    else Go(dt, target, economy.InteractionStopDistance, true, CompanionMode.Economy);
                }
            }
            else if (building?.HasPendingOperation == true)
            {
                // The building path mirrors the economy path, but approaches to a fixed 0.5 m stop
                // distance and in Build mode, where the economy path uses InteractionStopDistance
                // and Economy mode.
                bool ready = building.EvaluateRecovery(dt, out Vector3 target, out string status);
                body.Status = status;
                if (ready)
                {
                    if (needs.RequiresRecovery || needs.RequiresShelter)
                    {
                        body.Survival.SetResting(needs.CanRest);
                        body.Status += PluginText.F(
                            "ai.the_approach_for_the_item_recount_is_suspended",
                            needs.Reason);
                    }
                    else Go(dt, target, 0.5f, true, CompanionMode.Build);
                }
            }
        }

        /// <summary>
        /// The tasksSuspended flag makes repeat calls do nothing. The first call clears movement,
        /// recovery, path failures and retry delay, notes the interruption, and suspends only the
        /// component for the current mode; in Scout mode, for example, only CompanionScout is told.
        /// </summary>
        private void SuspendTasks(string reason)
        {
            if (tasksSuspended) return;
            tasksSuspended = true;
            moving = recoveryActive = false;
            pathFailures = 0;
            retryDelay = 0f;
            NoteRoleInterruption(reason);
            followDetourActive = false;
            if (body.Mode == CompanionMode.Economy)
                GetComponent<CompanionEconomy>()?.Suspend(reason);
            if (body.Mode == CompanionMode.Build)
                GetComponent<CompanionBuilding>()?.Suspend(reason);
            if (body.Mode == CompanionMode.Scout)
                GetComponent<CompanionScout>()?.Suspend(reason);
        }

        /// <summary>
        /// Mirrors SuspendTasks: it acts only when tasks are suspended, clears the same movement
        /// state, and resumes only the component that matches the current mode.
        /// </summary>
        private void ResumeSafetyTasks()
        {
            if (!tasksSuspended) return;
            tasksSuspended = false;
            moving = recoveryActive = false;
            pathFailures = 0;
            retryDelay = 0f;
            body.NoteMissionResumed();
            if (body.Mode == CompanionMode.Economy)
                GetComponent<CompanionEconomy>()?.ResumeAfterInterruption();
            if (body.Mode == CompanionMode.Build)
                GetComponent<CompanionBuilding>()?.ResumeAfterInterruption();
            if (body.Mode == CompanionMode.Scout)
                GetComponent<CompanionScout>()?.ResumeAfterInterruption();
        }

        // ---- Safe retreat; cached so the route is not solved every frame ---------------

        private bool TrySafePoint(out Vector3 destination)
        {
            // The out value defaults to the current position so that every failing return still
            // assigns it.
            destination = transform.position;
            // Within 2 s of the last search the cached answer is returned. A failed search is
            // cached too, because haveSafePoint then stays false.
            if (Time.time < safePointRefresh) { destination = cachedSafePoint; return haveSafePoint; }
            // The next refresh time is set before searching, so even a search that fails is not
            // repeated for 2 s.
            safePointRefresh = Time.time + 2f;
            haveSafePoint = false;
            if (ZoneSystem.instance == null) return false;
            // A swimmer searches farther out for dry land.
            float[] rings = body.IsSwimming()
                ? new[] { 4f, 8f, 12f, 24f, 36f, 48f }
                : new[] { 4f, 8f, 12f };
            // Candidates lie on rings walked nearest first, at eight headings 45 degrees apart.
            // That gives 48 candidates for a swimmer and 24 otherwise, and the first that passes
            // every test wins.
            for (int ri = 0; ri < rings.Length; ri++)
                for (int a = 0; a < 8; a++)
                {
                    Vector3 candidate = transform.position +
                        Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * rings[ri];
                    // StandHeight must find ground, and the candidate's zone must be loaded.
                    if (!ZoneSystem.instance.IsZoneLoaded(candidate) || !StandHeight(candidate, out var ground)) continue;
                    // Ground heights at or below 30.1 are rejected, as are lava and fire areas.
                    if (ground <= 30.1f || ZoneSystem.instance.IsLava(candidate, false) ||
                        EffectArea.IsPointInsideArea(candidate, EffectArea.Type.Fire, 0f)) continue;
                    candidate.y = ground;
                    // A spot more than 3 m above or below the body is rejected.
                    if (Mathf.Abs(candidate.y - transform.position.y) > 3f) continue;
                    // The eye must have a clear line to 1 m above the spot through the listed
                    // solid layers.
                    if (Physics.Linecast(body.m_eye.position, candidate + Vector3.up,
                        LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) continue;
                    // Path checking comes last. The first spot with a path is both returned and
                    // cached for the next 2 s.
                    if (HavePath(candidate)) { destination = cachedSafePoint = candidate; haveSafePoint = true; return true; }
                }
            return false;
        }

        // ---- Does one of my own allies stand in the way of a swing? --------------------

        private bool FriendlyInSwingArc(Character target, Attack swing)
        {
            // A null swing is treated as having no ally in the way.
            if (swing == null) return false;
            Vector3 center = body.GetCenterPoint();
            Vector3 toTarget = target.GetCenterPoint() - center;
            float targetDistance = toTarget.magnitude;
            // When the target sits almost at the body's center there is no usable direction, and
            // dividing by the distance would blow up.
            if (targetDistance <= 0.05f) return false;

            // An ally counts when it is within the swing's reach, between me and the target,
            // and inside the attack's half-angle (at least 15 degrees).
            Vector3 forward = toTarget / targetDistance;
            float maxHalfAngle = Mathf.Max(15f, swing.m_attackAngle * 0.5f);
            // An ally counts within range plus its radius plus the ray width. For example, range
            // 2, radius 0.5 and width 0.3 let an ally up to 2.8 m away count.
            float attackRange = Mathf.Max(0f, swing.m_attackRange);
            float rayClearance = Mathf.Max(0f, swing.m_attackRayWidth);
            foreach (Character c in nearbyCharacters)
            {
                // Any living character that is not an enemy is treated as an ally, including
                // neutral ones.
                if (c == null || c == body || c == target || c.IsDead() || IsEnemy(c)) continue;
                Vector3 toAlly = c.GetCenterPoint() - center;
                float allyDistance = toAlly.magnitude;
                if (allyDistance < 0.05f ||
                    allyDistance > attackRange + c.GetRadius() + rayClearance) continue;
                float along = Vector3.Dot(toAlly, forward);
                // The projection onto the aim line must lie between the body and the target.
                // Characters behind the body or beyond the target are ignored.
                if (along <= 0f || along >= targetDistance) continue;
                if (Vector3.Angle(forward, toAlly) <= maxHalfAngle) return true;
            }
            return false;
        }

        /// <summary>
        /// Step apart on the approach's perpendicular; near to either side, toward the side
        /// with room. A blocked side flips the lateral choice for the next attempt.
        /// </summary>
        private bool StartSideStep(Character enemy)
        {
            // The axis is flattened so that the step stays horizontal.
            Vector3 axis = enemy.transform.position - transform.position;
            axis.y = 0f;
            // If the enemy is within 0.1 m horizontally, the axis has no usable direction.
            if (axis.sqrMagnitude < 0.01f || ZoneSystem.instance == null) return false;
            // Crossing up with the flat axis gives the horizontal perpendicular to the enemy
            // direction.
            Vector3 lateral = Vector3.Cross(Vector3.up, axis.normalized);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The remembered side is tried first, then the opposite side.
                int sign = attempt == 0 ? sideStepSign : -sideStepSign;
                Vector3 target = transform.position + lateral * (1.5f * sign);
                if (!StandHeight(target, out var ground)) continue;
                // The spot must stand above 30.1 and within 1.5 m of the body's height.
                if (ground <= 30.1f ||
                    Mathf.Abs(ground - transform.position.y) > 1.5f)
                    continue;
                target.y = ground;
                // A wall between here and the spot rules it out.
                if (Physics.Linecast(body.GetCenterPoint(), target + Vector3.up,
                    LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) continue;
                if (!HavePath(target)) continue;
                // The side that worked is stored as sideStepSign, so the next side-step tries it
                // first.
                sideStepPoint = target;
                sideStepUntil = Time.time + SideStepSeconds;  // one bounded try per pass
                sideStepSign = sign;
                friendWaitSince = -1f;
                sideStepStatus = "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// While stepping, the step overrides everything below this; it ends when its time
        /// runs out or the spot is reached.
        /// </summary>
        private bool SideStepForSwing(float dt)
        {
            // A negative sideStepUntil means no side-step is active.
            if (sideStepUntil < 0f) return false;
            // The step ends on timeout or within 0.5 m of the spot. It returns false so the caller
            // carries on with its normal behavior in the same call.
            if (Time.time >= sideStepUntil || Vector3.Distance(transform.position, sideStepPoint) <= 0.5f)
            {
                sideStepUntil = -1f;
                sideStepStatus = "";
                StopMoving();
                return false;
            }
            // A custom status set elsewhere is shown instead of the default text.
            body.Status = sideStepStatus.Length != 0 ? sideStepStatus
                : PluginText.T("ai.an_ally_is_in_the_line_of_the_strike_stepping");
            // The 0.4 m stop distance is inside the 0.5 m end radius, so reaching the stop point
            // ends the step on the next call.
            Go(dt, sideStepPoint, 0.4f, false);
            return true;
        }

        // ---- Close scan for attackers already in the middle of an attack -----

        private void ObserveCloseAttacks(Player commander)
        {
            // The scan is skipped only when everything is calm and the next calm scan is not yet
            // due. Any enemy, threat, reaction, or a hit within the last 2 s forces a scan on
            // every call.
            if (visibleEnemies.Count == 0 && enemy == null && defenseThreat == null && reactingTo == null &&
                Time.time - recentAttackTime > 2f && Time.time < closeScanNextAt) return;
            closeScanNextAt = Time.time + CloseScanCalmSeconds;
            closeAttackDuplicates.Clear();
            const float radius = 5f;
            // A full result buffer may have missed colliders, so perception is marked as limited.
            int found = Physics.OverlapSphereNonAlloc(transform.position, radius,
                closeAttackBuffer, CharacterLayers);
            if (found == closeAttackBuffer.Length) perceptionLimited = true;
            int candidates = 0;
            try
            {
                for (int i = 0; i < found; i++)
                {
                    // Each collider is resolved to its Character, and its buffer slot is cleared
                    // at once.
                    Character attacker = closeAttackBuffer[i] == null
                        ? null
                        : closeAttackBuffer[i].GetComponentInParent<Character>();
                    closeAttackBuffer[i] = null;
                    // The duplicates set collapses several colliders of one character into a
                    // single candidate.
                    if (attacker == null || attacker == body || attacker.IsDead() ||
                        !IsEnemy(attacker) || !closeAttackDuplicates.Add(attacker)) continue;
                    float dist = Vector3.Distance(transform.position, attacker.transform.position);

                    // Only attackers in the middle of an attack are considered.
                    if (!attacker.InAttack()) continue;
                    BaseAI attackerAi = attacker.GetBaseAI();
                    Character target = attackerAi?.GetTargetCreature();
                    bool recentHitter = IsRecentAttacker(attacker);
                    // A close attack may be inspected when the attacker hit the body recently,
                    // targets the body, or targets the commander.
                    bool entitledToLocalClose = recentHitter || target ==
                        body; bool restrainedByCommander = commander != null && target == commander;
                    if (!CombatReactionRules.CanInspectCloseAttack(true,
                        entitledToLocalClose || restrainedByCommander, dist)) continue;
                    // Candidates are kept sorted by distance, moved forward ten metres per priority step.
                    int priority = RuntimePolicyRules.ObservedDefensePriority(true,
                        recentHitter, target == body, restrainedByCommander, true, dist);
                    // The sort key subtracts 10 m per priority level. For example, priority 1 at
                    // 12 m gives key 2, which ranks ahead of priority 0 at 3 m with key 3.
                    float distanceOrder = dist - priority * 10f;
                    // This is an insertion sort, scanning back from the end for the first key that
                    // is not larger.
                    int insertAt = candidates;
                    while (insertAt > 0 && closeAttackDistances[insertAt - 1] > distanceOrder)
                        insertAt--;
                    // A key that sorts past the last slot of a full array is dropped, and
                    // perception is marked as limited.
                    if (insertAt >= closeAttackCandidates.Length)
                    {
                        perceptionLimited = true;
                        continue;
                    }
                    // When the array is full the shift starts at the last slot, so the final entry
                    // is pushed out.
                    for (int shift = Math.Min(candidates, closeAttackCandidates.Length - 1); shift > insertAt; shift--)
                    {
                        closeAttackCandidates[shift] = closeAttackCandidates[shift - 1];
                        closeAttackDistances[shift] = closeAttackDistances[shift - 1];
                    }
                    closeAttackCandidates[insertAt] = attacker;
                    closeAttackDistances[insertAt] = distanceOrder;
                    candidates = Math.Min(candidates + 1, closeAttackCandidates.Length);
                }

                // When not already alerted, candidates are offered in order, and only the first
                // attacker that NoticeAttacker accepts is noticed.
                if (candidates > 0 && !IsAlerted())
                    for (int i = 0; i < candidates; i++)
                        if (NoticeAttacker(closeAttackCandidates[i]))
                            break;
                // At most the four best candidates are added to the sight lists, and each still
                // needs CanSeeTarget, which can record a sighting.
                for (int i = 0; i < Math.Min(candidates, 4); i++)
                {
                    Character attacker = closeAttackCandidates[i];
                    if (attacker == null || !CanSeeTarget(attacker) ||
                        visibleEnemies.Contains(attacker)) continue;
                    // Normal visual scanning stops after 16.
                    if (visibleEnemies.Count < 16) visibleEnemies.Add(attacker);
                    else perceptionLimited = true;
                    // The roster keeps its GroupFoeCapacity limit here too.
                    if (nearbyCharacters.Count < GroupFoeCapacity && !nearbyCharacters.Contains(attacker)) nearbyCharacters.Add(attacker);
                }
            }
            finally
            {
                // The shared buffers keep no reference to an attacker.
                Array.Clear(closeAttackBuffer, 0, closeAttackBuffer.Length);
                // The distance array is not cleared; it holds only floats, and the code above
                // reads it only below the current candidate count.
                Array.Clear(closeAttackCandidates, 0, closeAttackCandidates.Length);
            }
        }

        // ---- Perception roster ---------------------------------------------------------

        /// <summary>
        /// Rebuilds the roster of characters within 14 m, keeping the recent attacker pinned at the front,
        /// bosses next and the rest by distance, then decides which enemies are visible.
        /// </summary>
        private void ObserveNearby()
        {
            // The roster, the visible list and the duplicates set are rebuilt from scratch on each
            // call.
            nearbyCharacters.Clear();
            visibleEnemies.Clear();
            perceptionDuplicates.Clear();
            // The pinned attacker skips the 14 m check, so RecentAttackerCanBeObserved alone
            // decides its range.
            Character pinned = recentAttacker;
            if (pinned != null && !pinned.IsDead() && IsEnemy(pinned) &&
                RuntimePolicyRules.RecentAttackerCanBeObserved(Time.time - recentAttackTime,
                    Vector3.Distance(transform.position, pinned.transform.position)))
            {
                nearbyCharacters.Add(pinned);
                perceptionDuplicates.Add(pinned);
            }
            else pinned = null;

            const float range = 14f;
            int found = Physics.OverlapSphereNonAlloc(transform.position, range,
                perceptionBuffer, CharacterLayers);
            // This assigns the flag rather than adding to it, resetting it for this pass; later
            // steps may set it again.
            perceptionLimited = found == perceptionBuffer.Length;
            for (int i = 0; i < found; i++)
            {
                Character c = perceptionBuffer[i] == null
                    ? null
                    : perceptionBuffer[i].GetComponentInParent<Character>();
                perceptionBuffer[i] = null;
                // The duplicates set already holds the pinned attacker, so it is not listed twice.
                // The distance is checked against the character's position because a hit collider
                // can lie nearer than its owner.
                if (c == null || c == body || c.IsDead() || !perceptionDuplicates.Add(c) ||
                    Vector3.Distance(transform.position, c.transform.position) > range) continue;
                // This method never clears perceivedBoss; it keeps the last boss seen until
                // another replaces it.
                if (c.IsBoss()) perceivedBoss = c;
                ListPerceived(c, pinned);
            }

            Character permitted = HuntPermits.PermittedTarget(body);
            if (found == perceptionBuffer.Length)
            {
                // A full buffer may have missed a boss that matters; list those again.
                ListBossAgain(perceivedBoss, pinned);
                // The current enemy, defense threat and permitted target are listed again only if
                // they are bosses within 14 m.
                ListBossAgain(enemy, pinned);
                ListBossAgain(defenseThreat, pinned);
                ListBossAgain(permitted, pinned);
            }

            // The pinned attacker sorts first, then bosses, then everyone else by squared
            // distance.
            nearbyCharacters.Sort((a, b) =>
            {
                if (a == b) return 0;
                if (a == pinned) return -1;
                if (b == pinned) return 1;
                if (a.IsBoss() != b.IsBoss()) return a.IsBoss() ? -1 : 1;
                float da = (a.transform.position - transform.position).sqrMagnitude;
                return da.CompareTo((b.transform.position - transform.position).sqrMagnitude);
            });

            // The permitted hunt target uses CanSeeHunted instead of the normal sight test, and
            // joins the roster only while there is room.
            if (permitted != null && IsEnemy(permitted) && CanSeeHunted(permitted))
            {
                visibleEnemies.Add(permitted);
                if (!nearbyCharacters.Contains(permitted) && nearbyCharacters.Count < GroupFoeCapacity)
                    nearbyCharacters.Add(permitted);
            }
            // Focus and attacker noticing run on the sorted roster before any sight rays are cast.
            ObserveCombatFocus();
            NoticeAttackers();

            // At most 12 sight tests run per pass. The thirteenth enemy that needs one marks
            // perception as limited and ends the method.
            int casts = 0;
            foreach (Character c in nearbyCharacters)
            {
                if (!IsEnemy(c) || HuntPermits.IsPassiveGame(body, c) ||
                    ReferenceEquals(c, permitted) || visibleEnemies.Contains(c)) continue;
                if (casts++ >= 12)
                {
                    perceptionLimited = true;
                    return;
                }
                if (CanSeeTarget(c)) visibleEnemies.Add(c);
            }
        }

        /// <summary>
        /// Adds a character to the roster; when it is full, the farthest entry that is neither the pinned
        /// attacker nor a boss is replaced if it lies farther than the candidate (a boss always replaces).
        /// </summary>
        private void ListPerceived(Character candidate, Character pinned)
        {
            // Below capacity the candidate is simply appended.
            if (nearbyCharacters.Count < GroupFoeCapacity)
            {
                nearbyCharacters.Add(candidate);
                return;
            }
            perceptionLimited = true;
            int replaceAt = -1;
            // The bar starts at the candidate's own squared distance, so only a farther entry is
            // replaced. A boss candidate uses -1, so any replaceable entry qualifies. For example,
            // a candidate at 5 m against entries at 3, 6 and 9 m replaces the 9 m one.
            float farthest = candidate.IsBoss()
                ? -1f
                : (candidate.transform.position - transform.position).sqrMagnitude;
            for (int i = 0; i < nearbyCharacters.Count; i++)
            {
                if (nearbyCharacters[i] == pinned || nearbyCharacters[i].IsBoss()) continue;
                float distance = (nearbyCharacters[i].transform.position - transform.position).sqrMagnitude;
                if (distance > farthest)
                {
                    replaceAt = i;
                    farthest = distance;
                }
            }
            // When every entry is the pinned attacker or a boss, nothing is replaced and the
            // candidate is dropped.
            if (replaceAt >= 0) nearbyCharacters[replaceAt] = candidate;
        }

        private void ListBossAgain(Character boss, Character pinned)
        {
            // The duplicates set stops a boss already found by the overlap from being listed
            // twice.
            if (boss == null || boss == body || boss.IsDead() || !boss.IsBoss() ||
                Vector3.Distance(transform.position, boss.transform.position) > 14f ||
                !perceptionDuplicates.Add(boss)) return;
            perceivedBoss = boss;
            ListPerceived(boss, pinned);
        }

        // ---- Boss director's walk ------------------------------------------------------

        /// <summary>Records the walk (or stop) the boss director ordered; it holds for half a second.</summary>
        internal void NoteDirectorMove(bool walk, Vector3 point, float stop, bool run)
        {
            // The frame number lets DirectorWalkStep tell the frame of the order apart from the
            // frames that follow it.
            directorMoveUntil = Time.time + 0.5f;
            directorMoveFrame = Time.frameCount;
            directorMoveWalk = walk;
            directorMovePoint = point;
            directorMoveStop = stop;
            directorMoveRun = run;
        }

        private bool DirectorMoveHeld()
        {
            // The order counts only while it is fresh and CampaignOwnsFight(true) also holds.
            return Time.time < directorMoveUntil && CampaignOwnsFight(true);
        }

        private bool UnpermittedBossCreature(Character c)
        {
            // A boss, or a creature BossSummons classes as a summon, counts only when HuntPermits
            // does not allow it.
            if (c != null &&
                (c.IsBoss() || BossSummons.IsSummon(c.IsBoss(), c.GetFaction() == Character.Faction.Boss)))
                return !HuntPermits.Allows(body, c);
            return false;
        }

        /// <summary>
        /// While the director holds the move and the threat is a boss creature without a permit, the body
        /// walks where the director said, or stands still; in the frame the order came it does nothing more.
        /// </summary>
        private bool DirectorWalkStep(float dt, Character threat)
        {
            // The director takes over only when the threat is such a creature and the current
            // enemy is either absent or one as well.
            if (!DirectorMoveHeld() || !UnpermittedBossCreature(threat) ||
                (enemy != null && !UnpermittedBossCreature(enemy))) return false;
            body.NoteShot("the boss director owns the walk: no approach / hold / escape for a boss creature without a permit");
            if (directorMoveFrame == Time.frameCount) return true;
            // A walk order moves the body to the stored point with the stored stop distance and
            // run flag; otherwise the body stands still.
            if (directorMoveWalk)
                Go(dt, directorMovePoint, directorMoveStop, true, null, directorMoveRun, GaitGoal.Task);
            else StopMoving();
            return true;
        }

        // ---- Sight ---------------------------------------------------------------------

        /// <summary>Targets kept in sight because only the two bodies' own colliders blocked the ray.</summary>
        internal int OwnPartsSightCount { get; private set; }
        /// <summary>Targets kept in sight based on a recent hit or a recent sighting.</summary>
        internal int FeltAttackerCount { get; private set; }

        /// <summary>Vanilla CanSeeTarget plus two guarded fallbacks: own parts and felt.</summary>
        public bool CanSeeTarget(Character target)
        {
            // A strict success records the sighting that the felt fallback reads later.
            if (base.CanSeeTarget(target))
            {
                NoteSight(target);
                return true;
            }
            if (target == null || target.IsDead()) return false;
            // The own-parts fallback counts as a real sighting, so it also refreshes sightSeenAt.
            if (SeesPastOwnParts(target)) { OwnPartsSightCount++; NoteSight(target); NoteRepair("own parts", target); return true; }
            // A felt sight does not refresh sightSeenAt. It therefore cannot extend itself, and it
            // lapses once the last real sighting or hit ages out under the rules.
            if (FeltAttacker(target)) { FeltAttackerCount++; NoteRepair("felt attacker", target); return true; }
            return false;
        }

        /// <summary>
        /// Journal lines are throttled to one every 3 s, shared across all targets.
        /// </summary>
        private void NoteRepair(string repair, Character target)
        {
            float t = Time.time;
            if (t - repairJournalAt < 3f) return;
            repairJournalAt = t;
            this.Journal("felt", repair + ": " + target.m_name + " is kept in sight where the strict ray says no; dist="
                + F1(Vector3.Distance(transform.position, target.transform.position))
                + "; " + SightAccount(target) +
                "; repairs(own parts/felt)=" + OwnPartsSightCount + "/" + FeltAttackerCount);
        }

        /// <summary>The vanilla sight test only, without either fallback.</summary>
        private bool StrictCanSee(Character target) { return base.CanSeeTarget(target); }

        private void NoteSight(Character target)
        {
            if (target == null) return;
            float t = Time.time;
            // Pruning runs only when the map is at its cap and the prune time has passed. It drops
            // entries older than 10 s, waits 5 s before the next prune, and clears everything if
            // the map is still full.
            if (sightSeenAt.Count >= SightMemoryCap && t >= sightPruneAt)
            {
                sightPruneAt = t + 5f;
                var stale = new System.Collections.Generic.List<int>();
                foreach (var entry in sightSeenAt)
                    if (t - entry.Value > 10f)
                        stale.Add(entry.Key);
                for (int i = 0; i < stale.Count; i++) sightSeenAt.Remove(stale[i]);
                if (sightSeenAt.Count >= SightMemoryCap) sightSeenAt.Clear();
            }
            sightSeenAt[target.GetInstanceID()] = t;
        }

        /// <summary>
        /// A felt sight: an enemy that recently hit me or was recently seen still counts as seen
        /// within 8.5 m, as long as the felt-attacker rules hold.
        /// </summary>
        private bool FeltAttacker(Character target)
        { string w; return FeltAttackerWhy(target, out w); }

        private bool FeltAttackerWhy(Character target, out string why)
        {
            why = "";
            if (target == null) return false;
            float t = Time.time;
            // NaN marks an absent timing. Only the recorded recentAttacker has a hit time.
            float sinceHit = target == recentAttacker ? t - recentAttackTime : float.NaN;
            float sinceSeen = sightSeenAt.TryGetValue(target.GetInstanceID(), out float st) ? t - st : float.NaN;
            if (float.IsNaN(sinceHit) && float.IsNaN(sinceSeen)) return false;
            // Self, the dead, bosses and non-enemies are excluded, and so is every target when
            // creature tactics are off or the campaign owns the fight.
            if (target == body || target.IsDead() || target.IsBoss() || !CombatSettings.CreatureTactics ||
                CampaignOwnsFight(false) || !IsEnemy(target)) return false;
            float dist = Vector3.Distance(transform.position, target.transform.position);
            if (dist > 8.5f) return false; // range is always a hard cap
            // This flag is set when the target's AI is targeting the body.
            bool victor = target.GetBaseAI()?.GetTargetCreature() == body;
            // The explanation is filled even when the rule fails, so SightAccount can report why.
            why = FeltAttackerRules.Why(sinceHit, sinceSeen, dist, victor);
            return FeltAttackerRules.Holds(sinceHit, sinceSeen, dist, victor);
        }

        /// <summary>
        /// The vanilla range and view-angle limits within 8.5 m, where the only thing on the ray is
        /// one of the two bodies' own colliders.
        /// </summary>
        private bool SeesPastOwnParts(Character target)
        {
            if (body == null || body.m_eye == null || target.m_eye == null) return false;
            float dist = Vector3.Distance(target.transform.position, transform.position);
            // The 8.5 m cap sits under the view range, which is also scaled by the target's
            // stealth factor. For example, range 20 and stealth 0.3 cap the distance at 6 m.
            if (dist > 8.5f || dist > m_viewRange || dist > m_viewRange * target.GetStealthFactor()) return false;
            // The view angle is compared directly with the angle off forward, and the check is
            // skipped while alerted.
            if (!IsAlerted() && Vector3.Angle(target.transform.position - transform.position, transform.forward) > m_viewAngle) return false;
            return RayBlocker(target, out _, out bool ownParts) && ownParts;
        }

        /// <summary>Nearest collider on the eye-to-target ray and whether only the two bodies were hit.</summary>
        private bool RayBlocker(Character target, out string blocker, out bool ownPartsOnly)
        {
            blocker = "";
            ownPartsOnly = false;
            if (body == null || body.m_eye == null || target == null || target.m_eye == null) return false;
            Vector3 eye = body.m_eye.position;
            // A crouching target is aimed at its center point instead of its eye.
            Vector3 aim = target.IsCrouching() ? target.GetCenterPoint() : target.m_eye.position;
            Vector3 path = aim - eye;
            float dist = path.magnitude;
            // A degenerate ray returns true but leaves ownPartsOnly false, so SeesPastOwnParts
            // fails.
            if (dist < 0.01f) return true;
            // The mask is built once, on first use.
            if (sightMask == 0)
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            // The hits come back unordered, so the nearest blocker is chosen by comparing
            // distances.
            int hits = Physics.RaycastNonAlloc(eye, path / dist, sightHits, dist, sightMask);
            float nearest = float.MaxValue;
            bool ownHit = false;
            for (int i = 0; i < hits; i++)
            {
                Collider hit = sightHits[i].collider;
                if (hit == null) continue;
                Character owner = hit.GetComponentInParent<Character>();
                // Colliders of either body are noted but never count as blockers.
                if (owner != null && (owner == target || owner == body)) { ownHit = true; continue; }
                if (sightHits[i].distance < nearest)
                {
                    nearest = sightHits[i].distance;
                    blocker = hit.name + "/" + LayerMask.LayerToName(hit.gameObject.layer) + "@" + F1(sightHits[i].distance) + "m";
                }
            }
            // A full hit array may have dropped nearer contacts.
            if (hits >= sightHits.Length && blocker.Length == 0) blocker = "more than " + sightHits.Length + " colliders";
            // Mist is tested only when nothing solid blocks the ray and the body lacks mist
            // vision.
            if (blocker.Length == 0 && !m_mistVision && ParticleMist.IsMistBlocked(eye, aim)) blocker = "mist";
            // Own parts only holds when at least one own collider was hit and no blocker of any
            // kind was found.
            ownPartsOnly = ownHit && blocker.Length == 0;
            return true;
        }

        /// <summary>Ray, felt and last-seen state of a target, for a journal line.</summary>
        private string SightAccount(Character target)
        {
            // "not cast" appears when RayBlocker returns false, which happens when an eye or a
            // character is missing.
            string ray = RayBlocker(target, out var block, out var ownOnly) ? (block.Length > 0 ? block : (ownOnly ? "own parts only" : "clear")) : "not cast";
            bool felt = FeltAttackerWhy(target, out var feltWhy);
            return "ray=" + ray + "; felt=" + (felt ? "yes (" + feltWhy + ")" : (feltWhy.Length > 0 ? "no (" + feltWhy + ")" : "no")) +
                "; seen=" + (sightSeenAt.TryGetValue(target.GetInstanceID(), out float t) ? F1(Time.time - t) + " s ago" : "never");
        }
    }
}
