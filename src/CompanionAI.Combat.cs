/*
 * Handles the companion's combat and long-distance movement. It checks whether the current attack
 * of a boss, or of a dangerous ordinary enemy, reaches the companion and plans an escape. It
 * rewrites the chosen defence, records why each reaction happened, and uses learned per-enemy
 * tactic plans for targeting, kiting and retreat. Long moves run under a three-failure path budget
 * with detours and timed retries. BossAttackThreat leaves impactMode, impactOrdinary and
 * bossNoReach for BossDefenseOverride, which flips bossSideSign for the next escape, while
 * ResetExecution clears all of this state and the BaseAI hooks at the end tie it into the game's
 * update loop.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI : BaseAI
{
    /// <summary>
    /// Returns true only when the target is mid-attack, a flat escape direction exists and the
    /// impact plan accepts the threat; away, wait and exitMeters are filled only then.
    /// </summary>
    private bool BossAttackThreat(Character target,bool plan,out Vector3 away,out bool wait,out float exitMeters)
    {
        away=Vector3.zero;wait=false;exitMeters=0f;
        // Planning clears the no-reach flag and impact mode first, so a false return never leaves
        // the plan of an earlier call.
        if(plan){bossNoReach=false;impactMode=ImpactDefence.None;}
        if(target==null||target.IsDead()||!target.InAttack()){
            // Once the remembered timed-melee target stops attacking, its answered attack is
            // forgotten, so its next swing is judged afresh.
            if(target!=null&&target==timedMeleeTarget){timedMeleeAnswered=null;timedMeleeTarget=null;}
            return false;
        }
        bool boss=BossFightNow(target);
        // A boss needs no tactic plan; an ordinary enemy needs a plan that the danger rules allow.
        EnemyTacticPlan tactic=boss?null:DangerPlan(target);
        if(!boss&&!DangerousEnemyRules.MayApply(tactic))return false;
        Attack a=ObservedNativeAttack.Read(target);
        if(a==null)return false;
        BossAttackShape shape=ShapeOf(a);
        if(shape==BossAttackShape.None)return false;
        ImpactDefence mode=boss?ImpactDefence.Boss:DangerousEnemyRules.Mode(tactic,shape);
        bool timedMelee=false;
        // An ordinary enemy with no impact mode is still treated as Full when its melee qualifies
        // for a timed answer, and such a threat never counts as sidesteppable.
        if(mode==ImpactDefence.None&&!boss&&DangerousEnemyRules.TimedMeleeCandidate(tactic,shape)){
            mode=ImpactDefence.Full;timedMelee=true;
        }
        if(mode==ImpactDefence.None)return false;
        bool sidesteppable=mode!=ImpactDefence.StepOnly&&!timedMelee;
        Vector3 me=transform.position,t=target.transform.position;
        // The attack area's centre lies range metres ahead of the target and offset metres to its
        // right: a target at the origin facing +z with range 3 and offset 0.5 gives (0.5, 0, 3).
        Vector3 area=t+target.transform.forward*a.m_attackRange+target.transform.right*a.m_attackOffset;
        float ar=BossDodgeRules.AreaRadius(a.m_attackRayWidth,a.m_attackRayWidthCharExtra,a.m_attackRange);
        // Both distances are taken flat, with height zeroed.
        Vector3 fromTarget=me-t;fromTarget.y=0f;
        Vector3 fromArea=me-area;fromArea.y=0f;
        // The attack counts as aimed when the attacker's own AI targets this companion's body.
        bool aimed=target.GetBaseAI()?.GetTargetCreature()==body;
        if(!BossDodgeRules.Threatened(shape,fromTarget.magnitude,fromArea.magnitude,a.m_attackRange,ar,target.GetRadius(),aimed)){
            // Out of reach while planning a sidesteppable mode: bossNoReach tells later logic the
            // threat exists but does not touch the companion.
            if(plan&&sidesteppable)bossNoReach=true;
            return false;
        }
        // bossSideSign picks the side of the escape; BossDefenseOverride flips it after each
        // rewritten defence, so successive escapes alternate.
        if(!BossDodgeRules.EscapeDirection(shape,me.x,me.z,t.x,t.z,area.x,area.z,bossSideSign>0,out float x,out float z))return false;
        away=new Vector3(x,0f,z);
        // An area attack needs the metres left to leave its radius; every other shape uses a fixed
        // 2 metres.
        exitMeters=shape==BossAttackShape.Area?BossDodgeRules.ExitMeters(fromArea.magnitude,ar):2f;
        // A timed melee answer is decided once per attack instance and target. The trial plan
        // works on a copy of exitMeters with planning off, so the output stays untouched.
        if(timedMelee&&(!ReferenceEquals(a,timedMeleeAnswered)||target!=timedMeleeTarget)){
            float ex=exitMeters;BossImpactPlan(target,a,shape,me,t,area,ar,away,false,ref ex);
            RollTimingNow(out float ro,out float rt);
            // reacted is the seconds spent reacting to this same attack from this same target, or
            // 0 when the reaction belongs to another attack.
            float reacted=reactingTo==target&&ReferenceEquals(reactingAttack,a)&&incomingAttackSince>=0f?Time.time-incomingAttackSince:0f;
            if(!DangerousEnemyRules.TimedMeleeAnswer(in bossScanImpact,ro,rt,reacted))return false;
            timedMeleeAnswered=a;timedMeleeTarget=target;
        }
        // The mode is stored before BossImpactPlan runs with planning on.
        if(plan){impactMode=mode;impactOrdinary=!boss;}
        if(!BossImpactPlan(target,a,shape,me,t,area,ar,away,plan,ref exitMeters)){
            if(plan&&sidesteppable)bossNoReach=true;
            return false;
        }
        // After a successful plan, an ordinary enemy keeps the danger fight active for 8 seconds.
        if(plan&&!boss)dangerFightUntil=Time.time+8f;
        // Wait is reported only while planning and only when the plan's action is Wait.
        wait=plan&&bossPlanNow.Action==BossDefenseAction.Wait;
        return true;
    }

    /// <summary>
    /// Full-impact ordinary enemies go through DangerousEnemyRules, which weighs the blocked
    /// residual, health and the impact's hit count (1 when no valid impact is known). Everything
    /// else goes through BossDodgeRules. An unchanged choice returns with no side effects.
    /// </summary>
    private DefenseChoice BossDefenseOverride(Character target,DefenseChoice choice,bool threatened)
    {
        float roll=CompanionEvasion.NativeDodgeStaminaUsage;
        // A roll cost that is not finite or not positive falls back to 10.
        if(!SurvivalRules.Finite(roll)||roll<=0f)roll=10f;
        bool ordinaryImpact=impactOrdinary&&impactMode==ImpactDefence.Full;
        DefenseChoice final=ordinaryImpact?DangerousEnemyRules.Override(choice,impactMode,threatened,NativeDodgeActorEligible(),body.Stamina,roll,
            CombatSurvivalRules.BlockedResidual(lastDefenseRaw,lastDefensePower,lastDefenseArmor),body.GetMaxHealth(),
            bossImpactNow.Valid?bossImpactNow.Hits:1,body.GetHealth()):
            BossDodgeRules.Override(choice,BossFightNow(target),threatened,NativeDodgeActorEligible(),body.Stamina,roll);
        // Only a rewritten choice is journaled, marked dangerous, recorded as a dodge and flips
        // the escape side.
        if(final==choice)return choice;
        this.Journal(ordinaryImpact?"danger-dodge":"boss-dodge",$"{choice} -> {final} against {target.m_name}; sp={F1(body.Stamina)}; rollCost={F1(roll)}"+
            (ordinaryImpact?$"; blockedResidual={F1(CombatSurvivalRules.BlockedResidual(lastDefenseRaw,lastDefensePower,lastDefenseArmor))}/{F1(body.GetMaxHealth())}":""));
        lastDefenseTactics=ordinaryImpact?"danger":"boss";
        lastDefenseDangerous=true;
        lastDefenseChoice=DefenseChoice.Dodge;
        bossSideSign=-bossSideSign;
        return final;
    }

    /// <summary>
    /// Ordinary threats share OrdinarySteps. For a boss only the first step of the shared bossSteps
    /// array changes: exit 1.2 m gives 1.5, clamped up to 2; exit 3 m gives 3.3.
    /// </summary>
    private float[] WindupSteps(bool bossThreat,float exitMeters)
    {
        if(!bossThreat)return OrdinarySteps;
        bossSteps[0]=Mathf.Clamp(exitMeters+0.3f,2f,4f);
        return bossSteps;
    }

    // The combat memory. It keeps its own report for what it saw and
    // what it did.
    private CombatWhyRecord WhySlot(CombatWhyKind kind)
    {
        // Kinds share slots (dodge with step, block with parry, every unlisted kind in the last),
        // so each slot holds only the latest record of its group.
        switch(kind){
            case CombatWhyKind.Dodge:
            case CombatWhyKind.Step: return whyRecords[0];
            case CombatWhyKind.Block:
            case CombatWhyKind.Parry: return whyRecords[1];
            case CombatWhyKind.Accept: return whyRecords[2];
            case CombatWhyKind.Retreat: return whyRecords[3];
            case CombatWhyKind.Counter: return whyRecords[4];
            default: return whyRecords[5];
        }
    }

    // Read once, at the reaction's end: every gauge below still holds
    // what was seen.
    private void NoteWhy(CombatWhyKind kind,Character threat,string detail)
    {
        // Copies the last-defence fields and the body's health and stamina into the slot. A
        // missing threat or name becomes an empty string, and RollWorthless is set when the last
        // choice was Step.
        CombatWhyRecord r=WhySlot(kind);
        r.Kind=kind;r.At=Time.time;r.Threat=threat!=null?threat.m_name??"":"";
        r.Detail=detail??"";
        r.RawHit=lastDefenseRaw;r.BlockPower=lastDefensePower;r.Dangerous=lastDefenseDangerous;
        r.ByMemory=lastDefenseByMemory;r.Tactics=lastDefenseTactics??"";
        r.RollWorthless=lastDefenseChoice==DefenseChoice.Step;
        r.ShieldHeld=body.HoldsShieldNow;
        r.Health=body.GetHealth();r.MaxHealth=body.GetMaxHealth();
        r.Stamina=body.Stamina;r.MaxStamina=body.GetMaxStamina();
    }

    /// <summary>
    /// Only dodge, step, block and accept reactions are recorded; a block counts as a parry when a
    /// parry is pending against that same threat.
    /// </summary>
    private void NoteWhyReaction(CombatReaction reaction,Character threat)
    {
        switch(reaction){
            case CombatReaction.Dodge:NoteWhy(CombatWhyKind.Dodge,threat,"");break;
            case CombatReaction.Step:NoteWhy(CombatWhyKind.Step,threat,"");break;
            case CombatReaction.Block:NoteWhy(parryPending&&parryTarget==threat?CombatWhyKind.Parry:CombatWhyKind.Block,threat,"");break;
            case CombatReaction.Accept:NoteWhy(CombatWhyKind.Accept,threat,"");break;
        }
    }

    /// <summary>
    /// The current time is passed so the text can age the records.
    /// </summary>
    internal string CombatWhyAnswer(int maximumLines)
    {
        return CombatWhyText.Answer(whyRecords,Time.time,maximumLines,LocalizedName);
    }

    // The learned plan for an ordinary enemy; each new one is journaled once.
    private EnemyTacticPlan TacticPlan(Character enemy)
    {
        // No plan with creature tactics off, against a boss, or while the campaign owns the fight.
        if(enemy==null||!CombatSettings.CreatureTactics||enemy.IsBoss()||CampaignOwnsFight(true))return null;
        EnemyTacticPlan plan=EnemyTacticsLive.PlanFor(body,enemy,LearnedWindupOf(enemy));
        if(plan!=null&&plan.DataComplete&&!tacticJournaled.Contains(enemy.GetInstanceID())){
            // The set of journaled ids is emptied at 32 entries, so an enemy may be journaled
            // again after that.
            if(tacticJournaled.Count>=32)tacticJournaled.Clear();
            tacticJournaled.Add(enemy.GetInstanceID());
            this.Journal("tactic",EnemyTacticsRules.Describe(plan));
        }
        return plan;
    }

    private bool PackSupport(Character candidate)
    {
        return TacticPlan(candidate)?.SupportCaster??false;
    }

    private int PackAttackPriority(Character candidate,int priority,float distance)
    {
        // Priority changes only with target priority enabled and at least two observed enemies.
        if(!CombatSettings.TargetPriority||observedEnemies<2)return priority;
        return PackPriorityRules.AttackPriority(priority,PackSupport(candidate),observedEnemies,OwnRanged(),distance);
    }

    private float KeepRangeShotRange(Character enemy,float range)
    {
        EnemyTacticPlan plan=TacticPlan(enemy);
        if(plan==null||!plan.KeepRange)return range;
        // A keep-range plan can only lengthen the shot range, never shorten it.
        return Math.Max(range,EnemyTacticsRules.ShotRange(plan));
    }

    private bool WorstHitKillsHere(Character threat)
    {
        EnemyTacticPlan plan=TacticPlan(threat);
        if(plan==null||!EnemyTacticsRules.OneHitKillsHere(plan,body.GetHealth(),Vector3.Distance(transform.position,threat.transform.position)))return false;
        // The journal line is limited to once every 3 seconds, but the verdict is still true each
        // time.
        if(Time.time-killsHereJournalAt<3f)return true;
        killsHereJournalAt=Time.time;
        this.Journal("tactic",$"retreat: the worst hit of {threat.m_name} ({F1(plan.WorstHit)} after armor, {plan.WorstAttack}) kills me at {F1(body.GetHealth())} HP here");
        return true;
    }

    // A kite is honoured only for a body that answers the profile.
    private bool KeepRangeWins(Character candidate)
    {
        EnemyTacticPlan plan=TacticPlan(candidate);
        // Feasibility weighs the plan, the companion's own profile against this enemy and the
        // enemy's current health.
        return plan!=null&&EnemyTacticsRules.KiteFightFeasible(plan,EnemyTacticsLive.SelfFor(body,candidate,0f),candidate.GetHealth());
    }

    private KiteDecision KeepRangeKite(KiteDecision basic,Character enemy,ShooterState shooter,
        bool attacking,float distance,float staminaFraction,float now)
    {
        EnemyTacticPlan plan=TacticPlan(enemy);
        // Without a keep-range plan the step-back timer is cleared and the basic decision stands.
        if(plan==null||!plan.KeepRange){keepRunSince=-1f;return basic;}
        // held is how long the step-back has run: started at 10.0 with now at 12.5 gives 2.5
        // seconds.
        float held=keepRunSince>=0f?now-keepRunSince:0f;
        KiteDecision learned=KeepRangeKiteRules.Decide(basic,true,KiteShooterRules.MayKite(shooter),
            shooter==ShooterState.Ready,attacking,distance,plan.MeleeReach,plan.KeepRangeMeters,staminaFraction,held);
        // The timer starts on the first StepBack and resets on any other decision.
        if(learned==KiteDecision.StepBack){if(keepRunSince<0f)keepRunSince=now;}
        else keepRunSince=-1f;
        return learned;
    }

    // ---- go / loose: the long move and execution of the current order ------

    private bool Go(float dt, Vector3 target, float stopDistance,bool taskMovement=false,CompanionMode? taskOwner=null,
        bool run=false,GaitGoal goal=GaitGoal.Task,bool combatWalk=false)
    {
        // Rejects a non-finite target and any step outside (0, 1] seconds. Go returns true when
        // arrived, moving or handled by a door; it returns false when held, blocked, detouring or
        // pausing.
        if(!MovementTargetFinite(target)||float.IsNaN(dt)||float.IsInfinity(dt)||dt<=0f||dt>1f){
            StopMoving();
            body.Status=PluginText.T("ai.the_movement_target_or_time_step_is_invalid");
            return false;
        }
        if(DoorAssistControls(dt,target))return true;
        // The leash may move the target and stop distance, or hold the companion in place.
        if(AreaLeashHolds(ref target,ref stopDistance))return false;
        if(Vector3.Distance(transform.position,target)<=stopDistance){
            moving = false; recoveryActive = false; StopMoving(); return true;
        }
        if(BiomeGateHolds(target,taskMovement,combatWalk,taskOwner))return false;
        MvFarRoute(ref target,ref stopDistance,taskMovement,combatWalk);
        if(MvTaskSwim(dt,ref target,ref stopDistance,taskMovement,combatWalk)){StopMoving();return false;}
        bool routeResult;
        if(MvDoorRoute(dt,target,out routeResult))return routeResult;
        // A route redirect may move the target, so the leash is checked
        // again before moving on.
        if(taskMovement&&ActiveWorldRedirect(ref target,ref stopDistance))return false;
        if(AreaLeashHolds(ref target,ref stopDistance))return false;
        if(JumpLinkRoute(ref target,ref stopDistance,combatWalk)){StopMoving();return false;}
        // Enough tries is not a verdict about a path: the block is timed
        // from its first moment so that it can lift on its own.
        if(pathFailures<3)pathBlockedSince=-1f;
        else if(pathBlockedSince<0f){pathBlockedSince=Time.time;pathBlockedTarget=target;}
        if(pathFailures>=3){
            // A combat walk retries on its own far sooner than an errand;
            // an errand keeps its longer silence.
            if(combatWalk?NavigationRetryRules.ShouldRetryCombatWalk(
                    Time.time-pathBlockedSince,Vector3.Distance(pathBlockedTarget,target))
                :NavigationRetryRules.ShouldRetryAfterBlock(taskMovement,
                    Time.time-pathBlockedSince,Vector3.Distance(pathBlockedTarget,target))){
                // A retry restores the budget to 1 failure, not 0, so two more stalls exhaust it
                // again.
                pathFailures=1;pathBlockedSince=-1f;retryDelay=0f;
                moving=recoveryActive=navigationFailureReported=false;
            }
        }
        if(pathFailures>=3){
            StopMoving();body.Status=PluginText.F("ai.path_three_failed",DoorAssistRefusalSuffix());
            ObstacleGoExhausted(target);
            // navigationFailureReported makes the owning task, and the dialogue memory, hear of
            // the blocked route once until a reset clears it.
            if(taskMovement&&!navigationFailureReported){
                navigationFailureReported=true;
                var owner=taskOwner??body.Mode;
                if(owner==CompanionMode.Economy)GetComponent<CompanionEconomy>()?.Interrupt(body.Status);
                if(owner==CompanionMode.Build)GetComponent<CompanionBuilding>()?.MarkBlocked(body.Status);
                if(owner==CompanionMode.Scout)GetComponent<CompanionScout>()?.MarkBlocked(body.Status);
                dialogue?.RecordVerifiedGameEvent($"nav:{navigationCommand}",MemoryGameEvent.RouteBlocked,body.Commander,body.Status);
            }
            return false;
        }
        // A detour lasts up to 3 seconds or until within 0.5 m of its point, then a 1-second pause
        // follows.
        if(recoveryActive){
            recoveryTime-=dt;
            if(recoveryTime<=0f||Vector3.Distance(transform.position,recoveryTarget)<=0.5f){
                recoveryActive = false;moving = false; retryDelay = 1f; StopMoving();
            } else {
                MoveTo(dt,recoveryTarget,0.4f,false);
                body.Status = PluginText.F("ai.trying_a_short_detour_around_the_obstacle",pathFailures);
            }
            return false;
        }
        if(retryDelay>0f){
            retryDelay-=dt;StopMoving();body.Status = PluginText.T("ai.the_path_is_unavailable_a_short_pause_before"); return false;
        }
        // Progress tracking restarts when not moving or when the target has shifted more than 3 m.
        if(!moving||Vector3.Distance(navigationTarget,target)>3f){
            progressPosition=transform.position;navigationTarget=target;
            progress.Reset(Vector3.Distance(transform.position,target));moving=true;
        }
        // moved is the distance covered since the previous call.
        float moved = Vector3.Distance(progressPosition,transform.position); progressPosition=transform.position;
        if(progress.Stalled(dt,Vector3.Distance(transform.position,target),moved)){
            if(TryDoorAssistOnStall(target)){
                // An opened door is not a path failure: it does not
                // charge the path budget.
                progress.Reset(Vector3.Distance(transform.position,target));moving=true;return true;
            }
            moving = false; pathFailures++;StopMoving();
            // The first two stalls try a detour; the third stall, or a failed detour, pauses 2
            // seconds instead.
            if(pathFailures<3 && TryRecovery(target)){recoveryActive = true; recoveryTime = 3f;}
            else retryDelay=2f;
            body.Status = PluginText.F("ai.no_confirmed_progress_toward_the_target_attempt",pathFailures,DoorAssistRefusalSuffix());return false;
        }
        GoMove(dt,target,stopDistance,run,taskMovement,goal);
        if(taskMovement&&MvTaskLoop(dt,target))return false;
        DoorAssistObserve(dt,moved,target);
        return true;
    }

    /// <summary>
    /// Tries two points: 1.5 m straight back from the target, then 2 m sideways plus 0.5 m back.
    /// The side is given by pathFailures: one way on the first failure, the other after. A point is
    /// kept only with ground at least 30 high, within 1.5 m of the current height, a clear line of
    /// sight and a path.
    /// </summary>
    private bool TryRecovery(Vector3 target)
    {
        Vector3 away=transform.position-target;away.y=0f;
        // When standing almost on the target, the backward direction is used instead.
        if(away.sqrMagnitude<0.1f)away=-transform.forward;
        away.Normalize();
        Vector3 side=Vector3.Cross(Vector3.up,away);
        foreach(Vector3 offset in new[]{away*1.5f,side*(pathFailures==1?2f:-2f)+away*0.5f}){
            Vector3 candidate=transform.position+offset;
            if(ZoneSystem.instance==null||!StandHeight(candidate,out float h)||h<30f||Math.Abs(h-transform.position.y)>1.5f)continue;
            candidate.y=h;
            if(Physics.Linecast(body.GetCenterPoint(),candidate+Vector3.up,
                LayerMask.GetMask("Default","terrain","piece","static_solid")))continue;
            if(HavePath(candidate)){recoveryTarget=candidate;return true;}
        }
        return false;
    }

    /// <summary>
    /// Stays true from the third failure until a reset or a retry lowers the count.
    /// </summary>
    internal bool PathAttemptsExhausted=>pathFailures>=3;

    /// <summary>
    /// Only forage mode clears the path budget here.
    /// </summary>
    internal void ResetForageNavigationForSearch(){
        if(body.Mode!=CompanionMode.Forage)return;
        pathFailures=0;retryDelay=0f;moving=recoveryActive=navigationFailureReported=false;
    }

    /// <summary>
    /// Without a survival component the rest request is never kept.
    /// </summary>
    private bool RestRequestKept(long command,ExecutionResetCause cause)
    {
        CompanionSurvival survival=body.Survival;
        return survival!=null&&survival.KeepsRecoveryAcross(command,cause);
    }

    // The single execution clear. Long-lived commander records, verified
    // native loot credit and existing inventory are deliberately untouched.
    internal void ResetExecution()
    {
        // The flag is consumed: it applies to this reset only.
        bool keepRestRequest=resetKeepsRestRequest;
        resetKeepsRestRequest=false;
        pathFailures=0;retryDelay=0f;moving=recoveryActive=navigationFailureReported=false;loose=null;
        // -100 places the last sighting and last attack far in the past.
        enemy=defenseThreat=reactingTo=recentAttacker=null;lastSeenAt=recentAttackTime=-100f;
        incomingAttackSince=-1f;
        reactingAttack=null;reactionDodgeAttempted=reactionDodgeDeferred=false;
        think=attack=0f;body.StopCombat();StopMoving();collectThink=0f;collectLimited=false;holdingFollowPosition=false;
        PolishReset();
        LadderReset();
        followDetourActive=false;followWorkRetry=0f;followActivityStatus="";
        DoorAssistReset();
        evading=false;evasionSource=null;evasionStatus="";dodgeAwaitUntil=evasionRetry=0f;
        body.Evasion?.Cancel();
        // A pending rest request survives only a reset that keeps it;
        // the journal line records which of the two happened.
        CompanionSurvival survival=body.Survival;
        if(survival!=null&&survival.RecoveryInProgress){
            CompanionDiagnostics.RecordDecision(body,keepRestRequest?"recovery-kept":"recovery-reset",
                $"{(keepRestRequest?"a pending rest request survives the reset that only catches up with its own command":"a pending rest request ended with the execution reset")}; command={(m_nview!=null&&m_nview.IsValid()?m_nview.GetZDO().GetLong("lc_last_command",0L):0L)}; requestCommand={survival.RecoveryCommand}; navigationCommand={navigationCommand}; caller={new System.Diagnostics.StackTrace(1,false).GetFrame(0)?.GetMethod()?.Name??"?"}");
        }
        // The pending rest request ends unless this reset was told to keep it.
        if(!keepRestRequest)body.Survival?.CancelRecovery();
        GetComponent<CompanionHarvesting>()?.ResetExecution();
        GetComponent<CompanionRepair>()?.ResetExecution();
        GetComponent<CompanionSmelter>()?.ResetExecution();
        GetComponent<CompanionBrewing>()?.Interrupt("Execution reset; native batch retained");
        GetComponent<CompanionBaseKeeper>()?.ResetExecution();
        // A new order is a new errand: never carry a walk-home or a
        // half-done portal voyage into it.
        ActiveWorldKeepAlive.CancelTrip(body);
        GetComponent<CompanionPortalFollow>()?.CancelSession();
        ShipPassengerReset();
        pathRetreatActive=false;pathRetreatSkip=0;
        lastRetreatKind="";disengageSince=-1f;
        // Combat episode state, counters, parry and vigilance are cleared so the next fight starts
        // without memory of this one.
        dodgeLedger.Clear();episodeAttack=null;combatMemory.Invalidate();parryPending=false;parryTarget=null;
        episodeThreat=null;episodeReactionSet=false;episodeParry=false;
        strikes.Clear();ownSwing.Reset();counterSince=-1f;counterTarget=null;acceptedAttack=null;
        vigilantThreat=null;lastPosture=CombatPosture.Engage;lastCause=RetreatCause.None;
        friendWaitSince=-1f;sideStepUntil=-1f;
        tasksSuspended=false;
        HuntPermits.Clear(body);
    }

    // ---- combat hooks --------------------------------------------------

    protected override void OnDamaged(float damage, Character attacker)
    {
        // The base handler runs first. Non-finite or non-positive damage, and dead or non-enemy
        // attackers, change nothing here.
        base.OnDamaged(damage, attacker);
        if(float.IsNaN(damage)||float.IsInfinity(damage)||damage<=0f||
            attacker==null||attacker.IsDead()||
            !base.IsEnemy(attacker))return;
        recentAttacker=attacker;recentAttackTime=Time.time;
        recentActualDamage=damage;threatDamage.Record(attacker.GetInstanceID(),damage,Time.time);
        SourceMemoryHooks.Damaged(this,damage);
        // Damage adds to the episode only when it comes from the episode's threat.
        if(attacker==episodeThreat)episodeDamage+=damage;
        guardTally.Hit(damage,Time.time);
        SetAlerted(true);
        // Turns toward the attacker only within 14 m and in sight.
        if(Vector3.Distance(transform.position,attacker.transform.position)<14f && CanSeeTarget(attacker))
            LookTowards(attacker.transform.position-transform.position);
        think = 0f;
    }

    public override Character GetTargetCreature()
    {
        // While hunting by look, no target creature is reported.
        if(body!=null&&body.HuntAimsByLook)return null;
        // The chosen enemy wins over the defence threat; each must be alive and visible.
        if(enemy!=null && !enemy.IsDead() && CanSeeCombatTarget(enemy)) return enemy;
        if(defenseThreat!=null && !defenseThreat.IsDead() && CanSeeTarget(defenseThreat)) return defenseThreat;
        return null;
    }

    protected override void Awake()
    {
        base.Awake();
        body=GetComponent<CompanionHumanoid>();
        physicalBody=GetComponent<Rigidbody>();
        dialogue=GetComponent<CompanionDialogue>();
        m_viewRange=20f;
        m_hearRange=20f;
        // The companion walks as a humanoid agent that does not swim.
        m_pathAgentType=Pathfinding.AgentType.HumanoidNoSwim;
    }

    public override bool UpdateAI(float dt)
    {
        // The hold flag is cleared every tick.
        activityRecoveryHold=false;
        ActiveWorldTick();
        // A follow reclaim that acts this tick skips the executor and the status notes.
        if(FollowReclaimTick())return false;
        // The executor is timed by PerfProbe under this instance's id.
        long executorBegin=PerfProbe.Begin(PerfCategory.Executor);
        bool result=UpdateExecutor(dt);
        PerfProbe.End(PerfCategory.Executor,executorBegin,GetInstanceID());
        // Notes are appended after the executor so they extend the status it set.
        AppendRoleNote();
        AppendShipNote();
        AppendRecoveryStuckNote();
        SampleActivityStatus(dt);
        return result;
    }

    // Recovery is stuck: the companion says so to its commander.
    private void RecoveryStuckSayOnce()
    {
        // The line is chosen from two fallback texts by CompanionLocalization.
        string line=CompanionLocalization.Text("recovery.stuck.say",
            "Мне нужна еда или укрытие у огня, иначе не восстановлюсь.",
            "I need food or a shelter by a fire, otherwise I will not recover.");
        body.Status=line;
        // The status already holds the line, so a failure while telling the commander is ignored.
        try{body.TellCommander(line);}
        catch(Exception){}
    }

    private void AppendRecoveryStuckNote()
    {
        // Only a critically stuck recovery adds the note.
        if(body.Survival.RecoveryWait!=RecoveryWaitDecision.CriticalStuck)return;
        string note=CompanionLocalization.Text("recovery.stuck.note",
            "нужна еда или укрытие у огня, иначе не восстановлюсь",
            "need food or a shelter by a fire, otherwise I will not recover");
        // An ordinal search keeps the note from being appended again on every tick.
        if(body.Status.IndexOf(note,StringComparison.Ordinal)<0)
            body.Status=$"{body.Status}; {note}";
    }
}
