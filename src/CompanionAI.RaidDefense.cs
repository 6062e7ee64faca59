/*
 * Decides how the companion reacts to a raid on its base and keeps the threat count that gates its
 * peaceful errands. The structureAttackers map, which links each creature hitting buildings to its
 * urgency, is shared by RaidDefends, RaidScore, RaidCrowd and RaidUnwinnableNow when a target is
 * chosen. RaidReportEdges opens and closes a raid episode and resets its counters. RaidDefenseStep
 * then sends the companion home or toward the breaker, as RaidDefenseRules decide.
 * UpdateRealThreats refreshes realThreats, which recovery fire, repair and structure care read
 * before they act. Role missions are tracked by reading each specialist's outcome and by a bounded
 * walk back to the post.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Returns true only for a candidate that is in structureAttackers. It then gathers stance,
        /// post, distances and base membership into one fact set, and RaidDefenseRules.MayEngage
        /// gives the yes or no.
        /// </summary>
        private bool RaidDefends(Character candidate, Player commander) {
            StructureUrgency urg;
            // A null candidate, or one not hitting structures, gets no raid-specific permission,
            // so the ordinary engage rules apply to it.
            if (candidate == null || !structureAttackers.TryGetValue(candidate, out urg))
            {
                return false;
            }
            return RaidDefenseRules.MayEngage(new StructureEngageFacts {
                Stance = body.Stance, Post = RaidPostNow(), CampaignOwnsFight = CampaignOwnsFight(true),
                IsBoss = candidate.IsBoss(),
                Unwinnable = raidUnwinnable.Contains(candidate),
                Urgency = urg,
                Distance = Vector3.Distance(transform.position, candidate.transform.position),
                HasBase = raidHasBase, TargetInBase = RaidInBase(candidate.transform.position),
                PostInBase = (body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard)
                    && RaidInBase(RaidPostPosition()),
                CommanderActive = commander != null,
                CommanderToTarget = commander != null ? Horizontal(commander.transform.position, candidate.transform.position) : float.NaN
            });
        }

        // How many live foes in view are going for this companion or its commander, or struck it lately; and whether the target is one of them.
        private int RaidThreateningMe(Character target, out bool targetThreatens) {
            int count = 0;
            targetThreatens = false;
            foreach (Character other in visibleEnemies) {
                if (other == null || other.IsDead()) continue;
                Character aim = other.GetBaseAI()?.GetTargetCreature();
                // A foe counts when its AI targets this body or the raid commander, or when it
                // struck recently. Example: three foes in view, one dead and one aiming at the
                // commander, give a count of 1.
                bool threatens = aim == body || (raidCommander != null && aim == raidCommander) || IsRecentAttacker(other);
                if (!threatens) continue;
                count++;
                // The out flag is set only when the target passed the same threat test, not merely
                // because it is in view.
                if (ReferenceEquals(other, target)) { targetThreatens = true; }
            }
            return count;
        }

        // The companion's own verdict on whether the breaker is winnable, decided the moment the raid actually has it in range: the striking units at the base right then and how well this companion's own
        // weapon stands against it.
        private bool RaidUnwinnableNow(Character candidate) {
            // With fight-or-avoid switched off, or no candidate, no breaker is ever judged
            // unwinnable.
            if (!CombatSettings.FightOrAvoid || candidate == null) {
                return false;
            }
            var comp = body.GetCurrentWeapon();
            // Without shared weapon data there is no damage figure to compare, so the fight is
            // left open.
            if (comp?.m_shared == null) {
                return false;
            }
            // A fight the companion can win by keeping its range overrides every later check.
            if (KeepRangeWins(candidate)) {
                return false;
            }
            // A playbook that refuses melee against this candidate makes it unwinnable before any
            // numbers are weighed.
            if (PlaybookDeclinesMelee(candidate)) {
                return true;
            }
            ThreatEstimate est = EstimateThreat(candidate);
            // Damage per hit is the weapon's combat damage scaled by the skill multiplier. For
            // example, 40 damage with a factor of 1.5 gives 60.
            float own = CompanionGear.CombatDamage(comp.GetDamage()) * GearAdvisor.SkillDamage(body.GetSkillFactor(comp.m_shared.m_skillType));
            int enemiesOnMe;
            bool enemyOnCommander;
            // The count covers every foe threatening this companion or its commander. The flag
            // says whether the candidate is one of them, and both go to RaidOpponents.
            enemiesOnMe = RaidThreateningMe(candidate, out enemyOnCommander);
            // Both hit intervals are floored at 0.6 s. When no timing is known,
            // 1.2 s is assumed for this companion and 2 s for the enemy. Provoked is always false
            // here.
            return RaidDefenseRules.Unwinnable(new DangerFacts
            {
                OwnHealth = body.GetHealth(), OwnMaxHealth = body.GetMaxHealth(),
                OwnDamagePerHit = own,
                OwnHitInterval = System.Math.Max(0.6f,
                    ownSwing.Seconds > 0f ? ownSwing.Seconds : 1.2f),
                EnemyHealth = candidate.GetHealth(),
                EnemyHitLikely = est.Likely,
                EnemyHitInterval = System.Math.Max(0.6f,
                    AttackInterval(candidate) > 0f ? AttackInterval(candidate) : 2f),
                EnemySpeed = candidate.m_runSpeed, OwnSpeed = body.m_runSpeed,
                Opponents = RaidDefenseRules.RaidOpponents(enemiesOnMe, enemyOnCommander),
                Boss = candidate.IsBoss(), Provoked = false,
                Known = est.Confidence > 0.5f || candidate.IsBoss(),
                HasRanged = UsesRangedAttack(candidate)
            });
        }

        /// <summary>
        /// Returns the observed crowd unchanged unless the current enemy is a structure attacker
        /// the raid rules allow it to fight. Only then is the crowd recomputed from the foes
        /// threatening this companion.
        /// </summary>
        private int RaidCrowd(int observed) {
            var bossOwn = enemy;
            if (bossOwn == null || structureAttackers.Count == 0 || !structureAttackers.ContainsKey(bossOwn)
                || !RaidDefends(bossOwn, raidCommander)) {
                return observed;
            }
            int enemiesOnMe;
            bool enemyOnCommander;
            enemiesOnMe = RaidThreateningMe(bossOwn, out enemyOnCommander);
            return RaidDefenseRules.Crowd(observed, true, enemiesOnMe, enemyOnCommander);
        }

        // A structure attacker is worth the trip even past a little crowd.
        private float RaidScore(Character candidate) {
            StructureUrgency urg;
            // A creature not hitting structures gets no raid bonus.
            if (!structureAttackers.TryGetValue(candidate, out urg)) {
                return 0f;
            }
            return RaidDefenseRules.ScoreBonus(urg);
        }

        // While the raid is on: either walk home to the base or go for the structure attacker, as the raid rules decide.
        private bool RaidDefenseStep(float dt, Player commander) {
            // With no raid at the base and no known far attacker, the episode is told nothing is
            // happening and the step yields.
            if (!raidAtBase && raidFar == null) { raidEpisode.Observe(false, Time.time); return false; }
            Character far = raidFar;
            // A dead attacker is treated as unknown, so the approach falls back on
            // raidFarPosition.
            if (far != null && far.IsDead()) { far = null; }
            Vector3 farPos = far != null ? far.transform.position : raidFarPosition;
            // Being aboard or swimming rules out a dry-land move. The commander's ship matters
            // only in Follow mode.
            bool dry = body.GetStandingOnShip() == null && !body.IsSwimming()
                && (commander == null || commander.GetStandingOnShip() == null || body.Mode != CompanionMode.Follow);
            // A refusal counts only while there is a live attacker to refuse.
            bool refused = far != null && raidFarDeclined;
            // Distance is NaN without an attacker, so the rules can tell "unknown" apart from
            // "near".
            float distFar = far != null ? Vector3.Distance(transform.position, farPos) : float.NaN;
            Vector3 post = RaidPostPosition();
            // Only Stay and Guard tie the companion to a post. Other modes leave PostInBase false
            // and PostToAttacker NaN.
            bool pinned = body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard;
            var move = RaidDefenseRules.Decide(new RaidFacts
            {
                Stance = body.Stance, Post = RaidPostNow(), CampaignOwnsFight = CampaignOwnsFight(true), Dry = dry,
                HealthFraction = body.GetHealthPercentage(),
                RaidAtBase = raidAtBase, HasBase = raidHasBase,
                BaseDistance = raidHasBase ? Horizontal(transform.position, raidBase) : float.NaN,
                MayTravel = ActiveWorldRights.Granted(body),
                CommanderActive = commander != null,
                CommanderInBase = commander != null && RaidInBase(commander.transform.position),
                AttackerKnown = far != null,
                AttackerInBase = far != null && (RaidInBase(farPos) || !raidHasBase),
                AttackerDistance = distFar,
                CommanderToAttacker = commander != null && far != null ? Horizontal(commander.transform.position, farPos) : float.NaN,
                PostInBase = pinned && RaidInBase(post),
                PostToAttacker = pinned && far != null ? Horizontal(post, farPos) : float.NaN,
                Declined = refused,
                NeedsRanged = raidProfile.NeedsRanged, HasRanged = raidRangedReady
            });
            // The first branch covers a refusal by verdict. The second logs a flier that cannot be
            // reached even when no refusal was recorded.
            if (refused && far != null) {
                RaidJournalDecline(far, distFar, "the raid's fight-or-avoid verdict finds it unwinnable (opponents on me + it)");
            } else if (far != null && raidProfile.NeedsRanged && !raidRangedReady) {
                // Declined for the read the companion already made before pressing: a flier with no ranged weapon in hand.
                RaidJournalDecline(far, distFar, "it flies out of melee reach and no ranged weapon with ammunition is in the pack");
            }
            // Observe runs before the Hold test, so the episode sees every tick's activity. Hold,
            // or an episode that withholds action, leaves the companion to the rest of the AI.
            if (!raidEpisode.Observe(move != RaidMove.Hold, Time.time) || move == RaidMove.Hold) { return false; }
            // Other tasks are suspended, combat is dropped and rest ends before the move, so none
            // of them pulls against the walk.
            SuspendTasks(PluginText.T("ai.raid_defending_the_buildings"));
            body.StopCombat();
            body.Survival.SetResting(false);
            float stand;
            if (move == RaidMove.GoHome) {
                float toHome = Horizontal(transform.position, raidBase);
                // The journal is throttled to one line every 3 s, and the attack branch shares the
                // same timer.
                if (Time.time - raidRunJournalAt >= 3f) {
                    raidRunJournalAt = Time.time;
                    this.Journal("raid", "going home for the raid: " + F1(toHome) + " m to the base; event=" + raidEventText + "; " + OwnState());
                }
                // The event text is quoted in the status only when it is not empty.
                body.Status = PluginText.F("ai.raid_on_the_base_going_home_to_defend_the", raidEventText.Length > 0 ? " («" + raidEventText + "»)" : "", F1(toHome));
                // The walk home stops within 6 m of the base point.
                Go(dt, raidBase, 6f, false, null, true, GaitGoal.Return);
                return true;
            }
            // The attacker's real name rides the status, or "attacker" stands for a prefab name with no translation.
            string attackerName = far != null ? LocalizedName(far.m_name) : PluginText.T("ai.enemy");
            // The stand-off distance depends on whether the raid profile prefers ranged combat and
            // a ranged weapon is ready.
            stand = RaidDefenseRules.StandOff(raidProfile.PreferRanged, raidRangedReady);
            if (Time.time - raidRunJournalAt >= 3f) {
                raidRunJournalAt = Time.time;
                StructureUrgency urg;
                this.Journal("raid", "run to a structure attacker: " + (far != null ? far.m_name : "?") + " " + F1(distFar) + " m away, urgency=" + (far != null && structureAttackers.TryGetValue(far, out urg) ? urg.ToString() : "?") + "; standOff=" + F1(stand) + "; ranged=" + raidRangedReady + "; event=" + raidEventText + "; " + OwnState());
            }
            body.Status = PluginText.F("ai.raid_is_breaking_a_building_going_to_it_m", attackerName, F1(distFar), raidProfile.Kind != RaidKind.None ? "; " + raidProfile.Tactic : "");
            // The walk heads for the live attacker or its last recorded position and stops at the
            // stand-off distance.
            Go(dt, farPos, stand, false, null, true, GaitGoal.Return);
            return true;
        }

        // One journal line per refused approach: which fight, how far, and why the verdict went that way.
        private void RaidJournalDecline(Character far, float distance, string why) {
            // At most one decline line every 5 s. Ids are recorded only while a raid is reported,
            // capped at 512.
            if (Time.time - raidDeclineJournalAt < 5f) { return; }
            // The timestamp is set before the id is stored, so a call turned away by the 5 s gate
            // records no id.
            raidDeclineJournalAt = Time.time;
            // The stored count becomes the "declined" figure in the end-of-raid report.
            if (raidReported && raidDeclinedIds.Count < 512) { raidDeclinedIds.Add(far.GetInstanceID()); }
            this.Journal("raid", "not going for " + far.m_name + " at the walls (" + F1(distance) + " m): " + why + "; " + OwnState());
            // The reason shown to the player follows the same test as RaidDefenseStep's second
            // branch. A flier without a ranged weapon gets the flying text, and every other case
            // gets the "too strong" text.
            NoteWhy(CombatWhyKind.StructureAttackerUnwinnable, far,
                raidProfile.NeedsRanged && !raidRangedReady
                    // A breaker that flies out of melee reach with no ranged weapon in the pack.
                    ? PluginText.T("ai.raid_it_flies_and_without_a_bow_or_a_crossbow")
                    : PluginText.T("ai.raid_this_enemy_at_the_walls_is_too_strong_for"));
        }

        // Announce a raid at the base once, and its end once.
        private void RaidReportEdges(Player commander) {
            // Rising edge: the first call that sees a raid at the base while none is reported.
            if (raidAtBase && !raidReported) {
                raidReported = true;
                // The counters are cleared here so that the end report covers this raid only.
                raidRetreats = 0;
                raidDeclinedIds.Clear();
                raidEngaged.Clear();
                raidDamagedPieces.Clear();
                // Whether the companion was already evading or retreating when the raid began is
                // recorded.
                raidWasRetreating = evading || pathRetreatActive;
                Vector3 postNow = RaidPostPosition();
                bool pinnedNow = body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard;
                // The facts describe the start with no attacker yet known, so every attacker
                // distance is NaN.
                var started = new RaidFacts {
                    Stance = body.Stance, Post = RaidPostNow(), CampaignOwnsFight = CampaignOwnsFight(true),
                    Dry = !body.IsSwimming() && body.GetStandingOnShip() == null,
                    HealthFraction = body.GetHealthPercentage(),
                    RaidAtBase = true, HasBase = raidHasBase,
                    BaseDistance = Horizontal(transform.position, raidBase),
                    MayTravel = ActiveWorldRights.Granted(body),
                    CommanderActive = commander != null,
                    CommanderInBase = commander != null && RaidInBase(commander.transform.position),
                    // Read the post where it is now: a companion already pinned on its own post is not
                    // walking home, and the report must not claim it is while it stands its ground.
                    PostInBase = pinnedNow && RaidInBase(postNow),
                    AttackerDistance = float.NaN, CommanderToAttacker = float.NaN,
                    PostToAttacker = float.NaN
                };
                // The response computed here goes into the start report and the journal.
                var response = RaidDefenseRules.Response(started);
                string detail = RaidDefenseRules.StartReport(raidEventText, raidProfile, response,
                    started.BaseDistance);
                this.Journal("raid", "raid at the base started: event=" + raidEventText + "; kind=" + raidProfile.Kind + "; response=" + response
                    + "; base " + F1(started.BaseDistance) + " m; " + OwnState());
                body.Status = detail;
                // A failed message is swallowed, since the status and journal already carry the
                // report.
                try { body.TellCommander(detail); } catch (Exception) { /* a raid report can wait for the next edge */ }
            } else if (!raidAtBase && raidReported) {
                raidReported = false;
                // The summary is built from the counters before they are cleared below.
                string detail = RaidDefenseRules.EndReport(raidEngaged.Count, raidDamagedPieces.Count,
                    raidRetreats, raidDeclinedIds.Count, structureAttackers.Count);
                this.Journal("raid", "raid at the base ended: engaged=" + raidEngaged.Count + "; damagedPieces=" + raidDamagedPieces.Count
                    + "; retreats=" + raidRetreats + "; declined=" + raidDeclinedIds.Count + "; stillAtWalls=" + structureAttackers.Count);
                body.Status = detail;
                try { body.TellCommander(detail); } catch (Exception) { /* a raid report can wait for the next edge */ }
                // Everything is reset after the report, including piece health and the episode, so
                // the next raid starts clean.
                raidEngaged.Clear();
                raidDamagedPieces.Clear();
                raidDeclinedIds.Clear();
                raidPieceHealth.Clear();
                raidEpisode.Reset();
            }
        }

        internal int RealThreatsNow { get { return realThreats; } }

        /// <summary>
        /// This is broader than the threat count: a defense threat, a current enemy, a hit in the
        /// last 6 s or a guardFar target also counts as danger.
        /// </summary>
        internal bool RealThreatAroundNow => defenseThreat != null || enemy != null || realThreats > 0 || Time.time - recentAttackTime < 6f || guardFar != null;

        private void UpdateRealThreats() {
            // An empty view clears all three counters at once.
            if (visibleEnemies.Count == 0) {
                realThreats = 0; harmfulInView = 0; realThreatSeen = 0;
                return;
            }
            // Recounting happens only when the number of visible foes changes or 0.25 s have
            // passed. A swap of creatures with the same count waits for the timer.
            if (visibleEnemies.Count == realThreatSeen && Time.time < realThreatNext) {
                return;
            }
            realThreatSeen = visibleEnemies.Count;
            realThreatNext = Time.time + 0.25f;
            int real = 0;
            int harmful = 0;
            float nearest = float.PositiveInfinity;
            var nearestSighting = new ThreatSighting();
            var nearestVerdict = new ThreatVerdict();
            var nearestHarmlessSighting = new ThreatSighting();
            var nearestHarmlessVerdict = new ThreatVerdict();
            bool harmless = false;
            foreach (Character candidate in visibleEnemies) {
                if (candidate == null) continue;
                // While the campaign owns the fight, summons out of reach are skipped entirely and
                // count neither as real nor as harmful.
                if (CampaignOwnsFight(true) && SummonOutOfReach(candidate, Vector3.Distance(transform.position, candidate.transform.position))) continue;
                var sighting = ThreatReader.Read(body, candidate, true, body.Commander, recentAttacker, Time.time - recentAttackTime);
                var verdict = RealThreatRules.Assess(in sighting);
                // Harm is counted apart from realness, so harmfulInView can exceed realThreats.
                if (verdict.CanHarm) harmful++;
                if (!verdict.Real) {
                    // The first creature that is not a real threat is kept, whatever its distance,
                    // as the fallback for logging.
                    if (!harmless) { harmless = true; nearestHarmlessSighting = sighting; nearestHarmlessVerdict = verdict; }
                    continue;
                }
                real++;
                // Among real threats, the nearest is kept for the log.
                if (sighting.Distance < nearest) { nearest = sighting.Distance; nearestSighting = sighting; nearestVerdict = verdict; }
            }
            realThreats = real;
            harmfulInView = harmful;
            // The nearest real threat is logged. Failing that, the kept harmless sighting is
            // logged.
            if (real > 0) { LogRealThreat(in nearestSighting, in nearestVerdict); } else if (harmless) { LogRealThreat(in nearestHarmlessSighting, in nearestHarmlessVerdict); }
        }

        private bool LogRealThreat(in ThreatSighting sighting, in ThreatVerdict verdict) {
            // One line per situation, with a resting interval between lines of the same shape.
            if (Time.time - realThreatLoggedAt < 20f && realThreatLoggedName == sighting.Prefab) { return false; }
            // The same prefab stays quiet for 20 s, while a different prefab is logged at once.
            realThreatLoggedAt = Time.time; realThreatLoggedName = sighting.Prefab;
            CompanionDiagnostics.Record(body, verdict.Real ? "real-threat" : "creature-in-view-not-a-threat", RealThreatRules.Describe(in sighting, in verdict)); return true;
        }

        private bool RecoveryFireStep(float dt) {
            CompanionRecoveryFire fire = body.RecoveryFireIfAny;
            // This step acts only while a recovery fire exists and holds.
            if (fire == null || !fire.Holds) { return false; }
            try {
                // An approaching hostile that can hurt me, or an unsafe place, outweighs the recovery fire.
                if (body.IsDead() || realThreats > 0 || defenseThreat != null || enemy != null
                    || needs.UnsafeEnvironment || body.InAttack() || body.IsSwimming()) {
                    // The reason passed on tells a death apart from any other interruption.
                    fire.Interrupt(body.IsDead() ? "dead" : "a threat or an unsafe place");
                    return false;
                }
                // When the fire has nothing to do, the step yields to the next behaviour.
                if (!fire.Drive(dt, out bool wantsWalk, out Vector3 goal, out string status)) {
                    return false;
                }
                if (wantsWalk) {
                    // The walk stops within 1.6 m of the goal and runs in Build mode.
                    Go(dt, goal, 1.6f, true, CompanionMode.Build, false);
                } else {
                    StopMoving();
                }
                // An empty status keeps whatever the companion was showing.
                if (status.Length > 0) { body.Status = status; }
                return true;
            } catch (Exception e) {
                CompanionDiagnostics.Record(body, "recovery-fire-error", e.GetType().Name + ": " + e.Message);
                fire.Cancel("error");
                return false;
            }
        }

        private bool TryRepairErrand(float dt) {
            CompanionRepair repair = GetComponent<CompanionRepair>();
            if (repair == null) {
                return false;
            }
            // Danger is handed to Drive, not used to yield here, so the repair component decides
            // how to react to it.
            bool threat = realThreats > 0 || defenseThreat != null || enemy != null
                    || Time.time - recentAttackTime < 6f;
            if (!repair.Drive(dt, threat,
                    out bool wantsWalk, out Vector3 goal, out float stopRange, out string status)) {
                // A concluded repair clears the path state even on a tick when nothing is driven.
                if (repair.ConsumeConcluded()) { ClearRepairNavigation(); }
                return false;
            }
            body.Status = status;
            if (wantsWalk) {
                // The last flag is set only when the goal is more than 3 m away.
                Go(dt, goal, stopRange, true,
                    null, Vector3.Distance(transform.position, goal) > 3f);
            } else {
                StopMoving();
            }
            if (repair.ConsumeConcluded()) { ClearRepairNavigation(); }
            return true;
        }

        private bool TryStructureCareWalk(float dt) {
            // Structure care uses the same danger test as repair but simply stands down when it is
            // met.
            if (realThreats > 0 || defenseThreat != null || enemy != null
                    || Time.time - recentAttackTime < 6f) {
                return false;
            }
            var core = GetComponent<CompanionStructureCare>();
            if (core == null || !core.WantsWalk(out Vector3 goal, out float stopRange, out string status)) {
                return false;
            }
            body.Status = status;
            Go(dt, goal, stopRange, true);
            return true;
        }

        /// <summary>
        /// Resets failure counters and flags so that the next walk does not inherit the repair's
        /// path trouble.
        /// </summary>
        private void ClearRepairNavigation() {
            pathFailures = 0;
            retryDelay = 0f;
            moving = recoveryActive = navigationFailureReported = false;
        }

        private bool TryRoleReturn(float dt, Player commander) {
            // A zero mission flag on the network object means there is no mission. The
            // tool-missing timer restarts so it does not carry over.
            if (m_nview.GetZDO().GetInt("lc_role_mission", 0) == 0) {
                toolMissingFor = 0f;
                return false;
            }
            RoleRecord mission = body.ReadRoleRecord();
            if (!mission.HasMission) {
                return false;
            }
            MissionOutcome outcome = ObserveMissionOutcome(
                mission, dt, out string reason);
            // The last argument tells the role step whether a living commander is present.
            return body.StepRoleReturn(dt, outcome, reason, false, false,
                commander != null && !commander.IsDead());
        }

        // Every mission kind is read from the specialist that runs it; a missing tool held long enough blocks
        // a harvest.
        private MissionOutcome ObserveMissionOutcome(RoleRecord record,
                float dt, out string detail) {
            detail = "";
            switch (record.Mission) {
                case MissionKind.Forage:
                case MissionKind.Harvest:
                    // The timer grows by dt while the no-tool hint is shown and drops to 0
                    // otherwise. At 0.5 s frames, 40 frames in a row reach 20 s.
                    toolMissingFor = StatusReporter.Hint(ActivityHintKind.NoTool)
                        ? toolMissingFor + dt : 0f;
                    var foraging = GetComponent<CompanionForaging>();
                    var foragingOutcome = foraging != null
                        ? foraging.ReadRoleOutcome(out detail)
                        : MissionOutcome.Running;
                    // A completed forage ends the mission even when a harvest plan exists.
                    if (foragingOutcome == MissionOutcome.Completed) {
                        return foragingOutcome;
                    }
                    long foragingCommand = m_nview.GetZDO().GetLong(
                        "lc_forage_requested_command", 0L);
                    // A harvest plan for the requested command switches the mission's reading to
                    // the harvesting component.
                    if (body.TryReadHarvestPlan(foragingCommand, out ForageHarvestPlan plan,
                            out _) && plan != null) {
                        var harvestOutcome = GetComponent<CompanionHarvesting>()
                            ?.ReadRoleOutcome(out detail) ?? MissionOutcome.Running;
                        // Any final harvest outcome, completed or blocked, wins over the tool
                        // timer.
                        if (harvestOutcome != MissionOutcome.Running) {
                            return harvestOutcome;
                        }
                        // Only the harvest path can be blocked by a missing tool, and then only
                        // after 20 s of it.
                        if (toolMissingFor >= 20f) {
                            detail = StatusReporter.HintDetail;
                            return MissionOutcome.Blocked;
                        }
                        return MissionOutcome.Running;
                    }
                    // Without a harvest plan, the foraging outcome stands, and Running is used
                    // when foraging is absent.
                    return foragingOutcome;
                case MissionKind.Economy:
                case MissionKind.CraftChain:
                    var economy = GetComponent<CompanionEconomy>();
                    return economy?.ReadRoleOutcome(out detail,
                        out bool _) ?? MissionOutcome.Running;
                case MissionKind.Build:
                    var building = GetComponent<CompanionBuilding>();
                    return building?.ReadRoleOutcome(out detail) ?? MissionOutcome.Running;
                case MissionKind.Survey:
                case MissionKind.Scout:
                    var scout = GetComponent<CompanionScout>();
                    return scout?.ReadRoleOutcome(out detail,
                        out bool _) ?? MissionOutcome.Running;
                case MissionKind.DeathRecovery:
                    var watch = GetComponent<CompanionDeathWatch>();
                    // The mission runs while the watch or its recovery is missing or the recovery
                    // is still active. It completes only once the recovery exists and has gone
                    // inactive.
                    if (watch == null || watch.Recovery == null || watch.Recovery.Active) {
                        return MissionOutcome.Running;
                    }
                    detail = body.Status;
                    return MissionOutcome.Completed;
                // Kinds with no specialist reading are treated as still running.
                default:
                    return MissionOutcome.Running;
            }
        }

        // A foreign role driver may run earlier in Update and write the only
        // owner-visible status for its first frame. The base driver cannot know
        // what that role decided, so it keeps only a bounded, exact rendering.
        private void AppendRoleNote() {
            if (body.RoleNote.Length == 0) { return; }
            // An expired note is cleared so that it stops being appended.
            if (Time.time >= body.RoleNoteUntil) { body.RoleNote = ""; return; }
            // The ordinal containment test keeps the note from being added a second time when the
            // status already holds it.
            if (body.Status.IndexOf(body.RoleNote, StringComparison.Ordinal) < 0) {
                body.Status = body.Status + "; " + body.RoleNote;
            }
        }

        private void NoteRoleInterruption(string reason) {
            // Any enemy in view, threat, current enemy or unsafe place marks the interruption as
            // danger. Anything else counts as a role-level interruption.
            RolePriority priority = observedEnemies > 0 || defenseThreat != null || enemy != null
                || needs.UnsafeEnvironment
                ? RolePriority.Danger
                : RolePriority.Role;
            body.NoteMissionInterrupted(priority, reason);
        }

        // A bounded walk back to the post after a task: it ends on arrival, when its time runs out,
        // or after repeated path failures.
        private bool WalkBackToPost(float dt) {
            // A deadline of zero or less means no walk back is pending.
            if (body.RoleWalkUntil <= 0f) { return false; }
            // Arrival counts within 1.5 m, while Go below aims for 1 m, so the walk ends before
            // the companion stops.
            bool arrived = Vector3.Distance(transform.position, body.RoleWalkGoal) <= 1.5f;
            // Arrival, an expired deadline or three path failures all end the walk and clear its
            // deadline.
            if (Time.time > body.RoleWalkUntil || pathFailures >= 3 || arrived) {
                body.RoleWalkUntil = 0f;
                // Only a walk that failed leaves a suffix telling the owner it is waiting for
                // orders.
                if (!arrived) {
                    body.RoleStatusSuffix = CompanionLocalization.Text("role.walk.failed",
                        "; вернуться на пост не удалось, жду команды",
                        "; I could not get back to my post, waiting for orders");
                }
                return false;
            }
            body.Status = CompanionLocalization.Text("role.walk",
                "Возвращаюсь на свой пост после поручения",
                "Walking back to my post after the task");
            Go(dt, body.RoleWalkGoal, 1f, false);
            return true;
        }

        /// <summary>
        /// Shows the last wait-seat state with "/held" or "/walking" added. When held, "/held" is
        /// shown even if the seat is also walking.
        /// </summary>
        internal string WaitSeatState =>
            waitSeat.Last.ToString() + (waitSeatHeld ? "/held" : waitSeatWalking ? "/walking" : "");
    }
}
