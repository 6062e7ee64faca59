/*
 * Runs one decision tick of the companion's AI and returns after the first behavior that claims
 * the tick. It first tracks whether this peer owns the object and resets execution when that
 * ownership or the commanding player changes. It then passes a chain of readiness gates (network
 * park, loaded state, swimming profile, skills, dialogue memory, task records, saved mode), runs
 * perception and threat bookkeeping, and chooses a behavior. Combat against a visible threat is
 * checked first, then lingering vigilance, then component-driven tasks and errands, then survival
 * recovery and shelter, then per-mode work, and finally following the commander. Timers,
 * counter-attack tracking, reach hysteresis and cached component references are fields, so they
 * carry over from one tick to the next.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
public sealed partial class CompanionAI : BaseAI
{
/// <summary>
/// Returns false only when the base AI update declines or the body is dead. Every other path
/// returns true, including ticks where a gate blocked all action, so the caller can tell that this
/// method handled the tick.
/// </summary>
private bool UpdateExecutor(float dt)
{
    // Only the valid owner of the network view executes decisions. Every other peer still runs the
    // tracking below so that it notices when ownership changes.
    bool executor = m_nview.IsValid() && m_nview.IsOwner();
    // When ownership flips either way, execution state is reset. When this peer gains ownership,
    // RestRequestKept decides from the stored last-command id whether a pending rest request
    // survives. When ownership is lost, the flag is simply false. The flag is computed before
    // ResetExecution is called.
    if (wasExecutor != executor)
    {
        resetKeepsRestRequest = executor && RestRequestKept(
            m_nview.GetZDO().GetLong("lc_last_command"),
            Core.ExecutionResetCause.ExecutorAcquired);
        ResetExecution();
        wasExecutor = executor;
    }
    // This runs after the ownership tracking, so an ownership change still resets execution on a
    // tick where the base update refuses or the body is dead.
    if (!base.UpdateAI(dt) || body.IsDead()) return false;
    // Each gate below follows the same pattern: drop combat and movement, post a status explaining
    // the wait, and return true so nothing further runs this tick.
    if (!Core.NetworkParkRules.RuntimeAllowed(NetworkPark.Dedicated))
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.T("ai.dedicated_server_the_companion_s_behavior_is");
        return true;
    }
    if (!body.StateReady)
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.T("ai.waiting_until_i_can_safely_load_my_items_for_the");
        return true;
    }
    // On a persistence error or survival failure only movement is stopped. Combat and the current
    // status are left as they are.
    if (body.PersistenceError || body.Survival.Failed)
    {
        StopMoving();
        return true;
    }
    BaseKeepingSettings.EnsureFor(body);
    // Comparing with `!= true` treats a missing swimming profile the same as one that is not
    // ready. The status then falls back to the "no swimming profile" text.
    if (body.SwimPhysiology?.ReadyForAutonomousResources != true)
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.F(
            "ai.autonomous_spending_is_unavailable",
            body.SwimPhysiology?.AdmissionReason ?? PluginText.T("ai.no_swimming_profile"));
        return true;
    }
    if (body.SkillProgress == null || !body.SkillProgress.ReadyForControl)
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.F(
            "ai.skills_are_not_ready",
            body.SkillProgress?.LastReason ?? PluginText.T("ai.no_component"));
        return true;
    }
    // A companion without a dialogue component passes this gate. Only a dialogue that exists and
    // is either not ready or has a persistence error blocks the tick.
    if (dialogue != null && (!dialogue.Ready || dialogue.PersistenceError))
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.F("ai.memory_is_not_ready", dialogue.LastError);
        return true;
    }
    // Each component reference is looked up once and cached in its field. A component that is
    // absent yields null, and `?.… == true` lets that case pass the gate.
    if ((cBuilding != null ? cBuilding : (cBuilding = GetComponent<CompanionBuilding>()))?.PersistenceError == true ||
        (cScout != null ? cScout : (cScout = GetComponent<CompanionScout>()))?.PersistenceError == true ||
        (cEconomy != null ? cEconomy : (cEconomy = GetComponent<CompanionEconomy>()))?.Failed == true)
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.T("ai.the_task_record_is_damaged_i_kept_the_old_data");
        return true;
    }
    // The saved mode integer must be one the rules recognise as persistent. Otherwise all actions
    // stop rather than guessing a behavior.
    if (!Core.CompanionRules.IsPersistentMode(m_nview.GetZDO().GetInt("lc_mode")))
    {
        StopMoving();
        body.Status = PluginText.T("ai.unknown_saved_mode_actions_stopped");
        return true;
    }
    // A new last-command id resets execution, and RestRequestKept decides with the CommandChanged
    // cause whether a rest request survives. The id is recorded after the reset, so the reset runs
    // once per change.
    long commandOwnerId = m_nview.GetZDO().GetLong("lc_last_command");
    if (commandOwnerId != navigationCommand)
    {
        resetKeepsRestRequest = RestRequestKept(
            commandOwnerId, Core.ExecutionResetCause.CommandChanged);
        ResetExecution();
        navigationCommand = commandOwnerId;
    }
    // The park check comes after the command bookkeeping, so a command that arrives while parked
    // still resets execution.
    if (NetworkPark.Active)
    {
        body.StopCombat();
        StopMoving();
        body.Status = PluginText.T("ai.network_park");
        return true;
    }
    // Collect receipts are retried at most once per second. For example, with dt of 0.02 the timer
    // reaches zero roughly every 50 ticks and is then set back to 1.
    receiptRetry -= dt;
    if (receiptRetry <= 0f)
    {
        receiptRetry = 1f;
        DeliverCollectReceipt();
    }
    // The commander counts as present only when alive and within ActiveWorldLeash of this
    // companion. Otherwise `near` is null for the rest of the tick.
    Player commander = FindCommander();
    bool commanderPresent = commander && !commander.IsDead() &&
                            Vector3.Distance(transform.position, commander.transform.position) <=
                                ActiveWorldLeash();
    Player near = commanderPresent ? commander : null;
    HuntLookAtNewPermit();
    think -= dt;
    attack -= dt;
    // Guard and Stay anchor on the saved lc_anchor point, defaulting to the current position.
    // Other modes anchor on the nearby commander unless ActiveWorldGate reports the companion as
    // detached, and on their own position otherwise. A portal combat anchor overrides all of
    // these.
    Vector3 anchor = body.Mode == CompanionMode.Guard || body.Mode == CompanionMode.Stay
        ? m_nview.GetZDO().GetVec3("lc_anchor", transform.position)
        : near && !ActiveWorldGate.Detached(body) ? near.transform.position : transform.position;
    if (PortalCombatAnchor(out Vector3 portalAnchor))
    {
        anchor = portalAnchor;
    }
    // The full perception pass and the personality policy refresh run at most every 0.4 s. The
    // lighter observers below still run on every tick.
    if (think <= 0f)
    {
        think = 0.4f;
        personality = dialogue?.PlanningPolicy ?? Core.PersonalityPlanningPolicy.Default;
        long observeMark = PerfProbe.Begin(Core.PerfCategory.Perception);
        ObserveNearby();
        PerfProbe.End(Core.PerfCategory.Perception, observeMark);
        GetComponent<CompanionMap>()?.ObservePlaces();
    }
    // Close attacks, threats to the commander and raids are observed every tick. This lets a
    // sudden attack register between full perception passes.
    ObserveCloseAttacks(near);
    ObserveCommanderThreats(near);
    ObserveRaid(near);
    // The count is taken after this tick's observers, so threats they add are included even on
    // ticks without a full perception pass; an enemy that died since the last pass no longer counts.
    visibleEnemies.RemoveAll(c => c == null || c.IsDead());
    observedEnemies = visibleEnemies.Count;
    UpdateRealThreats();
    FishingTick(dt);
    SelectCombatTargets(near, anchor);
    ObserveCombatCadence();
    // A held shield while a real threat is at hand.
    if (!BossBlockOwnsShield() && !PackGuardHolds())
    {
        bool readyReactionBlock = reactingTo != null &&
                                  (reactingTo == defenseThreat || reactingTo == enemy) &&
                                  reactingTo.InAttack() &&
                                  Core.CombatReactionRules.CanHoldObservedBlock(
                                      true, Time.time - incomingAttackSince);
        if (!readyReactionBlock)
        {
            body.SetDefending(false);
        }
    }
    // Survival is told the companion is threatened when any real threat, defense threat or attack
    // target exists, using the values selected just above.
    body.Survival.SetThreatened(realThreats > 0 || defenseThreat != null || enemy != null);
    survivalThink -= dt;
    // The needs snapshot is refreshed at most every 0.5 s. Later code in this tick reads the
    // cached `needs`, except where recovery completion or a release to work refreshes it
    // explicitly.
    if (survivalThink <= 0f)
    {
        survivalThink = 0.5f;
        needs = body.Survival.Needs;
    }
    // Any confirmed enemy or an unsafe environment interrupts a running conversation. A seen
    // threat takes precedence over the survival reason as the message.
    if (observedEnemies > 0 || needs.UnsafeEnvironment)
    {
        Plugin.InterruptConversation(body, observedEnemies > 0
            ? PluginText.T("ai.a_visible_threat_is_confirmed_nearby") : needs.Reason);
    }
    // Nothing else acts during a dodge or while an accepted dodge has not started yet. Without
    // this, movement and attacks could cancel the evasion.
    if (body.Evasion.Busy || Time.time < dodgeAwaitUntil)
    {
        body.StopCombat();
        StopMoving();
        body.Status = body.Evasion.InDodge
            ? PluginText.T("ai.dodging_2") : PluginText.T("ai.waiting_for_the_accepted_dodge_to_start");
        return true;
    }
    // While inventory changes are locked, HandleInventoryHold owns the tick.
    if (body.InventoryMutationLocked)
    {
        HandleInventoryHold(dt, near);
        return true;
    }
    // From here on, each step method returns true when it took over the tick. Their order is the
    // priority order, so moving a line changes which behavior wins.
    if (BedSleepStep(dt)) return true;
    if (ObstacleStep(dt)) return true;
    if (LadderStep(dt)) return true;
    if (RecoveryFireStep(dt)) return true;
    // In Retreat mode, portal travel gets the first chance. Otherwise the companion heads for the
    // saved anchor.
    if (body.Mode == CompanionMode.Retreat && PortalTravelDriveTick(dt)) return true;
    if (body.Mode == CompanionMode.Retreat)
    {
        // A retreating companion pauses for conversation only when no enemy is seen, the
        // environment is safe and the commander is near.
        if (observedEnemies == 0 && !needs.UnsafeEnvironment && near && HoldForConversation(near))
        {
            return true;
        }
        SuspendTasks(PluginText.T("ai.retreat_on_command"));
        body.Survival.SetResting(false);
        Character retreatThreat = defenseThreat;
        // Only the defense threat is answered during retreat. An attack target alone does not stop
        // the run back to the anchor.
        if (retreatThreat != null && RespondToVisibleAttack(dt, retreatThreat)) return true;
        body.StopCombat();
        body.Status = PluginText.T("ai.retreating_to_the_set_point_attacks_are");
        // Movement uses the saved anchor with a 2 m stop distance and the flee gait, falling back
        // to the current position when no anchor is stored.
        Go(dt, m_nview.GetZDO().GetVec3("lc_anchor", transform.position), 2f, false,
            null, true, Core.GaitGoal.Flee);
        return true;
    }
    if (TryLureStep(dt)) return true;
    // The defense threat takes precedence over the chosen attack target. The Unity bool conversion
    // also rejects destroyed objects.
    Character visibleThreat = defenseThreat ?? enemy;
    if (visibleThreat)
    {
        // Hunt-boss and raid runtimes are pumped only while a visible threat exists and one of
        // them is active.
        if (HuntBossStatus.AnyActive(body)) HuntBossStatus.Pump(body, dt);
        if (FulingRaidRuntime.AnyActive(body)) FulingRaidRuntime.Pump(body, dt);
        SuspendTasks(PluginText.T("ai.task_interrupted_by_a_visible_threat"));
        body.Survival.SetResting(false);
        if (mvSneakOwned) MvSneakRelease();
        RememberThreat(visibleThreat);
        GuardFightTick(true);
        if (MvSwimThreatBank(dt, visibleThreat)) return true;
        NoteDangerousFight(visibleThreat);
        body.GearPressedDistance = PressedMeleeDistance();
        ReadyWeaponAtDetection(
            visibleThreat,
            commanderPresent,
            anchor,
            EstimateThreat(visibleThreat).Likely,
            near);
        // Supplying, reacting to a visible attack, pack guarding and director walking are tried in
        // this order before any posture assessment. Any one of them can end the tick.
        if (SupplyBeforeDefense(visibleThreat)) return true;
        if (RespondToVisibleAttack(dt, visibleThreat)) return true;
        if (PackGuardStep()) return true;
        if (DirectorWalkStep(dt, visibleThreat)) return true;
        Core.CombatPostureDecision posture = AssessCombat(
            visibleThreat, near, anchor, out Core.ThreatEstimate fightEstimate);
        RecordPosture(posture, fightEstimate, visibleThreat, false);
        if (CombatSupplyTick(visibleThreat)) return true;
        // The disengage decision is taken before the crowd count, which is first adjusted by raid
        // and then by anchor rules.
        bool disengage = DisengageStep(visibleThreat, posture);
        int crowd = RaidCrowd(CrowdEnemies());
        crowd = AnchoredCrowd(crowd);
        // Retreat is considered when any one signal fires: the policy rule on health, stamina,
        // crowd and personality reserves, a known hit or worst-case hit that threatens the
        // remaining health, an unsafe environment, a Retreat posture, a hunt retreat request, or
        // the disengage step.
        if (Core.RuntimePolicyRules.ShouldRetreat(
                body.GetHealthPercentage(), body.Stamina,
                body.GetMaxStamina(), crowd,
                SupplyFlee(personality.RetreatHealthFraction, crowd),
                personality.CombatStaminaReserveFraction) ||
            KnownHitThreatensRemainingHealth(visibleThreat) ||
            needs.UnsafeEnvironment || posture.Posture == Core.CombatPosture.Retreat ||
            HuntPermits.RetreatRequested(body) || WorstHitKillsHere(visibleThreat) || disengage)
        {
            // A group anchor can replace the retreat. If EscapeVisibleThreat returns false, the
            // tick continues into the outside-zone checks below.
            if (GroupAnchorInsteadOfRetreat(dt, posture, disengage, near)) return true;
            if (EscapeVisibleThreat(dt, visibleThreat, RetreatStatus(posture, fightEstimate)))
                return true;
        }
        // The outside-zone response applies only to a defense threat. It weighs whether the threat
        // may be attacked (or is a melee-first boss), whether it attacked recently, whether it
        // targets this body, and whether it attacks at range.
        var outside = defenseThreat == null ? Core.RuntimePolicyRules.OutsideZoneResponse.None :
            Core.RuntimePolicyRules.RespondOutsideAttackZone(
                CanAttackObserved(defenseThreat, near, anchor) || MeleeFirstBoss(defenseThreat),
                IsRecentAttacker(defenseThreat),
                defenseThreat.GetBaseAI()?.GetTargetCreature() == body,
                UsesRangedAttack(defenseThreat));
        if (outside == Core.RuntimePolicyRules.OutsideZoneResponse.Escape)
        {
            EscapeVisibleThreat(dt, defenseThreat,
                PluginText.T("ai.retreating_from_a_ranged_attacker_outside_the"));
            return true;
        }
        if (outside == Core.RuntimePolicyRules.OutsideZoneResponse.Hold)
        {
            body.StopCombat();
            StopMoving();
            evading = false;
            LookTowards(defenseThreat.transform.position - transform.position);
            body.Status = PluginText.T("ai.holding_position_facing_the_threat_outside_the");
            return true;
        }
        // Reaching here with no attack target means the visible threat is a defense threat that
        // may not be attacked.
        if (enemy == null)
        {
            body.StopCombat();
            StopMoving();
            body.NoteShot("the threat is not an attack target");
            body.Status = PluginText.T("ai.a_visible_threat_to_the_companion_is_outside_the");
            return true;
        }
        bool huntedFoe = HuntPermits.Allows(body, enemy);
        // When the gear actually changes, the attack timer is raised to at least the gear attack
        // delay, so a swing does not start before the new gear is ready.
        if (body.AdjustGear(Core.GearSituation.Combat, enemy,
                observedEnemies, huntedFoe || RaidDefends(enemy, near) ||
                Core.RuntimePolicyRules.MayApproachTarget(body.Mode == CompanionMode.Stay,
                    commanderPresent, GuardNoChase(),
                    Vector3.Distance(enemy.transform.position, anchor)),
                UsesRangedAttack(enemy), fightEstimate.Likely, out string gear, huntedFoe))
        {
            Journal("gear", gear);
            attack = Mathf.Max(attack, body.GearAttackDelay);
        }
        ItemDrop.ItemData weapon = body.GetCurrentWeapon();
        Attack attackData = weapon?.m_shared.m_attack;
        // A weapon without attack data cannot fight, so the companion stands still and reports it.
        if (attackData == null)
        {
            body.StopCombat();
            StopMoving();
            body.NoteShot("no usable weapon in hand");
            body.Status = PluginText.T("ai.no_suitable_weapon_for_defense");
            return true;
        }
        float distance = Vector3.Distance(transform.position, enemy.transform.position);
        bool bowAttack = attackData.m_attackType == Attack.AttackType.Projectile;
        // Bows keep 19 m from a hunted foe and 12 m otherwise, before any KeepRangeShotRange
        // adjustment. Melee uses attack range plus enemy radius, clamped to 1.2–3.5 m. For
        // example, range 2.2 with radius 0.5 gives 2.7, and range 3 with radius 1 is capped at
        // 3.5.
        float keepRange = bowAttack
            ? huntedFoe ? 19f : 12f
            : Mathf.Clamp(attackData.m_attackRange + enemy.GetRadius(),
                1.2f, 3.5f);
        if (bowAttack && !huntedFoe) keepRange = KeepRangeShotRange(enemy, keepRange);
        // Only a hunted foe with a bow uses the hunt reach rule, which depends on whether the bow
        // is drawing and an attack is running. Every other case shoots or swings at keepRange.
        float shootRange = huntedFoe && bowAttack
            ? Core.HuntShotRules.ReachFor(body.CombatDrawing, body.InAttack())
            : keepRange;
        // Hunted bow targets are aimed with HuntAimDirection. Every other case faces the enemy
        // directly.
        LookTowards(huntedFoe && bowAttack
            ? HuntAimDirection(enemy, weapon, distance)
            : enemy.transform.position - transform.position);
        bool overheadInReach = !bowAttack && body.OverheadReaches(enemy);
        // Bow reach is a plain distance check. Melee reach goes through ReachHysteresis, and the
        // previously held reach only counts when it belonged to this same enemy, so switching
        // targets starts fresh.
        bool inGunRange = bowAttack
            ? distance <= shootRange
            : Core.ReachHysteresis.InReach(
                  reachHeldOn == enemy && reachHeld, distance, shootRange);
        // The reach result is stored for the hysteresis on the next tick.
        reachHeldOn = enemy; reachHeld = inGunRange;
        guardTally.Reach(inGunRange || overheadInReach, Time.time);
        if (!inGunRange && !overheadInReach)
        {
            // A melee swing already in progress gets StopCombatDraw instead of StopCombat. Bows
            // and idle melee stop combat entirely.
            if (bowAttack || !body.InAttack()) body.StopCombat();
            else body.StopCombatDraw();
            // If no hunt permit, raid defense or approach rule lets the companion move toward the
            // target, it holds its position.
            if (!HuntPermits.Allows(body, enemy) && !RaidDefends(enemy, near) &&
                !Core.RuntimePolicyRules.MayApproachTarget(body.Mode == CompanionMode.Stay,
                    commanderPresent, GuardNoChase(), Vector3.Distance(enemy.transform.position, anchor)))
            {
                StopMoving();
                body.NoteShot(
                    "holding: this threat may not be approached");
                body.Status =
                    PluginText.T("ai.holding_position_the_threat_is_out_of_weapon");
                return true;
            }
            if (!bowAttack)
            {
                // counterRange is a quarter of the distance that remains beyond 85% of keepRange,
                // and never negative. For example, distance 6 with keepRange 2.7 gives (6 − 2.295)
                // / 4 ≈ 0.93.
                float counterRange = Mathf.Max(0f, distance - keepRange * 0.85f) /
                                     4f;
                Core.CombatPostureDecision approach = AssessCombat(
                    enemy, near, anchor, out fightEstimate, counterRange);
                // The approach is gated only when the posture is Counter and neither a punish
                // close-in nor a playbook gap closer justifies moving in. The latch then filters
                // this result with a 0.35 s parameter.
                bool approachGated = approach.Posture ==
                    Core.CombatPosture.Counter &&
                    !PunishCloseIn(enemy, counterRange) &&
                    !PlaybookGapCloserCloseIn(enemy, distance);
                approachGated = closeInLatch.Apply(
                    approachGated, Time.time, 0.35f);
                if (approachGated)
                {
                    // A negative counterSince means no counter is running. The timer starts on the
                    // first gated tick for this enemy and is kept on later ticks.
                    if (counterTarget != enemy || counterSince < 0f)
                    {
                        counterTarget = enemy; counterSince = Time.time;
                    }
                    StopMoving();
                    RecordPosture(approach, fightEstimate, enemy, true);
                    body.NoteShot("not closing in: counter posture");
                    body.Status = PluginText.F(
                        "ai.not_closing_in",
                        CounterStatus(approach, fightEstimate, enemy));
                    return true;
                }
            }
            // Giving up clears `enemy`, so the next tick selects its targets again. Hunted foes
            // are never given up here.
            if (!huntedFoe && ChaseGivesUp(
                    enemy, distance, near))
            {
                StopMoving();
                enemy = null;
                body.NoteShot("chase given up");
                body.Status = PluginText.T("ai.giving_up_the_chase_the_target_does_not_let_me");
                return true;
            }
            if (!bowAttack && !huntedFoe && PlaybookHolds(enemy))
            {
                StopMoving();
                body.NoteShot("holding: the playbook says do not chase this creature");
                body.Status = PluginText.T("ai.not_chasing_this_creature_waiting_for_it_to_fly");
                return true;
            }
            if (!huntedFoe && GroupChaseHolds(enemy, near)) return true;
            body.NoteShot("walking into range");
            body.Status = PluginText.T("ai.closing_in_on_the_visible_threat_within_the");
            // Bows and hunted foes walk toward the last seen enemy position, while melee uses the
            // playbook approach point. Both stop at 85% of keepRange, for example about 10.2 m for
            // a 12 m bow range.
            Go(dt, bowAttack || huntedFoe ? lastSeenEnemy :
                PlaybookApproach(enemy, lastSeenEnemy, keepRange, distance),
                keepRange * 0.85f, false, null, false, Core.GaitGoal.Task, true);
            return true;
        }
        // From here the target is in reach.
        if (bowAttack && StanceKeepDistance(dt, enemy, distance, true))
            return true;
        if (!bowAttack && GroupAnchorStep(dt, near)) return true;
        StopMoving();
        moving = false;
        body.SetDefending(false);
        if (!bowAttack)
        {
            // The posture is assessed again at swing distance. A Counter posture waits in place
            // instead of swinging, keeping or starting the counter timer.
            Core.CombatPostureDecision swingPosture = AssessCombat(
                enemy, near, anchor, out fightEstimate);
            if (swingPosture.Posture == Altarex.Valheim.LivingCompanion.Core.CombatPosture.Counter)
            {
                if (counterTarget != enemy || counterSince < 0f)
                {
                    counterTarget = enemy; counterSince = Time.time;
                }
                RecordPosture(swingPosture, fightEstimate, enemy, false);
                body.Status = CounterStatus(swingPosture, fightEstimate, enemy);
                return true;
            }
            // Counter tracking is kept only while the risk is Costly, the swing does not fit, the
            // target is unchanged and at most 12 s have passed since the counter began. Any other
            // case clears it.
            if (swingPosture.Risk != Core.SurvivalRisk.Costly ||
                swingPosture.SwingFits || counterTarget != enemy ||
                Time.time - counterSince > 12f)
            {
                counterSince = -1f;
                counterTarget = null;
            }
        }
        else { counterSince = -1f; counterTarget = null; }
        if (!bowAttack && !GroupHoldsAnchor())
        {
            StartFlankStep(near);
        }
        if (SideStepForSwing(dt)) return true;
        // A swing is tried when the attack timer has run out or a native combat chain is ready to
        // continue.
        if (attack <= 0f || body.NativeCombatChainReady)
        {
            if (!bowAttack && BossRollReserveHolds(enemy))
            {
                body.NoteShot("holding the swing: the boss's window holds no whole swing");
                body.Status = PluginText.T("ai.not_swinging_the_strike_will_not_fit_before_the");
                return true;
            }
            // The overhead attack, if any, is checked for a friend in its arc separately from the
            // main weapon's attack.
            var streaker = body.OverheadAttack();
            bool blockedByFriend = FriendlyInSwingArc(enemy, attackData);
            bool blockedByOverhead = streaker != null &&
                                     FriendlyInSwingArc(enemy, streaker);
            // Aggression means the enemy attacked recently or currently targets this body. Only
            // then can KeepDodgeReserve ask for defensive support.
            bool drivenByAggression = IsRecentAttacker(enemy) ||
                                      enemy.GetBaseAI()?.GetTargetCreature() == body;
            bool defensiveSupport = drivenByAggression &&
                                    KeepDodgeReserve(enemy);
            if (body.TryCombatAttack(enemy, dt, out string attackStatus,
                    drivenByAggression, blockedByFriend, blockedByOverhead,
                    defensiveSupport))
            {
                // A started swing sets the next attempt 0.5 s away and clears the wait for a
                // friend in the way.
                attack = 0.5f;
                friendWaitSince = -1f;
                guardTally.Swing(Time.time);
                Journal("attack", "own native swing started; chain=" +
                    body.NativeCombatChainReady + "; posture=" + lastPosture +
                    "; attackedRecently=" +
                    strikes.HasAttackedRecently(enemy.GetInstanceID(), Time.time) +
                    "; eta=" + F2(strikes.StrikeEta(
                        enemy.GetInstanceID(), Time.time, AttackInterval(enemy))) +
                    "; dist=" + F1(Vector3.Distance(transform.position,
                        enemy.transform.position)) + "; " + OwnState());
            }
            body.Status = attackStatus;
            if (body.SwingBlockedByFriend)
            {
                // An ally in the line of the strike gets a second, then we step clear.
                if (friendWaitSince < 0f) friendWaitSince = Time.time;
                // Once the 1 s wait is over, StartSideStep is tried on each tick until it succeeds
                // or the arc is clear. Clearing it resets the wait to −1.
                if (Time.time - friendWaitSince >= 1f &&
                    StartSideStep(enemy))
                {
                    body.Status = PluginText.T("ai.an_ally_is_in_the_line_of_the_strike_stepping");
                    return true;
                }
            }
            else
            {
                friendWaitSince = -1f;
                // A stamina verdict of Retreat from the last swing turns straight into an escape.
                if (body.LastSwingStamina ==
                    Core.RuntimePolicyRules.AttackStaminaVerdict.Retreat)
                {
                    EscapeVisibleThreat(dt, enemy, attackStatus);
                    return true;
                }
            }
        }
        else if (attack > 0f && !body.NativeCombatChainReady)
        {
            body.NoteShot("waiting for the attack interval");
        }
        return true;
    }
    // From here on no threat is visible.
    if (UnseenAttackerStep(dt)) return true;
    if (GuardRunStep(dt, near)) return true;
    if (RaidDefenseStep(dt, near)) return true;
    if (HuntPermits.AnyActive(body))
    {
        body.NoteShot(HuntedNotSelectedNote());
        HuntUnseenJournal();
    }
    // After a threat leaves sight, the companion stays alert facing its last known position for as
    // long as StayVigilant allows. That rule weighs whether the threat is still alive, how long
    // ago it was seen and how far the companion is from that spot.
    if (vigilantThreat != null && Core.ThreatMemoryRules.StayVigilant(
            vigilantSelf, !vigilantThreat.IsDead(), Time.time - vigilantSeenAt,
            Vector3.Distance(transform.position, vigilantPosition)))
    {
        SuspendTasks(PluginText.T("ai.threat_out_of_sight"));
        body.StopCombat();
        StopMoving();
        body.Survival.SetResting(false);
        LookTowards(vigilantPosition - transform.position);
        body.Status = PluginText.F("ai.the_threat_left_my_sight_s_ago_staying_alert_and",
            (Time.time - vigilantSeenAt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }
    // Once vigilance ends, all combat and reaction tracking is cleared so that stale values cannot
    // influence the next fight.
    vigilantThreat = null;
    counterSince = -1f;
    counterTarget = null;
    GuardFightTick(false);
    reactingTo = null; reactingAttack = null;
    reactionDodgeDeferred = reactionDodgeAttempted = false;
    incomingAttackSince = -1f;
    // Gear returns to work equipment while a task owns the hands and to safe equipment otherwise.
    if (body.AdjustGear(
            body.TaskOwnsHands ? Core.GearSituation.Work : Core.GearSituation.Safe,
            null, 0, true, false, 0f, out string gearNote))
    {
        Journal("gear", gearNote);
    }
    if (AmmoRecoveryTick(dt, near)) return true;
    if (body.Mode == CompanionMode.Follow && PortalDriveTick(dt)) return true;
    // Without a present commander, the companion tries a far catch-up, then campaign and daily
    // routine without a commander. Otherwise it suspends tasks and rests if the needs allow it.
    if (!commanderPresent)
    {
        if (FarFollowCatchUp(commander))
        {
            return true;
        }
        if (TryCampaign(dt, null)) return true;
        if (TryDailyRoutine(dt, null)) return true;
        SuspendTasks(PluginText.T("ai.commander_not_near"));
        body.StopCombat();
        StopMoving();
        body.Survival.SetResting(needs.CanRest);
        body.Status = commander == null
            ? PluginText.T("ai.waiting_for_my_partner_to_return_local_self")
            : commander.IsDead()
                ? PluginText.T("ai.my_partner_has_died_the_task_is_paused_local")
                : PluginText.T("ai.partner_too_far");
        AppendPortalStatus();
        return true;
    }
    // From here `near` is the commander and is never null, which the follow code at the end relies
    // on.
    body.StopCombatDraw();
    body.SetDefending(false);
    // The conversation hold is skipped in an unsafe environment, and chest sorting is paused while
    // it lasts.
    if (!needs.UnsafeEnvironment && HoldForConversation(near))
    {
        GetComponent<CompanionChestSort>()?.Hold();
        return true;
    }
    if (body.Mode == CompanionMode.Follow && ShipOverboardEarly(dt, near)) return true;
    if (body.Mode == CompanionMode.Follow && MvEarly(dt, near)) return true;
    if (TryActiveWorldDrive(dt, near)) return true;
    if (TryCampaign(dt, near)) return true;
    // Each task component follows the same contract: Drive reports whether it is active, plus a
    // destination, stop distance, status and whether to walk. Its navigation reset is consumed on
    // every tick, active or not, so pending path-failure state is cleared promptly.
    CompanionGoalLoop goalLoop = cGoalLoop != null ? cGoalLoop : (cGoalLoop = GetComponent<CompanionGoalLoop>());
    if (goalLoop != null)
    {
        bool goalActive = goalLoop.Drive(dt, needs, out Vector3 goalPosition, out float goalStopDistance,
            out string goalStatus, out bool goalWalk, out CompanionMode? goalGaitMode);
        if (goalLoop.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            navigationFailureReported = recoveryActive = moving = false;
        }
        if (goalActive)
        {
            body.Status = goalStatus;
            if (goalWalk)
            {
                Go(dt, goalPosition, goalStopDistance, true, goalGaitMode,
                    false, Core.GaitGoal.Task);
            }
            else StopMoving();
            return true;
        }
    }
    CompanionHaul haul = cHaul != null ? cHaul : (cHaul = GetComponent<CompanionHaul>());
    if (haul != null)
    {
        // Hauling ranks below the goal loop and above farming, terraforming and dowsing, because
        // of the order of these blocks.
        bool haulActive = haul.Drive(dt, needs, out Vector3 haulPosition,
            out float haulStop, out string haulStatus, out bool haulWalk,
            out CompanionMode? haulGaitMode);
        if (haul.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            navigationFailureReported = recoveryActive = moving = false;
        }
        if (haulActive)
        {
            body.Status = haulStatus;
            if (haulWalk)
            {
                Go(dt, haulPosition, haulStop, true, haulGaitMode, false,
                    Core.GaitGoal.Task);
            }
            else StopMoving();
            return true;
        }
    }
    CompanionFarm farm = cFarm != null ? cFarm : (cFarm = GetComponent<CompanionFarm>());
    if (farm != null)
    {
        bool farmActive = farm.Drive(dt, needs, out Vector3 farmPosition,
            out float farmStop, out string farmStatus, out bool farmWalk);
        if (farm.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            navigationFailureReported = recoveryActive = moving = false;
        }
        if (farmActive)
        {
            body.Status = farmStatus;
            if (farmWalk) Go(dt, farmPosition, farmStop, true);
            else StopMoving();
            return true;
        }
    }
    CompanionTerraform terraform = cTerraform != null ? cTerraform :
                                  (cTerraform = GetComponent<CompanionTerraform>());
    if (terraform != null)
    {
        bool terraformActive = terraform.Drive(dt, needs, out Vector3 terraformPosition,
            out float terraformStop, out string terraformStatus, out bool terraformWalk);
        if (terraform.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            navigationFailureReported = recoveryActive = moving = false;
        }
        if (terraformActive)
        {
            body.Status = terraformStatus;
            if (terraformWalk)
                Go(dt, terraformPosition, terraformStop, true);
            else StopMoving();
            return true;
        }
    }
    CompanionSilverDowsing dowsing = cDowsing != null ? cDowsing :
                                    (cDowsing = GetComponent<CompanionSilverDowsing>());
    if (dowsing != null)
    {
        bool dowseActive = dowsing.Drive(dt, needs, out Vector3 dowsePosition,
            out float dowseStop, out string dowseStatus, out bool dowseWalk,
            out float dowseMaximumMeters);
        if (dowsing.TakeNavigationReset())
        {
            pathFailures = 0;
            retryDelay = 0f;
            navigationFailureReported = recoveryActive = moving = false;
        }
        if (dowseActive)
        {
            body.Status = dowseStatus;
            if (dowseWalk)
            {
                Go(dt, dowsePosition, dowseStop, true);
                // When dowsing caps the speed, the companion walks once its speed scaled by the
                // equipment modifier exceeds the cap plus 0.25. For example, speed 7 with modifier
                // −0.1 gives 6.3, which is above 5.25 for a 5 m cap.
                if (dowseMaximumMeters > 0f &&
                    body.m_speed * (1f + body.GetEquipmentMovementModifier()) >
                        dowseMaximumMeters + 0.25f)
                {
                    body.SetWalk(true);
                }
            }
            else StopMoving();
            return true;
        }
    }
    if (TryFishingOrder(dt, needs)) return true;
    // Overload halts the companion only when FollowWorkGate says so for the current mode.
    if (needs.RequiresUnloading && !needs.UnsafeEnvironment &&
        Core.FollowWorkGate.OverloadHaltsCompanion(body.Mode == CompanionMode.Follow))
    {
        body.StopCombat();
        body.Survival.SetResting(false);
        body.Status = needs.Reason;
        var jobs = GetComponent<CompanionEconomy>();
        // An Economy companion that is already depositing keeps walking to the drop-off while
        // overloaded, but only as long as it has stamina to spend.
        if (body.Mode == CompanionMode.Economy && jobs != null &&
            jobs.ActiveTask?.Kind == Core.EconomyTaskKind.Deposit)
        {
            jobs.ResumeAfterInterruption();
            if (jobs.Evaluate(dt, out Vector3 depositPosition, out string depositStatus))
            {
                if (body.HaveStamina())
                {
                    body.Status = PluginText.F("ai.spending_real_stamina_while_overloaded", depositStatus);
                    Go(dt, depositPosition, jobs.InteractionStopDistance, true);
                }
                else
                {
                    StopMoving();
                    body.Status = PluginText.T("ai.overloaded_and_out_of_stamina_open_me_e_and_take");
                }
            }
            else
            {
                StopMoving();
                body.Status = depositStatus;
            }
        }
        else
        {
            SuspendTasks(needs.Reason);
            StopMoving();
            // The help request is appended to needs.Reason, which was set as the status above.
            body.Status += PluginText.T("ai.i_need_a_permitted_delivery_or_manual_help");
        }
        return true;
    }
    if (TryDailyRoutine(dt, near)) return true;
    // When recovery has reached its qualification in a safe environment it completes, and needs is
    // refreshed so that the checks below see the new state.
    if (body.Survival.RecoveryInProgress && body.Survival.ReachedQualification && !needs.UnsafeEnvironment)
    {
        body.Survival.CompleteRecovery();
        needs = body.Survival.Needs;
    }
    Core.RecoveryWaitDecision recoveryWait = Core.RecoveryWaitDecision.NotWaiting;
    // The recovery wait is watched only while recovery is required or running. Otherwise the wait
    // is ended so that a later recovery starts with a fresh timer.
    if (needs.RequiresRecovery || body.Survival.RecoveryInProgress)
    {
        recoveryWait = body.Survival.ObserveRecoveryWait(
            Time.time, in needs, recoveryAnchorKnown);
        if (recoveryWait == Core.RecoveryWaitDecision.ReleaseToWork)
        {
            needs = body.Survival.Needs;
        }
    }
    else body.Survival.EndRecoveryWait();
    // A critically stuck recovery is released in Follow, Stay and Guard at any health. Other modes
    // need at least 20% health, so an Economy companion at 15% keeps trying to recover.
    bool criticalStuckRelease =
        recoveryWait == Core.RecoveryWaitDecision.CriticalStuck &&
        (body.GetHealthPercentage() >= 0.2f ||
         body.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Stay ||
         body.Mode == CompanionMode.Guard);
    if (criticalStuckRelease)
    {
        body.Survival.CancelRecovery();
        body.StopCombat();
        // The stuck message is spoken once and allowed again only after recovery is no longer
        // required.
        if (!recoveryStuckSaid)
        {
            recoveryStuckSaid = true;
            RecoveryStuckSayOnce();
        }
    }
    else if (!needs.RequiresRecovery) recoveryStuckSaid = false;
    bool reasoning = false;
    // When the shelter rules only advise shelter, `reasoning` lets the companion keep going and
    // mention it in its status, unless it is freezing.
    if (!body.Survival.RecoveryExplicit &&
        Core.FollowShelterRules.Advisory(
        ShelterAdvisoryMode(body.Mode),
        needs, body.Survival.Environment, body.Survival.RecoveryInProgress,
        body.IsSwimming() || body.InWater(), body.IsEncumbered(),
        body.GetHealth(), body.GetMaxHealth(), body.Stamina, body.GetMaxStamina()))
    {
        reasoning =
            !body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing);
    }
    if (reasoning && body.Survival.RecoveryInProgress)
    {
        body.Survival.CancelRecovery();
    }
    // Forage and Collect keep gathering through shelter needs when the local weather allows it,
    // unless the recovery was requested explicitly.
    bool staysAndGathers = (body.Mode == CompanionMode.Forage ||
                            body.Mode == CompanionMode.Collect) &&
                           !body.Survival.RecoveryExplicit &&
                           (needs.RequiresShelter ||
                            body.Survival.RecoveryInProgress) &&
                           AllowsNearbyForageWeather(transform.position);
    if (staysAndGathers && body.Survival.RecoveryInProgress)
    {
        body.Survival.CancelRecovery();
    }
    bool leaveWaterPanic = criticalStuckRelease &&
        Core.FollowShelterRules.LeaveWaterFirst(
            body.IsSwimming(), body.InWater(), body.IsOnGround());
    // An unsafe environment or the leave-water panic always forces recovery. Otherwise a critical
    // stuck release suppresses it, a required recovery forces it, and a shelter need or running
    // recovery forces it only when no advisory, gathering or swim order exempts it.
    bool mustRecover = needs.UnsafeEnvironment || leaveWaterPanic ||
        (!criticalStuckRelease &&
        (needs.RequiresRecovery ||
         (!reasoning && !staysAndGathers && !MvOrderSwimSkipsShelter(needs) &&
         (needs.RequiresShelter || body.Survival.RecoveryInProgress))));
    if (mustRecover)
    {
        SuspendTasks(needs.Reason);
        body.StopCombat();
        body.Status = needs.Reason;
        // Water and hazard escapes take precedence over shelter and resting.
        if (needs.PrimaryNeed ==
                Core.SurvivalNeed.EscapeWater ||
            needs.PrimaryNeed ==
                Core.SurvivalNeed.EscapeHazard)
        {
            body.Survival.SetResting(false);
            // Lava, a fire area or smoke confirms that the hazard is still around the companion.
            bool escapeFamily =
                (ZoneSystem.instance != null &&
                 ZoneSystem.instance.IsLava(transform.position, false)) ||
                EffectArea.IsPointInsideArea(
                    transform.position, EffectArea.Type.Fire, 0f) ||
                body.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectSmoked) ==
                    true;
            if (needs.PrimaryNeed == Core.SurvivalNeed.EscapeHazard)
            {
                // When no fire, lava or smoke is found, or the escape point was already reached,
                // the companion waits for the effect to wear off instead of moving on.
                if (!escapeFamily || reachedHazardEscape)
                {
                    StopMoving();
                    body.Status += PluginText.T("ai.out_of_the_fire_and_smoke_waiting_for_the_effect");
                    return true;
                }
            }
            // Escaping water allows swimming paths. Escaping a hazard avoids them.
            m_pathAgentType = needs.PrimaryNeed ==
                Core.SurvivalNeed.EscapeWater
                    ? Pathfinding.AgentType.Humanoid
                    : Pathfinding.AgentType.HumanoidNoSwim;
            if (TrySafePoint(out Vector3 safe))
            {
                // Arriving within 1 m of the safe point marks the hazard escape as reached. The
                // flag is cleared once recovery is no longer needed.
                if (Vector3.Distance(transform.position, safe) <= 1f &&
                    needs.PrimaryNeed == Core.SurvivalNeed.EscapeHazard)
                {
                    reachedHazardEscape = true;
                }
                Go(dt, safe, 1f);
            }
            else
            {
                StopMoving();
                body.Status += PluginText.T("ai.i_see_no_safe_place_nearby");
            }
            return true;
        }
        // Leaving water comes before looking for shelter or resting.
        if (Core.FollowShelterRules.LeaveWaterFirst(
                body.IsSwimming(), body.InWater(), body.IsOnGround()))
        {
            body.Survival.SetResting(false);
            m_pathAgentType = Pathfinding.AgentType.Humanoid;
            if (TrySafePoint(out Vector3 shore))
            {
                Go(dt, shore, 1f);
                body.Status += PluginText.T("ai.swimming_to_the_nearest_shore");
            }
            else
            {
                StopMoving();
                body.Status += PluginText.T("ai.i_see_no_shore_nearby");
            }
            return true;
        }
        m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
        activityRecoveryHold = true;
        if (GoToRecoveryAnchor(dt)) return true;
        // A stored home point is used for shelter only when it lies within the range checked
        // below.
        if (needs.RequiresShelter && m_nview.GetZDO().GetBool("lc_has_home", false))
        {
            Vector3 home = m_nview.GetZDO().GetVec3("lc_home", transform.position);
            // The home is only walked to when it is more than 2 m away and within 60 m.
            if (Vector3.Distance(transform.position, home) > 2f &&
                Vector3.Distance(transform.position, home) <= 60f)
            {
                body.Survival.SetResting(false);
                body.Status += PluginText.T("ai.returning_to_the_known_home_point");
                // When MvReturnWaypoint provides an intermediate waypoint, the companion walks
                // there first instead of straight home.
                Go(dt, MvReturnWaypoint(home, out Vector3 waypoint) ? waypoint : home,
                    1.5f);
                return true;
            }
        }
        StopMoving();
        moving = false;
        // Resting is allowed only when needs permit it. Otherwise the companion simply stands and
        // reports that it has no warm shelter.
        body.Survival.SetResting(needs.CanRest);
        if (needs.RequiresShelter && !needs.CanRest)
        {
            body.Status += PluginText.T("ai.i_see_no_warm_shelter_nearby");
        }
        return true;
    }
    // From here recovery is not forced, so the escape marker, the no-swim path type and resting
    // are reset.
    reachedHazardEscape = false;
    m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
    body.Survival.SetResting(false);
    if (HoldForConversation(near))
    {
        GetComponent<CompanionChestSort>()?.Hold();
        return true;
    }
    ResumeSafetyTasks();
    if (TryRoleReturn(dt, near)) return true;
    var cooking = GetComponent<CompanionCooking>();
    AutoWorkYieldOwned();
    if (cooking != null)
    {
        // Cooking is told whether a threat or an unsafe environment is present, and it can keep or
        // give up the tick on that basis.
        if (cooking.DriveExplicit(dt, observedEnemies > 0 || needs.UnsafeEnvironment,
                CookingEngaged(), out bool cookingWalk, out Vector3 cookingTarget,
                out float cookingStop, out string cookingStatus))
        {
            body.Status = cookingStatus;
            if (cookingWalk) Go(dt, cookingTarget, cookingStop, true);
            else StopMoving();
            return true;
        }
    }
    if (TradeStep(dt)) return true;
    if (TradeTripStep(dt)) return true;
    if (TryRepairErrand(dt)) return true;
    if (TryStructureCareWalk(dt)) return true;
    var brewer = GetComponent<CompanionBrewing>();
    if (brewer != null)
    {
        if (brewer.DriveSpoken(dt, observedEnemies > 0 || needs.UnsafeEnvironment,
                out Core.CampaignPoint brewPoint, out float brewStop,
                out bool brewWalk))
        {
            // The walk decision comes from WantsWalk, while the destination and stop distance come
            // from DriveSpoken, and the companion moves in Economy gait mode.
            if (brewer.WantsWalk(out Core.CampaignPoint cookPoint,
                    out float cookStop, out bool cookSprint))
            {
                Go(dt, new Vector3(brewPoint.X, brewPoint.Y, brewPoint.Z), brewStop, true,
                    CompanionMode.Economy, false, Core.GaitGoal.Task);
            }
            else StopMoving();
            return true;
        }
    }
    // Charcoal ticks unconditionally. The errands after it run in a fixed priority order, and the
    // first one that acts ends the tick.
    TickCharcoal(dt);
    if (TrySmelterErrand(dt)) return true;
    if (TryBaseKeepingErrand(dt)) return true;
    if (TryChestSort(dt, needs)) return true;
    if (TryBaseErrands(dt, needs)) return true;
    if (TryStationErrand(dt)) return true;
    if (TryHusbandryErrand(dt)) return true;
    if (TryCampErrand(dt)) return true;
    if (TryAutonomousWork(dt, near)) return true;
    // Build and Scout stop when perception was limited by too many objects.
    if (perceptionLimited && (body.Mode == CompanionMode.Build ||
                              body.Mode == CompanionMode.Scout))
    {
        StopMoving();
        body.Status = PluginText.T("ai.too_many_objects_nearby_for_the_limited_view_the");
        return true;
    }
    if (body.Mode == CompanionMode.Stay)
    {
        if (TrySeatWait(dt, near)) return true;
        if (WalkBackToPost(dt)) return true;
        if (AllyYieldStep(dt, near, true)) return true;
        StopMoving();
        body.Status = PluginText.F("ai.standing_self_defense_allowed", body.RoleStatusSuffix);
        return true;
    }
    // In Guard mode, ally yielding is considered only within 1.5 m of the anchor or while a yield
    // is already running. Otherwise the companion walks back to within 1 m of the anchor.
    if (body.Mode == CompanionMode.Guard)
    {
        if (AllyYieldActive || Vector3.Distance(transform.position,
                m_nview.GetZDO().GetVec3("lc_anchor", transform.position)) <= 1.5f)
        {
            if (AllyYieldStep(dt, near, false)) return true;
        }
        body.Status = PluginText.T("ai.guarding_the_place");
        Go(dt, m_nview.GetZDO().GetVec3("lc_anchor", transform.position), 1f);
        return true;
    }
    if (body.Mode == CompanionMode.Forage)
    {
        var worker = GetComponent<CompanionForaging>();
        string workStatus = PluginText.T("ai.gathering_is_unavailable_right_now");
        if (worker != null &&
            worker.Evaluate(dt, out Vector3 workTarget, out workStatus))
        {
            body.Status = worker.YieldBoard.Decorate(workStatus);
            Go(dt, workTarget, 1.5f, true);
        }
        else
        {
            // When foraging found nothing and took no action this evaluation, a stored harvest
            // plan for the requested command is handed to the harvesting sweep as a fallback.
            if (worker != null && !worker.PerformedActionThisEvaluation &&
                body.TryReadHarvestPlan(
                    m_nview.GetZDO().GetLong("lc_forage_requested_command"),
                    out Core.ForageHarvestPlan orderPlan, out _) &&
                orderPlan != null)
            {
                var sweep = GetComponent<CompanionHarvesting>();
                if (sweep != null &&
                    sweep.Evaluate(dt, out Vector3 sweepTarget, out workStatus))
                {
                    body.Status = worker.YieldBoard.Decorate(workStatus);
                    Go(dt, sweepTarget, sweep.InteractionStopDistance, true,
                        null,
                        Vector3.Distance(transform.position, sweepTarget) > 3f,
                        Core.GaitGoal.Task);
                    return true;
                }
            }
            StopMoving();
            body.Status = worker == null
                ? PluginText.T("ai.gathering_is_unavailable_right_now")
                : workStatus;
        }
        return true;
    }
    if (body.Mode == CompanionMode.Economy)
    {
        var economy = GetComponent<CompanionEconomy>();
        economy?.ResumeAfterInterruption();
        string economyStatus = PluginText.T("ai.supplies_are_unavailable_right_now");
        if (economy != null &&
            economy.Evaluate(dt, out Vector3 economyTarget, out economyStatus))
        {
            body.Status = economyStatus;
            Go(dt, economyTarget, economy.InteractionStopDistance, true);
        }
        else
        {
            StopMoving();
            body.Status = economyStatus;
        }
        return true;
    }
    if (body.Mode == CompanionMode.Build)
    {
        var building = GetComponent<CompanionBuilding>();
        building?.ResumeAfterInterruption();
        string buildStatus = PluginText.T("ai.building_is_unavailable_right_now");
        if (building != null &&
            building.Evaluate(dt, out Vector3 buildTarget, out buildStatus))
        {
            body.Status = buildStatus;
            // BuilderStepOut can take over movement both while building is active and while it is
            // not.
            if (!BuilderStepOut(building))
                Go(dt, buildTarget, 0.5f, true);
        }
        else if (building != null && BuilderStepOut(building))
        {
            body.Status = buildStatus;
        }
        else
        {
            StopMoving();
            body.Status = buildStatus;
        }
        return true;
    }
    if (body.Mode == CompanionMode.Scout)
    {
        var scout = GetComponent<CompanionScout>();
        scout?.ResumeAfterInterruption();
        string scoutStatus = PluginText.T("ai.scouting_is_unavailable_right_now");
        if (scout != null &&
            scout.Evaluate(dt, out Vector3 scoutTarget, out scoutStatus))
        {
            body.Status = scoutStatus;
            Go(dt, scoutTarget, 1.5f, true);
        }
        else
        {
            StopMoving();
            body.Status = scoutStatus;
        }
        return true;
    }
    if (body.Mode == CompanionMode.Collect)
    {
        // Earlier pickups wait for their receipt before any new item is touched.
        if (m_nview.GetZDO().GetByteArray("lc_collect_receipt_v1", null) != null)
        {
            StopMoving();
            body.Status = PluginText.T("ai.i_kept_what_i_picked_up_waiting_until_i_record");
            return true;
        }
        // Loose items are looked for at most every 0.4 s, and only while no item is being tracked.
        collectThink -= dt;
        if (loose == null && collectThink <= 0f)
        {
            collectThink = 0.4f;
            loose = ObserveLooseItems(null);
        }
        // With a limited view and no item found, the companion stops, because the surroundings
        // cannot be fully checked.
        if (loose == null && collectLimited)
        {
            StopMoving();
            body.Status = PluginText.T("ai.i_cannot_see_everything_around_me_i_cannot_check");
            return true;
        }
        if (loose != null)
        {
            // A stack that cannot be taken whole is dropped from tracking, and the pickup is
            // abandoned.
            if (!CanCollectWholeStack(loose))
            {
                loose = null;
                body.Status = PluginText.T("ai.pickup_stopped_i_do_not_know_whether_the_item");
                StopMoving();
                return true;
            }
            float lootDistance = Vector3.Distance(transform.position,
                loose.transform.position);
            // The companion walks with a 1.4 m stop distance until it is within 2 m, then stops
            // and picks the item up.
            if (lootDistance > 2f)
            {
                body.Status = PluginText.T("ai.walking_to_the_item_on_the_ground");
                Go(dt, loose.transform.position, 1.4f);
            }
            else
            {
                StopMoving();
                CollectObservedItem(lootDistance);
            }
            return true;
        }
    }
    // Collect mode without an item, Follow mode and any mode not handled above reach the follow
    // logic below.
    if (body.Mode == CompanionMode.Follow && ShipPassengerDrive(dt, near)) return true;
    if (body.Mode == CompanionMode.Follow) ObstacleFollowStep(near);
    if (body.Mode == CompanionMode.Follow && TryFollowingActivity(dt, near)) return true;
    // HoldFollowPosition updates the held flag from its previous value and the distance to the
    // commander.
    holdingFollowPosition = Core.RuntimePolicyRules.HoldFollowPosition(
        holdingFollowPosition, Vector3.Distance(transform.position, near.transform.position));
    // The default follow spot is 1.75 m behind the commander and 1 m to the commander's right.
    Vector3 followGoal = near.transform.position -
                         near.transform.forward * 1.75f +
                         near.transform.right;
    bool polishedHold = false, polishedSprint = false;
    Vector3 polishedGoal = default;
    // In Follow mode, a polished plan can replace the hold flag, the goal and the sprint choice.
    bool polished = body.Mode == CompanionMode.Follow &&
                    PolishedFollowPlan(near, out polishedHold, out polishedGoal, out polishedSprint);
    if (polished)
    {
        holdingFollowPosition = polishedHold;
        followGoal = polishedGoal;
    }
    // When the space near the commander is blocked, nearGate's settled state decides whether to
    // hold. Losing that state also clears mvFollowHoldPrev.
    bool nearBlocked = body.Mode == CompanionMode.Follow && FollowNearBlocked(near);
    if (nearBlocked)
    {
        holdingFollowPosition = nearGate.Settled;
        if (!holdingFollowPosition) mvFollowHoldPrev = false;
    }
    // The companion moves only when not holding and more than 0.8 m from the follow goal.
    // Sprinting comes from the polished plan or from the stamina and distance rule.
    if (!holdingFollowPosition && Vector3.Distance(transform.position, followGoal) > 0.8f)
    {
        bool sprint = polished ? polishedSprint : Core.RuntimePolicyRules.CanSprint(
            body.Stamina, body.GetMaxStamina(),
            Vector3.Distance(transform.position, near.transform.position), false);
        body.Status = nearBlocked ? FollowNearStatus() : sprint
            ? PluginText.T("ai.catching_up_at_a_run_along_a_dry_path_spending")
            : PluginText.T("ai.following_beside_and_behind_you_along_an");
        if (followActivityStatus.Length != 0)
            body.Status += "; " + followActivityStatus;
        Go(dt, followGoal, 0.8f, false, null, sprint, Core.GaitGoal.Follow);
    }
    else
    {
        if (body.Mode == CompanionMode.Follow && AllyYieldStep(dt, near, false))
            return true;
        StopMoving();
        // In Collect mode, reaching this point means no item was reachable, and the status says
        // so.
        body.Status = body.Mode == CompanionMode.Collect
            ? PluginText.T("ai.no_reachable_item_on_the_ground_within_the")
            : (nearBlocked
                      ? FollowNearStatus()
                      : PluginText.T("ai.next_to_you")) +
              (followActivityStatus.Length == 0 ? "" : "; " + followActivityStatus);
        if (polished)
        {
            PolishedIdleLook(dt, near);
        }
    }
    // When shelter was only advised, cold, wet or a lack of active food is added to the status
    // instead of forcing recovery.
    if (reasoning)
    {
        if (body.Survival.Environment.Cold || body.Survival.Environment.Wet)
        {
            body.Status += PluginText.T("ai.cold_or_wet_shelter_recommended");
        }
        if (needs.ActiveFoods == 0)
        {
            body.Status += PluginText.T("ai.no_active_food_supplies_will_help_recovery");
        }
    }
    return true;
}
}
}
