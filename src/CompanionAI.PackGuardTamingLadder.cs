/*
 * Runs several per-tick behaviours of the companion's AI. It can hold a shield against one melee
 * foe that is swinging while the companion is crowded, and it keeps a running tally of blocks
 * during a fight. It drives husbandry work: guarding and luring an animal being tamed, working
 * gates and sparing animals that must not be hit. It also climbs a nearby ladder after following
 * has been blocked. The step methods return true when they used this tick's movement or stance;
 * when they give up, most call EndPackGuard or LadderEnd to clear the fields they keep across
 * ticks. Path-failure memory is cleared when a husbandry outcome, a lure end or a ladder arrival
 * shows the companion really moved.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Picks one melee foe that is mid-swing at this companion and blocks it only if the block
        /// is worth its cost. It returns true only while SetDefending reports that the block is
        /// held.
        /// </summary>
        private bool PackGuardStep()
        {
            // The guard needs a shield in hand and a free body. Ranged fighting, an ongoing attack
            // or evasion, drawing a weapon, a campaign-owned fight or a boss fight all end it.
            if (!body.HoldsShieldNow || OwnRanged() || body.InAttack() || body.Evasion.Busy ||
                body.CombatDrawing || CampaignOwnsFight(true) || BossFightNow(null))
            {
                EndPackGuard();
                return false;
            }
            // The health floor is the personality's retreat fraction, but never below 25%; with a
            // retreat fraction of 0.2 the companion drops the guard at 25% health.
            if (needs.UnsafeEnvironment || body.GetHealthPercentage()
                <= Math.Max(0.25f, personality.RetreatHealthFraction))
            {
                EndPackGuard();
                return false;
            }
            // surround counts every close melee foe that targets or recently hit this companion,
            // whether swinging or not; committed is chosen only among foes that are attacking.
            int surround = 0;
            Character committed = null;
            float committedGap = float.PositiveInfinity;
            foreach (Character foe in visibleEnemies)
            {
                if (foe == null || foe.IsDead() || !IsEnemy(foe) || UsesRangedAttack(foe)) continue;
                float gap = Vector3.Distance(transform.position, foe.transform.position);
                if (gap > 4f) continue;
                if (foe.GetBaseAI()?.GetTargetCreature() != body && !IsRecentAttacker(foe)) continue;
                surround++;
                bool sticky = foe == packGuardOn && committed != packGuardOn;
                if (!foe.InAttack()) continue;
                if (gap >= committedGap && !sticky) continue;
                if (committed != null && committed == packGuardOn) continue;
                // An attack whose impact point, as read from the attack, has already passed is
                // skipped, because raising the shield after the hit only costs stamina.
                if (AttackImpactReader.TryTriggerIn(foe, out float triggerAt, out string triggerNote) &&
                    PunishWindowRules.HitPassed(true, triggerAt)) continue;
                committed = foe;
                committedGap = gap;
            }
            if (committed == null)
            {
                EndPackGuard();
                return false;
            }
            Attack attack = ObservedNativeAttack.Read(committed);
            // A new foe, or a new attack by the same foe, restarts the hold clock and allows one
            // more tally entry and journal line.
            if (packGuardOn != committed || packGuardAttack != attack)
            {
                packGuardOn = committed;
                packGuardAttack = attack;
                packGuardSince = Time.time;
                packGuardCounted = false;
            }
            // Returning here without EndPackGuard keeps packGuardSince, so the same attack keeps
            // being timed until HoldAllowed accepts it.
            if (!PackGuardRules.HoldAllowed(Time.time - packGuardSince)) return false;
            float block = body.GetBodyArmor();
            float damage;
            // If the weapon hit can't be priced, a quarter of max health is assumed and armor is
            // ignored: with 200 max health the guard plans for 50 raw damage.
            if (!TryReadWeaponHit(committed, out float own, out float frost, out int profile) ||
                !CombatThreatEstimator.TryRawHit(own, frost, profile, out damage))
            {
                damage = body.GetMaxHealth() * 0.25f;
                block = 0f;
            }
            if (!body.TryReadBlockStats(out float factor, out float wear))
            {
                EndPackGuard();
                return false;
            }
            float reduced = CombatThreatEstimator.ArmorReduced(damage, block);
            float residual = CombatSurvivalRules.BlockedResidual(damage, factor, block);
            // The block must save at least half of the armor-reduced damage: with reduced 40 and
            // residual 25 it saves 15, which is less than 20, so the guard ends. A zero, negative
            // or NaN reduced value also ends it.
            if (!(reduced > 0f) || reduced - residual < reduced * 0.5f)
            {
                EndPackGuard();
                return false;
            }
            // The reserve fraction is clamped to 0.15–0.5, and the reserve is at least 8: with 100
            // max stamina and a fraction of 0.1 the reserve is 15; with 40 max stamina and 0.15 it
            // is 6, raised to 8.
            float stockReserve = Math.Max(8f, body.GetMaxStamina() *
                Mathf.Clamp(personality.CombatStaminaReserveFraction, 0.15f, 0.5f));
            if (!PackGuardRules.Wanted(surround, true, committedGap, true, false,
                    body.Stamina, CombatSurvivalRules.BlockStamina(damage, factor, wear),
                    stockReserve, body.CurrentAttackPrice()))
            {
                EndPackGuard();
                return false;
            }
            LookTowards(committed.transform.position - transform.position);
            StopMoving();
            evading = false;
            bool holding = body.SetDefending(true, 0f);
            // packGuardCounted makes the tally and the journal fire once per attack, although this
            // step runs every tick while the block is held.
            if (holding && !packGuardCounted)
            {
                packGuardCounted = true;
                guardTally.PackGuard(Time.time);
                Journal("pack-guard", "shield toward " + committed.m_name + " at " +
                    F1(committedGap) + " m; " + surround + " melee on me; residual " +
                    F1(residual) + " of " + F1(reduced) + "; " + OwnState());
            }
            body.Status = PluginText.T("ai.holding_a_limited_stock_block_against_the");
            return holding;
        }

        /// <summary>
        /// At the start of a fight it snapshots the body's block report counters. Each tick it
        /// feeds the new reports into guardTally and posts an interim summary when one is due. When
        /// the fight ends it posts the final summary and clears the tally, the pack guard and the
        /// counting flag.
        /// </summary>
        private void GuardFightTick(bool fighting)
        {
            if (fighting && !guardCounting)
            {
                guardCounting = true;
                guardTally.Begin(Time.time);
                guardBlockReports = body.BlockReports;
                guardTimedReports = body.TimedBlockReports;
            }
            if (!guardTally.Active || !guardCounting)
            {
                // A tally still active after the fight, without counting having begun, is reset so
                // it can't leak into the next fight.
                if (!fighting && guardTally.Active) guardTally.Reset();
                return;
            }
            int addedBlocks = body.BlockReports - guardBlockReports;
            int addedTimed = body.TimedBlockReports - guardTimedReports;
            // The first addedTimed of the new blocks are marked as timed. With 3 new blocks and 1
            // timed, one is timed and two are plain. Timed reports beyond addedBlocks are dropped,
            // and a negative difference adds nothing.
            for (int i = 0; i < addedBlocks; i++) guardTally.Blocked(i < addedTimed, Time.time);
            guardBlockReports = body.BlockReports;
            guardTimedReports = body.TimedBlockReports;
            if (fighting)
            {
                if (guardTally.InterimDue(Time.time))
                    CompanionDiagnostics.RecordPriority(body, "combat-guard", guardTally.Summary(Time.time, false));
                return;
            }
            CompanionDiagnostics.RecordPriority(body, "combat-guard", guardTally.Summary(Time.time, true));
            guardTally.Reset();
            EndPackGuard();
            guardCounting = false;
        }

        /// <summary>
        /// With had false the answer is None. Dodge maps to Roll, and any reaction not listed also
        /// gives None.
        /// </summary>
        private static GuardAnswer GuardAnswerOf(bool had, CombatReaction reaction)
        {
            if (!had) return GuardAnswer.None;
            switch (reaction)
            {
                case CombatReaction.Block: return GuardAnswer.Block;
                case CombatReaction.Parry: return GuardAnswer.Parry;
                case CombatReaction.Dodge: return GuardAnswer.Roll;
                case CombatReaction.Step: return GuardAnswer.Step;
                case CombatReaction.Swing: return GuardAnswer.Swing;
                case CombatReaction.Accept: return GuardAnswer.Accept;
                default: return GuardAnswer.None;
            }
        }

        /// <summary>
        /// True while any threat, enemy or real threat is known, the companion was hit within the
        /// last 6 seconds, or the surroundings are unsafe.
        /// </summary>
        internal bool HomeWalkDangerNow =>
            defenseThreat != null || enemy != null || realThreats > 0 ||
            Time.time - recentAttackTime < 6f || needs.UnsafeEnvironment;

        // True when a task deserves the turn and its movement left this tick.
        private bool TryHusbandryErrand(float dt)
        {
            // The husbandry component is looked up once and cached; without one there is no
            // errand.
            if (husbandry == null) husbandry = GetComponent<CompanionHusbandry>();
            if (husbandry == null) return false;
            // Guarding runs first, so a threat to the animal can become the combat focus before
            // the errand decides whether to yield.
            GuardTamingAnimal();
            // Never run after the creature being handled.
            Character protectedAnimal = HeldTamingAnimal();
            // The held animal is not counted as a threat. With realThreats 1 and the held animal
            // present the count drops to 0, and a recent hit counts only if it came from something
            // other than that animal.
            bool someoneElse = realThreats - (protectedAnimal != null ? 1 : 0) > 0 ||
                defenseThreat != null || enemy != null ||
                (Time.time - recentAttackTime < 6f && (protectedAnimal == null || recentAttacker != protectedAnimal));
            bool engaged = husbandry.Drive(dt, someoneElse, out bool wants, out Vector3 want,
                out float stop, out bool faceIt, out Vector3 face, out string note);
            // An outcome is final motion evidence; failed-path memory cannot block a current visit.
            if (husbandry.ConsumeConcluded())
            {
                pathFailures = 0;
                retryDelay = 0f;
                moving = recoveryActive = navigationFailureReported = false;
            }
            // A concluded outcome still clears path-failure memory above, even when the errand
            // then gives up the turn.
            if (!engaged) return false;
            body.Status = note;
            if (wants) Go(dt, want, stop, true);
            else StopMoving();
            // The facing vector is flattened and ignored within 0.1 m. The husbandry is told
            // whether the companion is looking at the spot within the 20 tolerance given to
            // IsLookingAt.
            if (faceIt)
            {
                Vector3 d = face - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude > 0.01f) LookTowards(d);
                husbandry.NoteFacing(IsLookingAt(face, 20f));
            }
            return true;
        }

        /// <summary>
        /// Runs at most once a second and only while husbandry is active, the stance allows
        /// fighting and there is no live combat focus. It sends the rules plain data about every
        /// visible creature and the guarded animal. The first threat returned becomes the combat
        /// focus for 45 seconds, under the current mode.
        /// </summary>
        private void GuardTamingAnimal()
        {
            if (husbandry == null || !husbandry.Active || Time.time < husbandryGuardNext) return;
            husbandryGuardNext = Time.time + 1f;
            CombatStance stance = body.Stance;
            if (stance == CombatStance.Passive || stance == CombatStance.HoldFire) return;
            if (combatFocus != null && !combatFocus.IsDead()) return;
            Character mine = husbandry.GuardedAnimal();
            if (mine == null || !HusbandryWorld.TryRead(mine, out AnimalReading reading)) return;
            List<CreatureNear> packet = new List<CreatureNear>(visibleEnemies.Count);
            foreach (Character other in visibleEnemies)
            {
                if (other == null || other == mine) continue;
                Vector3 at = other.transform.position;
                packet.Add(new CreatureNear(HusbandryWorld.Id(other), at.x, at.z,
                    BaseAI.IsEnemy(other, mine), other.IsTamed(), other.IsDead(),
                    other.GetBaseAI()?.GetTargetCreature() == mine));
            }
            // Each entry in packet records the creature's id, its ground position, whether it is
            // hostile to, tamed by or targeting the guarded animal, and whether it is dead.
            IReadOnlyList<long> threats = HusbandryProtection.Threats(in reading, packet);
            if (threats.Count == 0) return;
            foreach (Character other in visibleEnemies)
            {
                // Only threats[0] is considered; if that creature is not visible or not an enemy
                // of the companion, no focus is set until the next check.
                if (other == null || HusbandryWorld.Id(other) != threats[0] || !IsEnemy(other)) continue;
                combatFocus = other;
                combatFocusUntil = Time.time + 45f;
                combatFocusMode = body.Mode;
                Journal("husbandry", "protecting the animal being tamed from " + other.m_name);
                break;
            }
        }

        private bool TryLureStep(float dt)
        {
            if (husbandry == null) husbandry = GetComponent<CompanionHusbandry>();
            if (husbandry == null) return false;
            // Hold-fire is renewed before the luring check, so it runs on every call that finds a
            // husbandry component.
            husbandry.RenewHoldFire();
            if (!husbandry.Luring) return false;
            Character lure = husbandry.LureAnimal;
            var step = husbandry.StepLure(
                body.GetHealthPercentage(), LureOtherHostiles(lure),
                needs.UnsafeEnvironment || needs.RequiresRecovery, out string note);
            // When the lure ends, walk failures are cleared and any crouch lease is released, and
            // false hands the tick to other behaviours.
            if (step.Kind == LureActionKind.End)
            {
                // Do not poison the following task with the lure walk's failure memory.
                pathFailures = 0;
                retryDelay = 0f;
                moving = recoveryActive = navigationFailureReported = false;
                if (body.CrouchLeased) body.SetCrouchFor(false);
                return false;
            }
            body.Status = note;
            // If the lured animal itself is attacking, the companion defends (a dodge or a block)
            // instead of walking.
            if (lure != null && defenseThreat == lure &&
                RespondToVisibleAttack(dt, lure))
            {
                body.Status = note + "; " + (body.Evasion.Busy ? PluginText.T("ai.dodging") : PluginText.T("ai.holding_the_block_not_striking"));
                return true;
            }
            switch (step.Kind)
            {
                case LureActionKind.Walk:
                    // The lure point is lowered or raised to solid ground when the zone system can
                    // read its height; otherwise the companion's own height is kept.
                    Vector3 spot = new Vector3(step.X, transform.position.y, step.Z);
                    if (ZoneSystem.instance != null &&
                        ZoneSystem.instance.GetSolidHeight(spot, out float land))
                        spot.y = land;
                    // The stop distance is never under 0.3 m.
                    Go(dt, spot, Mathf.Max(0.3f, step.Stop), true, null,
                        step.Run, GaitGoal.Task);
                    return true;
                case LureActionKind.UseGate:
                    StopMoving();
                    LookTowards(new Vector3(step.X, transform.position.y, step.Z) - transform.position);
                    LureUseGate(husbandry.LureDoor);
                    return true;
                case LureActionKind.Face:
                    StopMoving();
                    Vector3 look = new Vector3(step.X, transform.position.y, step.Z) - transform.position;
                    look.y = 0f;
                    if (look.sqrMagnitude > 0.01f) LookTowards(look);
                    return true;
                // Any other step kind makes the companion stand still and watch the lured animal.
                default:
                    StopMoving();
                    if (lure != null) LookTowards(lure.transform.position - transform.position);
                    return true;
            }
        }

        // The husbandry's own call. Every exemption reads the same verdict.
        private HoldFireMode HoldFireOn(Character candidate)
        {
            // Without a husbandry component no creature is exempt, so None is returned.
            if (husbandry == null) husbandry = GetComponent<CompanionHusbandry>();
            if (husbandry == null) return HoldFireMode.None;
            return husbandry.HoldFire.Verdict(HusbandryWorld.Id(candidate),
                Time.timeAsDouble, body.GetHealthPercentage());
        }

        /// <summary>
        /// Returns the guarded animal only when its hold-fire verdict is Skip, it is among the
        /// visible enemies and the threat rules rate it as real. TryHusbandryErrand uses this to
        /// leave the animal out of the threat count.
        /// </summary>
        private Character HeldTamingAnimal()
        {
            Character mine = husbandry != null ? husbandry.GuardedAnimal() : null;
            if (mine == null || HoldFireOn(mine) != HoldFireMode.Skip || !visibleEnemies.Contains(mine))
                return null;
            ThreatSighting sighting = ThreatReader.Read(body, mine, true, body.Commander,
                recentAttacker, Time.time - recentAttackTime);
            return RealThreatRules.Assess(in sighting).Real ? mine : null;
        }

        private int LureOtherHostiles(Character lured)
        {
            // A live defense threat other than the lured animal counts as one hostile at once,
            // without a scan.
            if (defenseThreat != null && defenseThreat != lured && !defenseThreat.IsDead()) return 1;
            // Otherwise the count is cached and rescanned every 0.5 seconds, counting only untamed
            // enemies that the threat rules rate as real.
            if (Time.time < lureHostileNext) return lureHostiles;
            lureHostileNext = Time.time + 0.5f;
            int n = 0;
            foreach (Character c in visibleEnemies)
            {
                if (c == null || c == lured || c.IsDead() || c.IsTamed() || !IsEnemy(c)) continue;
                ThreatSighting other = ThreatReader.Read(body, c, true, body.Commander,
                    recentAttacker, Time.time - recentAttackTime);
                if (RealThreatRules.Assess(in other).Real) n++;
            }
            return lureHostiles = n;
        }

        /// <summary>
        /// Opens or closes a door through its network RPC, without changing the state locally.
        /// Keyed doors, doors whose state is not interactable and guarded doors without access are
        /// left alone.
        /// </summary>
        private void LureUseGate(Door door)
        {
            if (door == null) return;
            var nview = door.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            int state = nview.GetZDO().GetInt(ZDOVars.s_state, 0);
            if (door.m_keyItem != null || !DoorInteractable(door, state)) return;
            if (door.m_checkGuardStone && (Player.m_localPlayer == null ||
                !PrivateArea.CheckAccess(door.transform.position, 0f, false, false))) return;
            Vector3 normal = (transform.position - door.transform.position).normalized;
            // The RPC's flag is true when the companion stands on the side opposite the door's
            // forward direction.
            nview.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, normal) < 0f);
            Journal("husbandry", "lure gate " + (state != 0 ? "close" : "open"));
        }

        /// <summary>
        /// True when the combat rules forbid targeting the creature, given whether it is tamed,
        /// being tamed and a recent attacker.
        /// </summary>
        private static bool SpareTamingAnimal(Character candidate, bool recentAttacker)
        {
            return !HusbandryCombatRules.MayTarget(candidate.IsTamed(),
                HusbandryWorld.BeingTamed(candidate), recentAttacker);
        }

        /// <summary>
        /// These counters are raised only in LadderApproach, after the position check after an
        /// interaction.
        /// </summary>
        internal int LadderUses { get; private set; }
        internal int LadderFailures { get; private set; }

        internal void LadderNoteBlocked(Vector3 position, Vector3 goal)
        {
            if (!MovementExtraSettings.LadderClimb) return;
            float now = Time.time;
            // A block more than 30 seconds after the last one starts a new episode. Blocks at 100
            // s and 110 s share an episode from 100 s; a block at 150 s starts a new one.
            if (now - ladBlockedAt > 30f) ladEpisodeSince = now;
            ladBlockedAt = now;
            ladGoal = goal;
        }

        internal void LadderReset()
        {
            if (ladPhase != LadPhase.None) LadderEnd(false, "reset");
            ladBlockedAt = -1000f;
        }

        /// <summary>
        /// While idle it checks for a ladder at most every 0.75 seconds, and only after a recent
        /// block and outside the cooldown. While a climb is under way it keeps approaching.
        /// </summary>
        private bool LadderStep(float dt)
        {
            if (!MovementExtraSettings.LadderClimb)
            {
                if (ladPhase != LadPhase.None) LadderEnd(false, "switched off");
                return false;
            }
            float now = Time.time;
            if (ladPhase == LadPhase.None)
            {
                if (!LadderRules.BlockedRecently(now, ladBlockedAt) || now < ladNextEvalAt || now < ladCooldownUntil)
                    return false;
                ladNextEvalAt = now + 0.75f;
                return LadderConsider(now);
            }
            return LadderApproach(dt, now);
        }

        private bool LadderDanger => observedEnemies > 0 || realThreats > 0 ||
            defenseThreat != null || enemy != null || needs.UnsafeEnvironment;

        /// <summary>
        /// Busy also covers losing network ownership, since only the owner may move the body
        /// through a ladder.
        /// </summary>
        private bool LadderBusy => body.InAttack() || body.InDodge() || body.IsBlocking() || body.IsSwimming() ||
            !body.IsOnGround() || body.IsStaggering() || body.IsKnockedBack() || body.InventoryMutationLocked ||
            body.GetStandingOnShip() != null || (body.Evasion?.Busy ?? false) || !body.StateReady ||
            body.IsDead() || !m_nview.IsValid() || !m_nview.IsOwner();

        /// <summary>
        /// Packs the companion's state and the blocked goal into plain values for LadderRules.
        /// </summary>
        private LadderSituation LadderSituationNow(float now)
        {
            Vector3 npc = transform.position;
            return new LadderSituation
            {
                Enabled = MovementExtraSettings.LadderClimb,
                FollowMode = body.Mode == CompanionMode.Follow,
                Danger = LadderDanger,
                Busy = LadderBusy,
                CooldownActive = now < ladCooldownUntil,
                BlockedSeconds = LadderBlockedSeconds(now),
                NpcX = npc.x, NpcY = npc.y, NpcZ = npc.z,
                GoalX = ladGoal.x, GoalY = ladGoal.y, GoalZ = ladGoal.z,
            };
        }

        private float LadderBlockedSeconds(float now)
        {
            if (!LadderRules.BlockedRecently(now, ladBlockedAt)) return 0f;
            // A 4.5 second allowance is added to the episode length. An episode that began at 10 s
            // reads 5.5 at 11 s, which already passes the 3 second threshold in LadderConsider.
            return now - ladEpisodeSince + 4.5f;
        }

        /// <summary>
        /// Collects nearby usable ladders that the rules see as lying on the way. It marks each
        /// one's landing as safe or not, lets LadderRules pick and judge the best, then starts the
        /// approach or records the refusal.
        /// </summary>
        private bool LadderConsider(float now)
        {
            LadderSituation situation = LadderSituationNow(now);
            if (!situation.Enabled || !situation.FollowMode || situation.Danger || situation.Busy ||
                situation.BlockedSeconds < 3f) return false;
            // ladCandidates and ladSources are parallel lists: the same index refers to the same
            // ladder.
            ladCandidates.Clear();
            ladSources.Clear();
            foreach (Ladder ladder in UnityEngine.Object.FindObjectsByType<Ladder>(FindObjectsSortMode.None))
            {
                if (ladder == null || !ladder.isActiveAndEnabled || ladder.m_targetPos == null) continue;
                // The cap counts accepted ladders, so the scan stops once 24 have passed the
                // filters.
                if (ladSources.Count >= 24) break;
                Vector3 p = ladder.transform.position;
                Vector3 t = ladder.m_targetPos.position;
                // The range is a 24 m square on the ground plane; height is not checked here.
                if (Mathf.Abs(p.x - situation.NpcX) > 24f || Mathf.Abs(p.z - situation.NpcZ) > 24f) continue;
                int id = ladder.GetInstanceID();
                LadderCandidate c = new LadderCandidate
                {
                    Id = id,
                    Attempts = ladAttempts.TryGetValue(id, out int n) ? n : 0,
                    LadderX = p.x, LadderY = p.y, LadderZ = p.z,
                    TargetX = t.x, TargetY = t.y, TargetZ = t.z,
                    UseDistance = ladder.m_useDistance,
                    LandingSafe = false,
                };
                if (!LadderRules.OnTheWay(in situation, in c)) continue;
                c.LandingSafe = LadderLandingSafe(t);
                ladCandidates.Add(c);
                ladSources.Add(ladder);
            }
            int chosen = LadderRules.Choose(in situation, ladCandidates);
            if (chosen < 0) return false;
            LadderCandidate best = ladCandidates[chosen];
            LadderVerdict verdict = LadderRules.Decide(in situation, in best, out LadderRefusal refusal);
            if (verdict != LadderVerdict.Refuse)
            {
                ladTarget = ladSources[chosen];
                ladTargetId = best.Id;
                ladPhase = LadPhase.Approach;
                ladStartedAt = now;
                CompanionDiagnostics.Record(body, "ladder", "start; " + verdict + "; rise=" +
                    (best.TargetY - situation.NpcY).ToString("0.0", CultureInfo.InvariantCulture) +
                    "; ladder=" + best.Id);
                // The approach starts this same tick with a tiny time step.
                return LadderApproach(0.02f, now);
            }
            CompanionDiagnostics.Record(body, "ladder", "refused: " + LadderRules.RefusalText(refusal) +
                "; ladder=" + best.Id);
            return false;
        }

        /// <summary>
        /// Re-checks the ladder and the situation every tick and gives up after 14 seconds. It
        /// walks to the ladder until the rules allow use, then interacts once and judges success by
        /// where the body ends up.
        /// </summary>
        private bool LadderApproach(float dt, float now)
        {
            Ladder ladder = ladTarget;
            if (ladder == null || !ladder.isActiveAndEnabled || ladder.m_targetPos == null)
            {
                LadderEnd(false, "the ladder is gone");
                return false;
            }
            LadderSituation situation = LadderSituationNow(now);
            if (!situation.Enabled || !situation.FollowMode || situation.Danger || situation.Busy)
            {
                LadderEnd(false, "interrupted: " + (situation.Danger ? "danger" : situation.Busy ? "busy" : "mode"));
                return false;
            }
            if (now - ladStartedAt > 14f)
            {
                LadderEnd(false, "no progress to the ladder in time");
                return false;
            }
            Vector3 ladderPos = ladder.transform.position;
            Vector3 target = ladder.m_targetPos.position;
            LadderCandidate candidate = new LadderCandidate
            {
                Id = ladTargetId,
                Attempts = ladAttempts.TryGetValue(ladTargetId, out int used) ? used : 0,
                LadderX = ladderPos.x, LadderY = ladderPos.y, LadderZ = ladderPos.z,
                TargetX = target.x, TargetY = target.y, TargetZ = target.z,
                UseDistance = ladder.m_useDistance,
                LandingSafe = LadderLandingSafe(target),
            };
            // The blocked time is held at 3 seconds or more, so the requirement met at the start
            // still holds while the companion walks and is no longer blocked.
            situation.BlockedSeconds = Math.Max(situation.BlockedSeconds, 3f);
            LadderVerdict verdict = LadderRules.Decide(in situation, in candidate, out LadderRefusal refusal);
            if (verdict == LadderVerdict.Refuse)
            {
                LadderEnd(false, "refused: " + LadderRules.RefusalText(refusal));
                return false;
            }
            if (verdict == LadderVerdict.Approach)
            {
                body.Status = CompanionLocalization.Text("ladder.go", "Иду к лестнице, чтобы добраться до тебя.", "Walking to the ladder to reach you.");
                Go(dt, ladderPos, LadderRules.StopDistance(ladder.m_useDistance), false);
                return true;
            }
            // The attempt is counted per ladder id before interacting, so later choices see
            // ladders that keep failing.
            ladAttempts[ladTargetId] = candidate.Attempts + 1;
            StopMoving();
            moving = false;
            body.StopCombat();
            bool interacted = ladder.Interact(body, false, false);
            Vector3 after = transform.position;
            // Success is judged by the position after Interact, not by its return value.
            if (LadderRules.Arrived(after.x, after.y, after.z, target.x, target.y, target.z))
            {
                LadderUses++;
                pathFailures = 0;
                retryDelay = 0f;
                navigationFailureReported = false;
                moving = recoveryActive = false;
                PolishReset();
                body.Status = CompanionLocalization.Text("ladder.used", "Поднялся по лестнице к тебе.", "Used the ladder to reach you.");
                LadderEnd(true, "arrived at the far end; interact=" + interacted);
            }
            else
            {
                LadderFailures++;
                body.Status = CompanionLocalization.Text("ladder.failed", "Лестница не сработала, остаюсь здесь.", "The ladder did not work, I stay here.");
                LadderEnd(false, "the transfer did not happen; interact=" + interacted +
                    "; dist=" + Vector3.Distance(after, target).ToString("0.0", CultureInfo.InvariantCulture));
            }
            return true;
        }

        /// <summary>
        /// Ends a climb with a 5 second cooldown after success and 30 seconds after failure. The
        /// blocked marks are cleared, so a new block is needed before the next try.
        /// </summary>
        private void LadderEnd(bool success, string why)
        {
            CompanionDiagnostics.Record(body, "ladder", (success ? "done: " : "ended: ") + why +
                "; uses=" + LadderUses + "; failures=" + LadderFailures);
            ladPhase = LadPhase.None;
            ladTarget = null;
            ladCooldownUntil = Time.time + (success ? 5f : 30f);
            ladBlockedAt = -1000f;
            ladEpisodeSince = -1000f;
            if (!success) StopMoving();
        }

        private bool LadderLandingSafe(Vector3 target)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The ray starts 1 m above the landing and reaches 2.5 m down, so ground up to 1.5 m
            // below the target is found; the hit must then lie within 1.2 m of the target's
            // height.
            if (!Physics.Raycast(target + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f,
                    mask, QueryTriggerInteraction.Ignore)) return false;
            if (Mathf.Abs(hit.point.y - target.y) > 1.2f) return false;
            Vector3 ground = hit.point;
            // A 0.3 m radius capsule from 0.6 m to 1.5 m above the ground must be empty, and
            // liquid may stand at most 0.3 m above the ground.
            if (Physics.CheckCapsule(ground + Vector3.up * 0.6f, ground + Vector3.up * 1.5f, 0.3f,
                    mask, QueryTriggerInteraction.Ignore)) return false;
            return Floating.GetLiquidLevel(ground, 0f, LiquidType.All) <= ground.y + 0.3f;
        }

        private PlaybookEntry PlaybookOf(Character enemy)
        {
            // No playbook is used for dead or boss enemies, with creature tactics off, or while a
            // campaign owns the fight.
            if (enemy == null || enemy.IsDead() || !CombatSettings.CreatureTactics ||
                enemy.IsBoss() || CampaignOwnsFight(true)) return null;
            return CombatPlaybookLive.EntryOf(enemy);
        }
    }
}
