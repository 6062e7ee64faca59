/*
 * Drives the companion's per-tick answer to an enemy swing it can see, and its pickup of loose
 * items near it. RespondToVisibleAttack opens an attack episode through BeginObservedAttack. It
 * then tries, in a fixed order, to keep its own committed swing, continue a displacement, wait or
 * leave for a boss, make one roll per attack, take a verified short step, retreat along a native
 * path, wait for a parry, or hold a block. Episode fields (reactingTo, reactingAttack,
 * incomingAttackSince, the dodge flags and the evasion target, source and deadline) are shared by
 * these methods and cleared once no threat is visible. ObserveLooseItems picks the nearest visible
 * eligible item, and CollectObservedItem takes ownership, re-checks it, counts the stack before
 * and after the pickup, saves, and writes a receipt. HoldForConversation and GoToRecoveryAnchor
 * are smaller movement holds.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns true when it has set this tick's movement, status or defence. Returns false when
        /// it stands down, which lowers the block in most of those paths.
        /// </summary>
        private bool RespondToVisibleAttack(float dt, Character target)
        {
            // The target is reassigned here, so every later check uses the result of
            // EarliestBossImpactThreat rather than the caller's argument.
            target = EarliestBossImpactThreat(target);
            // Besides the threat flag, this yields bossNearest (the heading later used for boss
            // rolls, leaves and path retreats), a wait flag, and the windup length handed to
            // WindupSteps.
            var bossThreat = BossAttackThreat(target, true,
                out var bossNearest, out var bossWait,
                out float bossWindupSeconds);
            // A summon-shield plan needs a boss threat, and it cancels any boss wait so the tick
            // goes on to the block choice.
            bossSummonShield = bossThreat
                && BossSummonShieldPlan(target);
            if (bossSummonShield) bossWait = false;
            // bossStandFirm is true exactly when the current boss plan's action is Leave.
            var bossStandFirm = bossThreat
                && bossPlanNow.Action == BossDefenseAction.Leave;
            // A non-boss swing counts only within 5 m and when bossNoReach is false; a boss threat
            // counts at any distance. For example, an ordinary enemy swinging 6 m away is not a
            // visible threat.
            var visibleThreat = target.InAttack()
                && ((Vector3.Distance(transform.position,
                    target.transform.position) <= 5f
                && !bossNoReach) || bossThreat);
            // BeginObservedAttack returns early for the same target and attack, so this call and
            // the one further down open a single episode.
            if (visibleThreat) BeginObservedAttack(target);
            // The companion is mid-swing itself while the enemy attacks.
            if (visibleThreat && body.InAttack())
            {
                // Observed recovery outranks enemy position.
                if (OpponentRecovering(target))
                {
                    body.SetDefending(false, 0f);
                    return false;
                }
                // Endangering if the resource retreat rule fires, the surroundings are unsafe, or
                // the known hit threatens the remaining health.
                bool endangering = RuntimePolicyRules.ShouldRetreat(
                    body.GetHealthPercentage(), body.Stamina, body.GetMaxStamina(),
                    CrowdEnemies(), personality.RetreatHealthFraction,
                    personality.CombatStaminaReserveFraction)
                    || needs.UnsafeEnvironment
                    || KnownHitThreatensRemainingHealth(target);
                if (CombatReactionRules.PreserveNativeAttackDuringWindup(visibleThreat,
                    body.InAttack(), endangering))
                {
                    // Marks the roll as deferred only if none was requested yet, so the retry gate
                    // below can fire as soon as the actor becomes eligible.
                    reactionDodgeDeferred = !reactionDodgeAttempted;
                    SetEpisodeReaction(CombatReaction.Swing);
                    // Reference comparison on the attack object limits this journal line to one
                    // per attack episode.
                    if (!ReferenceEquals(journalPreserveEpisode, reactingAttack))
                    {
                        journalPreserveEpisode = reactingAttack;
                        this.Journal("preserve", "own native swing continues under an enemy windup; roll deferred; known hit="
                            + F1(KnownHit(target)) + "; " + OwnState());
                    }
                    body.SetDefending(false, 0f);
                    // A step back may already be moving the body; only without one is the
                    // companion stopped in place.
                    bool yielded = StepBackUnderCommittedSwing(dt, target);
                    if (!yielded)
                    {
                        evading = false;
                        StopMoving();
                    }
                    LookTowards(target.transform.position - transform.position);
                    body.Status = yielded
                        ? PluginText.T("ai.finishing_the_started_strike_and_stepping_back")
                        : PluginText.T("ai.finishing_the_started_strike_the_roll_is");
                    return true;
                }
                // The rule refused to keep the swing, so the companion escapes instead and gives
                // up the strike.
                EscapeVisibleThreat(dt, target,
                    PluginText.T("ai.retreating_a_critical_threshold_of_resources"));
                return true;
            }
            var awayFromThreat = transform.position - target.transform.position;
            // Flattened so the direction check below ignores height.
            awayFromThreat.y = 0f;
            // Finish a legal committed displacement before permitting the
            // active native attack to interrupt it.
            if (evading && evasionSource == target
                && Time.time < evasionUntil
                && Vector3.Distance(transform.position, evasionTarget) > 0.4f
                && Vector3.Dot(evasionTarget - transform.position,
                    awayFromThreat) >= 0f)
            {
                // A planned visible roll may replace an unexpired
                // displacement, but only when that roll can start.
                if (!visibleThreat || reactionDodgeAttempted
                    || !NativeDodgeActorEligible() || bossStandFirm)
                {
                    // Reuses the status written when the displacement began, so the text stays
                    // stable for its whole duration.
                    body.Status = evasionStatus;
                    MoveCheckedEvasion(dt, target);
                    return true;
                }
            }
            // Any displacement that did not qualify above is dropped here.
            evading = false;
            if (!visibleThreat)
            {
                // With no threat in view, the episode is cleared unless a boss block is still
                // lingering.
                if (BossBlockLinger()) return true;
                reactingTo = null;
                reactingAttack = null;
                incomingAttackSince = -1f;
                reactionDodgeAttempted = reactionDodgeDeferred = false;
                // The block is lowered only when the pack guard does not hold it.
                if (!PackGuardHolds())
                    body.SetDefending(false, 0f);
                return false;
            }
            LookTowards(target.transform.position - transform.position);
            BeginObservedAttack(target);
            // Once a hit has been accepted for this exact attack, no defence is tried for the rest
            // of it.
            if (acceptedAttack != null
                && ReferenceEquals(reactingAttack, acceptedAttack))
            {
                body.SetDefending(false, 0f);
                return false;
            }
            // Pursuit must never run while the observed enemy is recovering.
            if (OpponentRecovering(target))
            {
                body.SetDefending(false, 0f);
                return false;
            }
            // A roll was already requested for this attack and its known hit time has passed, so
            // the companion stands down unless a boss block is planned for it.
            if (reactionDodgeAttempted
                && dodgeLedger.AlreadyRequested(target.GetInstanceID(),
                    reactingAttack, Time.time))
            {
                var used = strikes.HitTimingFor(target.GetInstanceID(), Time.time);
                if (used.Known && used.Passed && !BossBlockPlanned(reactingAttack))
                { body.SetDefending(false, 0f); return false; }
            }
            // A boss wait holds still. evasionRetry is reset to now so the roll gate can open on
            // the first tick after the wait ends.
            if (bossThreat && bossWait && !reactionDodgeAttempted)
            {
                evasionRetry = Time.time;
                body.SetDefending(false, 0f);
                StopMoving();
                body.Status = BossWaitStatus();
                return true;
            }
            if (bossStandFirm)
            {
                // Leave is tried if no roll was requested yet, or if the plan is sustained and a
                // roll is possible. When the leave fails, the companion stops.
                if (!reactionDodgeAttempted || (bossPlanNow.Sustained
                    && NativeDodgeActorEligible()))
                {
                    body.SetDefending(false, 0f);
                    if (!TryBossLeave(dt, target, bossNearest)) StopMoving();
                    return true;
                }
            }
            // A streaming boss impact keeps an active path retreat going until pathRetreatUntil,
            // unless the impact mode only allows steps.
            if (bossThreat && bossImpactNow.Stream
                && impactMode != ImpactDefence.StepOnly
                && pathRetreatActive && Time.time < pathRetreatUntil)
            {
                body.SetDefending(false, 0f);
                if (TryPathRetreat(dt, bossNearest, ""))
                {
                    SetEpisodeReaction(CombatReaction.Step); body.StopCombat();
                    return true;
                }
            }
            // Decisions are throttled to one per 0.75 s (an attempt at 10.0 s allows the next at
            // 10.75 s). A deferred roll bypasses the throttle once NativeDodgeActorEligible is
            // true.
            if (Time.time >= evasionRetry || (reactionDodgeDeferred
                // A deferred roll is retried as soon as the actor can roll.
                && NativeDodgeActorEligible()))
            {
                evasionRetry = Time.time + 0.75f;
                body.SetDefending(false, 0f);
                var direction = transform.position - target.transform.position;
                direction.y = 0f;
                // Closer than about 0.32 m (squared 0.1) the away vector is unreliable, so the
                // companion's own backward direction is used. A boss threat then overrides both
                // with bossNearest.
                if (direction.sqrMagnitude < 0.1f) direction = -transform.forward;
                if (bossThreat) direction = bossNearest;
                var start = Vector3.zero;
                // Planned headings are looked up only for non-boss threats. The kite heading is
                // tried first, and the playbook heading only if it fails; whichever succeeds fills
                // start.
                bool findStart = !bossThreat
                    && (KiteRollHeading(target, RollTravelMeters(), out start)
                        || PlaybookRollHeading(target, direction, out start));
                string reason = PluginText.T("ai.the_dodge_request_for_this_actual_swing_has");
                // The ledger keeps a second roll request for the same attack from being issued,
                // even though the episode flags may have been reset.
                if (dodgeLedger.AlreadyRequested(target.GetInstanceID(), reactingAttack, Time.time))
                    reactionDodgeAttempted = true;
                bool mayDodge = !reactionDodgeAttempted
                    && NativeDodgeActorEligible();
                // A roll that is still owed but cannot start now stays deferred for the retry
                // gate.
                reactionDodgeDeferred = !reactionDodgeAttempted && !mayDodge;
                bool bossCatastrophic = false;
                bool defenceOk = true;
                if (mayDodge)
                {
                    string trace;
                    var choice = ChooseDefenseFor(target, out trace);
                    this.Journal("defense", trace);
                    // A summon-shield plan forces Block; otherwise the boss override may replace
                    // the chosen defence. Block takes the roll and step paths out of play below.
                    choice = bossSummonShield ? DefenseChoice.Block
                        : BossDefenseOverride(target, choice, bossThreat);
                    bossCatastrophic = choice == DefenseChoice.Block;
                    // Only a Step choice can fail this check, and only when the last defence was
                    // not judged dangerous.
                    defenceOk = choice != DefenseChoice.Step || lastDefenseDangerous;
                    if (!defenceOk) reason = PluginText.T("ai.the_roll_is_not_worth_the_stamina_against_this");
                    if (bossCatastrophic) PlanParryFor(target);
                    if (choice == DefenseChoice.Accept && reactingAttack != null)
                    {
                        // Accepting the expected damage beats the only displacement: a
                        // trivial hit is cheaper than the roll's stamina, and a routine
                        // hit the same trade when the roll would cost the stamina of
                        // the next attack.
                        acceptedAttack = reactingAttack;
                        // Marking the roll as attempted makes this attack's acceptance final,
                        // together with acceptedAttack.
                        reactionDodgeAttempted = true;
                        reactionDodgeDeferred = false;
                        SetEpisodeReaction(CombatReaction.Accept);
                        this.Journal("accept", "hit accepted without roll or block "
                            + "(trivial, or routine and the roll would cost the stamina "
                            + "of the next attack)");
                        body.Status = PluginText.T("ai.taking_the_hit_without_a_roll_or_a_block_health");
                        return false;
                    }
                    if (bossCatastrophic) CompanionDiagnostics.Record(body, "defense-choice",
                        "block preferred over roll: shield holds the expected hit for less stamina");
                }
                // The request is written to the ledger whenever a roll was allowed, even when the
                // choice was Block or a refused Step, so the window is spent either way.
                if (mayDodge)
                {
                    reactionDodgeAttempted = true;      // one request per window
                    reactionDodgeDeferred = false;
                    dodgeLedger.Record(target.GetInstanceID(), reactingAttack, Time.time);
                }
                var squeeze = "";
                bool didEvade = false;
                bool attemptedSideways = false;
                if (mayDodge && !bossCatastrophic && defenceOk)
                {
                    if (bossThreat)
                    {
                        didEvade = TryBossRoll(direction, target,
                            out reason);
                    }
                    else
                    {
                        // A planned roll heading is tried first; the ordinary
                        // away direction finishes if it is unavailable.
                        int attempts = findStart ? 2 : 1;
                        // With a planned heading, attempt 0 rolls toward start and attempt 1 along
                        // the away direction; without one there is a single attempt. The loop
                        // stops at the first roll that starts.
                        for (int attempt = 0; attempt < attempts && !didEvade; attempt++)
                            didEvade = body.Evasion.TryDodge(attempt == 0 && findStart
                                ? start : direction.normalized, out reason);
                    }
                }
                if (didEvade)
                {
                    SetEpisodeReaction(CombatReaction.Dodge);
                    this.Journal("dodge", "accepted; " + reason);
                    evading = false; body.StopCombat(); StopMoving();
                    // A roll that started finishes the tick, and dodgeAwaitUntil is set 0.35 s
                    // ahead.
                    dodgeAwaitUntil = Time.time + 0.35f;
                    body.Status = reason; return true;
                }
                if (mayDodge && !bossCatastrophic)
                    this.Journal("dodge", (defenceOk ? "refused; " : "not rolled; ") + reason);
                if (!bossCatastrophic)
                {
                    // The successful displacement is the roll. A forbidden roll
                    // or failed attempt may still use a short verified step,
                    // unless a parry is committed against this target.
                    attemptedSideways = !parryPending || parryTarget != target;
                    // The step is skipped while a parry is committed against this target.
                    // WindupSteps supplies candidate distances, and the first one TryFind verifies
                    // fills evasionTarget and ends the loop.
                    if (attemptedSideways)
                        foreach (float step in WindupSteps(bossThreat, bossWindupSeconds))
                            if (didEvade = ObservedEvasionSite.TryFind(body, direction.normalized,
                                step, out evasionTarget, out squeeze)) break;
                }
                if (didEvade)
                {
                    SetEpisodeReaction(CombatReaction.Step);
                    body.StopCombat();
                    evading = true; evasionSource = target;
                    // The step stays active for 1.5 s, and the continuation branch near the top of
                    // the method carries it on later ticks.
                    evasionUntil = Time.time + 1.5f;
                    body.Status = PluginText.T("ai.the_roll_is_unavailable_now_stepping_back_along");
                    evasionStatus = body.Status;
                    JournalRetreat("windup step",
                        "roll refused, short verified step: " + reason);
                    if (bossThreat) JournalBossFallback("step " + F1(Vector3.Distance(
                        transform.position, evasionTarget)) + " m", reason, squeeze);
                    MoveCheckedEvasion(dt, target);
                    return true;
                }
                // With no roll and no step, a native path retreat along the away direction is the
                // last displacement tried.
                if (!bossCatastrophic && TryPathRetreat(dt, direction, squeeze))
                {
                    if (bossThreat) JournalBossFallback("native path", reason, squeeze);
                    SetEpisodeReaction(CombatReaction.Step);
                    body.StopCombat();
                    body.Status = PluginText.F("ai.the_roll_and_a_short_step_are_unavailable_going",
                        squeeze); return true;
                }
                if (bossThreat && !bossCatastrophic)
                {
                    // A boss escape that found no roll, step or path is stamped with the time, and
                    // the code falls through to blocking.
                    bossEscapeFailedAt = Time.time;
                    JournalBossFallback("block (no roll, step or path)", reason, squeeze);
                }
                body.Status = bossCatastrophic ? PluginText.T("ai.the_shield_holds_the_expected_hit_cheaper_than_a")
                    : reason + "; " + squeeze;
            }
            // Every path that reaches blocking stands still first.
            StopMoving();
            // A boss threat gets its own block handling before ordinary
            // block management.
            if (bossThreat && BossBlockStep(target, true)) return true;
            // Before the parry moment the block stays lowered. Its raise is armed for the window
            // from parryRaiseAt to parryRaiseAt plus 0.6 s.
            if (parryPending && parryTarget == target
                && Time.time < parryRaiseAt)
            {
                body.SetDefending(false, 0f);
                body.ArmBlockRaise(parryRaiseAt,
                    parryRaiseAt + 0.6f);
                body.Status = PluginText.F("ai.waiting_for_the_exact_moment_to_parry_raising",
                    F2(parryRaiseAt - Time.time));
                return true;
            }
            // Blocking a standing attack is the one explicit commitment to a
            // stationary posture during this state.
            if (HoldObservedBlock(target))
            {
                // The reaction is a block either way; a committed parry
                // window is marked separately.
                SetEpisodeReaction(parryPending
                    && parryTarget == target
                    ? CombatReaction.Block : CombatReaction.Block);
                if (parryPending && parryTarget == target)
                    episodeParry = true;
                body.Status = PluginText.T("ai.holding_a_limited_stock_block_against_the");
            }
            else body.Status += PluginText.T("ai.block_released_the_swing_is_over_the_window_has");
            return true;
        }
        /// <summary>
        /// Does nothing for the same target, same attack object and an open episode. Otherwise it
        /// resets the per-attack flags, restores a roll already spent from the ledger, starts the
        /// episode record, and sets evasionRetry to now so the first decision is not throttled.
        /// </summary>
        private void BeginObservedAttack(Character target)
        {
            var attack = ObservedNativeAttack.Read(target);
            if (reactingTo == target
                && ReferenceEquals(reactingAttack, attack) && incomingAttackSince >= 0f) return;
            reactingTo = target;
            reactingAttack = attack;
            incomingAttackSince = Time.time;
            reactionDodgeAttempted = reactionDodgeDeferred = false;
            if (dodgeLedger.AlreadyRequested(target.GetInstanceID(),
                    attack, Time.time)) reactionDodgeAttempted = true;
            StartEpisode(target, attack);
            this.Journal("windup", "visible attack episode; threat=" + target.m_name
                + "; dist=" + F1(Vector3.Distance(transform.position, target.transform.position))
                + "; " + OwnState());
            evasionRetry = Time.time;
        }
        // One decidable license for issuing the evade request, built from
        // native actor state only.
        private bool NativeDodgeActorEligible()
        {
            return CombatReactionRules.NativeDodgeActorEligible(body.InAttack(),
                body.Evasion.Busy, body.IsOnGround(), body.IsSwimming(),
                body.IsEncumbered(), body.IsStaggering(), body.IsKnockedBack(),
                body.InMinorAction(), body.CanMove());
        }
        /// <summary>
        /// coversImpact grants the block unconditionally. Otherwise it needs an attack in progress
        /// within the episode age allowed by CanHoldObservedBlock. A committed parry expires once
        /// 0.6 s have passed after its raise time.
        /// </summary>
        private bool HoldObservedBlock(Character target, bool coversImpact = false,
            float longHold = 0f)
        {
            // A swing still in progress refreshes the episode, so a new attack from the target
            // restarts the age check below.
            if (target.InAttack()) BeginObservedAttack(target);
            bool grant = coversImpact || (target.InAttack()
                && CombatReactionRules.CanHoldObservedBlock(true, Time.time - incomingAttackSince));
            // For example, with parryRaiseAt at 10.0 s, the grant is withdrawn from 10.6 s on.
            if (grant && !coversImpact && parryPending && parryTarget == target
                && Time.time - parryRaiseAt > 0.6f) grant = false;
            // The result of SetDefending, not the grant, is returned, so a grant may still report
            // no block.
            bool isHolding = body.SetDefending(grant, longHold);
            // journalBlock remembers the last reported state, so only raise and release
            // transitions are journalled.
            if (isHolding != journalBlock)
            {
                journalBlock = isHolding;
                this.Journal("block", (isHolding ? "raised" : "released")
                    + "; episodeAge=" + F2(Time.time - incomingAttackSince)
                    + "; forcedReleases=" + body.BlockForcedReleases + "; " + OwnState());
            }
            return isHolding;
        }
        // Own observed strike midway: keep the body's committed swing, then
        // step straight back the moment it would have to drop to address the
        // enemy. Only displacement is overridden, never an established defence.
        private bool StepBackUnderCommittedSwing(float dt, Character target)
        {
            // A step back needs an open episode and a living target.
            if (incomingAttackSince < 0f || target == null || target.IsDead()) return false;
            var enemyTiming = strikes.HitTimingFor(target.GetInstanceID(), Time.time);
            float swingElapsed = ownSwing.Elapsed(Time.time);
            // HitEta works from the known enemy timing when there is one, and otherwise from the
            // episode's age.
            float hitEta = CommittedSwingRules.HitEta(enemyTiming.Known,
                enemyTiming.Eta, Time.time - incomingAttackSince);
            bool endangering = CombatSurvivalRules.Assess(body.GetHealth(), body.GetMaxHealth(),
                EstimateThreat(target), personality.RetreatHealthFraction, 1) != SurvivalRisk.Acceptable;
            // The body may have released the trigger by the time logic runs,
            // so the committed window, not a same-tick attack read, is what
            // authorises discarding the strike.
            var committedWindow = body.LastAttackTriggerAt
                >= Time.time - swingElapsed - 0.1f;
            if (!CommittedSwingRules.ShouldStepBack(true, body.InAttack(), committedWindow,
                    endangering, enemyTiming.Known && enemyTiming.Passed,
                    hitEta, ownSwing.Seconds, swingElapsed)) return false;
            // A new corridor is searched only when no unexpired displacement from this target is
            // under way; an active one simply continues.
            if (!evading || evasionSource != target
                || !(Time.time < evasionUntil))
            {
                // One refusal per episode: re-scanning the same cluttered
                // spot buys nothing and spams the journal.
                if (committedStepRefusedEpisode == incomingAttackSince) return false;
                var away = transform.position - target.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.1f) away = -transform.forward;
                string squeeze = "";
                bool found = false;
                // Widest first, without forcing structure reads.
                foreach (float distance in new[] { 2f, 1.5f })
                    if (found = ObservedEvasionSite.TryFind(body, away.normalized,
                        distance, out evasionTarget, out squeeze)) break;
                if (!found)
                {
                    committedStepRefusedEpisode = incomingAttackSince;
                    this.Journal("step-back", "refused: no verified corridor behind; " + squeeze);
                    return false;
                }
                evading = true; evasionSource = target;
                evasionUntil = Time.time + 1.5f;
                evasionStatus = PluginText.T("ai.stepping_back_from_the_swing_without_dropping");
                this.Journal("step-back", "swing committed: hit due in " + F2(hitEta)
                    + " s, roll ready in "
                    + F2(CommittedSwingRules.RollReadyIn(ownSwing.Seconds, swingElapsed))
                    + " s; " + OwnState());
            }
            // New and continuing step-backs both move through the same checked wrapper.
            return MoveCheckedEvasion(dt, target);
        }
        // Movement wrapper for the displacement paths outside the main state
        // machine: official prerequisites, body safety, and live direct LOS.
        private bool MoveCheckedEvasion(float dt, Character threat)
        {
            // The step aborts on a dt that is not finite, is 0 or less, or exceeds 1 s. It also
            // aborts when the body cannot move, the threat is gone or out of sight, or the step
            // from the current position fails validation. Any abort clears evading.
            if (physicalBody == null || !SurvivalRules.Finite(dt) || dt <= 0f || dt > 1f
                || !body.CanMove() || threat == null || threat.IsDead() || !CanSeeTarget(threat)
                || !ObservedEvasionSite.TryValidateStep(body, physicalBody.position,
                    evasionTarget, out string detail))
            {
                evading = false; StopMoving();
                body.Status += PluginText.T("ai.the_current_dry_path_is_lost_movement_stopped");
                return false;
            }
            var remaining = evasionTarget - physicalBody.position;
            remaining.y = 0f;
            var away = physicalBody.position - threat.transform.position;
            away.y = 0f;
            // Ends the step inside 0.4 m of the goal, or once the remaining vector points
            // to the threat's side (negative dot). A step never carries the companion back toward
            // the attacker.
            if (remaining.magnitude <= 0.4f
                || Vector3.Dot(remaining, away) < 0f)
            {
                evading = false;
                StopMoving();
                return false;
            }
            LookTowards(threat.transform.position - transform.position);
            body.SetMoveDir(remaining.normalized);
            // Run or walk depends on the remaining distance, and the other movement flags are
            // cleared while the step drives the body.
            body.SetRun(RetreatRun(remaining.magnitude)); moving = recoveryActive = false;
            return true;
        }
        /// <summary>
        /// Holds only while a conversation is open for this body, the commander is within 3 m, and
        /// nothing on the listed layers lies between their eyes.
        /// </summary>
        private bool HoldForConversation(Player commander)
        {
            if (!Plugin.IsConversationOpenFor(body)
                || Vector3.Distance(transform.position, commander.transform.position)
                > 3f
                || Physics.Linecast(body.m_eye.position, commander.m_eye.position,
                    LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
                return false;

            StopMoving();
            moving = recoveryActive = false;
            LookTowards(commander.transform.position - transform.position);
            body.Status = PluginText.T("ai.stopped_to_talk_nearby_the_accepted_task_and_its");
            return true;
        }
        /// <summary>
        /// Returns true while it is handling the recovery anchor. Returns false when there is no
        /// anchor, or when the anchor was marked unreachable after three path failures.
        /// </summary>
        private bool GoToRecoveryAnchor(float dt)
        {
            if (!body.Survival.TryGetRecoveryDestination(out var anchor, out var status))
            {
                recoveryAnchorKnown = false;
                return false;
            }
            body.Status += "; " + status;
            recoveryAnchorKnown = true;
            // Beyond the stop distance the companion stops resting and walks to the anchor; inside
            // it, it stops and rests only if its needs allow.
            if (Vector3.Distance(transform.position, anchor) > body.Survival.RecoveryStopDistance)
            {
                body.Survival.SetResting(false);
                if (!Go(dt, anchor, body.Survival.RecoveryStopDistance, false,
                        null, false, GaitGoal.Task)
                    && pathFailures >= 3)
                {
                    // Shelter is an accelerator, not a prerequisite: an
                    // unreachable anchor must not keep the companion
                    // waiting before ordinary tasks.
                    body.Survival.MarkRecoveryAnchorUnreachable();
                    recoveryAnchorKnown = false;
                    pathFailures = 0; retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                    body.Status += PluginText.T("ai.the_way_to_the_resting_place_was_not_completed");
                    return false;
                }
            }
            else
            {
                StopMoving();
                moving = recoveryActive = false;
                body.Survival.SetResting(needs.CanRest);
                body.Status += "; " + body.Survival.RecoverySummary;
            }
            return true;
        }
        // Resolve the nearest visible world item within a bounded scan budget.
        private ItemDrop ObserveLooseItems(Player followingCommander = null)
        {
            // Leftovers from any earlier scan are cleared before the buffers are reused.
            collectDuplicates.Clear();
            // Scan radius is 9 m while following the commander, 10 m otherwise.
            int found = Physics.OverlapSphereNonAlloc(transform.position,
                followingCommander == null ? 10f : 9f,
                collectBuffer, LayerMask.GetMask("item"));
            // A full buffer may hide the closer item.
            collectBudget.Reset(found == collectBuffer.Length);
            int candidates = 0;
            try
            {
                for (int i = 0; i < found; i++)
                {
                    var item = collectBuffer[i] == null
                        ? null : collectBuffer[i].GetComponentInParent<ItemDrop>();
                    // Each slot is cleared as it is read.
                    collectBuffer[i] = null;
                    // Several colliders can belong to one item, and the set keeps only its first
                    // occurrence.
                    if (item == null || !collectDuplicates.Add(item)) continue;
                    var view = item.GetComponent<ZNetView>();
                    var data = item.m_itemData;
                    if (data?.m_shared == null || view == null || !view.IsValid()
                        || view.GetZDO().m_uid == ZDOID.None)
                        continue;
                    if (!CollectRules.Candidate((item.transform.position - transform.position).sqrMagnitude,
                        data.m_shared.m_questItem, data.m_stack, data.m_shared.m_maxStackSize, true))
                        continue;
                    // While following, a pickup may only be chosen where the
                    // commander allows the companion to go.
                    if (followingCommander != null
                        && !FollowingTargetAllowed(followingCommander, item.transform.position))
                        continue;
                    if (!collectBudget.Candidate() || !CanCollectWholeStack(item)) continue;
                    float distanceSqr = (item.transform.position - transform.position).sqrMagnitude;
                    // Insertion sort by squared distance. With stored distances [4, 9] and a new
                    // value of 6, the 9 shifts up and the item lands at index 1.
                    int position = candidates;
                    while (position > 0 && collectDistances[position - 1] > distanceSqr)
                    {
                        collectCandidates[position] = collectCandidates[position - 1];
                        collectDistances[position] = collectDistances[position - 1];
                        position--;
                    }
                    collectCandidates[position] = item;
                    collectDistances[position] = distanceSqr;
                    candidates++;
                }
                // Line-of-sight checks run nearest first, aimed 0.2 m above the item, and the
                // first unobstructed item is returned while the visibility budget lasts.
                for (int i = 0; i < candidates; i++)
                {
                    if (!collectBudget.Visibility()) break;
                    var item = collectCandidates[i];
                    if (item != null && !Physics.Linecast(body.m_eye.position,
                        item.transform.position + Vector3.up * 0.2f,
                        LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))) return item;
                }
                return null;
            }
            finally
            {
                // Runs on every exit, recording whether the budget cut the scan short and clearing
                // the shared buffers.
                collectLimited = collectBudget.Incomplete;
                Array.Clear(collectBuffer, 0, collectBuffer.Length);
                Array.Clear(collectCandidates, 0, collectCandidates.Length);
                collectDuplicates.Clear();
            }
        }
        private bool CanCollectWholeStack(ItemDrop item)
        {
            // The pickup needs an owned, valid network view, a positive navigation command, and an
            // inventory that is ready, unlocked and free of errors.
            if (item == null || !m_nview.IsValid() || !m_nview.IsOwner()
                || navigationCommand <= 0L
                || body.InventoryMutationLocked || !body.StateReady || body.PersistenceError
                || body.Survival.Failed) return false;
            // While following with foraging on, the pickup is refused if the gather target cannot
            // be read or a gather target exists.
            if (body.Mode == CompanionMode.Follow && FollowForageEnabled
                && (!body.TryReadGatherTarget(m_nview.GetZDO().GetLong(
                        "lc_forage_requested_command", 0L),
                    out var followTarget, out _) || followTarget != null)) return false;
            var view = item.GetComponent<ZNetView>();
            var data = item.m_itemData;
            if (view == null || !view.IsValid() || view.GetZDO() == null
                || view.GetZDO().m_uid == ZDOID.None || !NativePickupCapacity.ValidItem(data)
                || !CollectRules.Candidate((item.transform.position - transform.position).sqrMagnitude,
                    data.m_shared.m_questItem, data.m_stack, data.m_shared.m_maxStackSize, true))
                return false;
            // Collect mode passes this check outright. Follow mode needs pickup enabled and a
            // permitted position, and with foraging on it also refuses items the foraging rules
            // allow.
            if (body.Mode != CompanionMode.Collect && (body.Mode != CompanionMode.Follow
                || !FollowPickupEnabled
                || !FollowingTargetAllowed(Player.m_localPlayer, item.transform.position)
                || (FollowForageEnabled
                    && ForagingRules.IsAllowed(data.m_dropPrefab.name, data.m_shared.m_questItem))))
                return false;
            // The whole stack must fit. For example, 250 carried plus a stack weighing 30 passes
            // under a 300 limit, and the native capacity check must also accept it.
            float projected = body.GetInventory().GetTotalWeight() + data.GetWeight(data.m_stack);
            return float.IsFinite(projected) && projected <= body.MaxCarryWeight()
                && NativePickupCapacity.CanAccept(body.GetInventory(), data, data.m_stack);
        }
        // Count a stack only after every row has been proved valid and
        // matched against the source.
        private int CountCollectStack(ItemDrop.ItemData source)
        {
            long total = 0L;
            var rows = body.GetInventory().GetAllItems();
            if (rows.Count > 32) return -1;
            foreach (var row in rows)
            {
                if (!NativePickupCapacity.ValidItem(row)) return -1;
                if (NativePickupCapacity.NativeStackMatches(row, source)
                    && row.m_dropPrefab.name == source.m_dropPrefab.name) total += row.m_stack;
            }
            return total > int.MaxValue ? -1 : (int)total;
        }
        private void CollectObservedItem(float distance)
        {
            var item = loose;
            // Only within 2 m, and not while attacking or swimming off the ground.
            if (item == null || distance > 2f || !CanCollectWholeStack(item)
                || body.InAttack() || body.IsSwimming() && !body.IsOnGround()) return;
            var view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { loose = null; return; }
            if (!view.IsOwner())
            {
                // RequestOwn sends a server message and completes later, after this
                // snapshot. Never claim the item and inventory locks for that interval.
                item.RequestOwn();
                body.Status = PluginText.T("ai.waiting_for_the_stock_permission_to_pick_up_this");
                return;
            }
            // After ownership is held, the item is loaded and every condition is checked again,
            // including distance and line of sight.
            item.Load();
            if (!CanCollectWholeStack(item)
                || Vector3.Distance(transform.position, item.transform.position) > 2f
                || Physics.Linecast(body.m_eye.position,
                    item.transform.position + Vector3.up * 0.2f,
                    LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
            { loose = null; body.Status = PluginText.T("ai.pickup_cancelled_the_amount_capacity_or"); return; }
            if (!item.CanPickup(true))
            { body.Status = PluginText.T("ai.the_item_is_not_yet_allowed_for_a_stock_pickup"); return; }
            // The network object's id, the planned amount and the snapshot are taken before the
            // pickup changes the item.
            var sourceKey = view.GetZDO().m_uid.ToString();
            var planned = item.m_itemData.m_stack;
            var snapshot = item.m_itemData.Clone();
            var description = PluginText.F("ai.picked_up_from_the_ground_amount", snapshot.m_dropPrefab.name, planned);
            byte[] receipt;
            try
            {
                // Exactly one durable operation: the world, this entity, this command and
                // this exact object instance, never a mutable item identity/name pair.
                string operation = CollectRules.OperationId(ZNet.instance.GetWorldUID(),
                    m_nview.GetZDO().GetString("lc_id", ""),
                    navigationCommand, sourceKey, planned, planned);
                receipt = new CollectMemoryReceipt { WorldUid = ZNet.instance.GetWorldUID(),
                    NpcId = m_nview.GetZDO().GetString("lc_id", ""),
                    Author = body.Commander, OperationId = operation,
                    Description = description, Received = planned }.Encode();
            }
            catch (Exception error)
            {
                loose = null; body.Status = PluginText.F("ai.pickup_not_started_i_did_not_understand_where",
                    error.Message); return;
            }
            // Counts before and after the pickup let CompletePickup judge how much actually
            // arrived in the inventory.
            int before = CountCollectStack(snapshot);
            bool pickedUp = body.Pickup(item.gameObject, false, true);
            int after = CountCollectStack(snapshot);
            loose = null;
            // A successful attempt allows another pickup decision in 0.4 s; an incomplete one
            // pushes it to 2 s.
            collectThink = 0.4f;
            if (!CollectRules.CompletePickup(pickedUp, planned, before, after, out int remaining))
            {
                // The ground stack is rewritten only when the pickup reported failure, remaining
                // lies strictly between 0 and planned, and the item is still owned with its
                // planned stack. For example, planned 10 and remaining 4 set it to 6.
                if (!pickedUp && remaining > 0 && remaining < planned
                    && item != null && view.IsValid() && view.IsOwner()
                    && item.m_itemData.m_stack == planned)
                    item.SetStack(planned - remaining);
                body.SaveState();
                body.Status = PluginText.F("ai.i_did_not_pick_up_everything_i_see_that_the",
                    remaining);
                collectThink = 2f;
                return;
            }
            body.SaveState();
            // The receipt is written only after the persisted inventory bytes equal a fresh
            // capture.
            if (!EconomyRules.Same(m_nview.GetZDO().GetByteArray("lc_inventory_v1", null),
                    body.CaptureInventoryBytes()))
            {
                body.Status = PluginText.T("ai.the_item_is_picked_up_but_i_could_not_verify");
                return;
            }
            m_nview.GetZDO().Set("lc_collect_receipt_v1", receipt);
            // The receipt is read back and compared before delivery, so delivery needs a stored
            // copy that matches exactly.
            bool delivered = EconomyRules.Same(m_nview.GetZDO().GetByteArray(
                "lc_collect_receipt_v1", null), receipt) && DeliverCollectReceipt();
            body.Status = description + (delivered ? PluginText.T("ai.items_and_memory_saved")
                : PluginText.T("ai.items_saved_but_not_marked_in_memory"));
        }
	}
}
